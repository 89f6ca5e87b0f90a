/*
 * Stores a TagData on a Revit element through extensible storage and reads it back. Write uses the
 * copy schema for a view copy and the tag schema otherwise. It sets each field from
 * TagFields.Values by its runtime type (string, int or bool) and skips any other type. Read tries
 * the tag schema, then the copy schema, and hands a field dictionary to TagFields.From. It returns
 * null when neither entity is valid.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using RibbonLink.Core.Storage;

namespace RibbonLink.Storage
{
    // A markup element's part is readable here, from a markup element or from its copy in a view.
    internal static class ElementTag
    {
        public static void Write(Element element, TagData tag)
        {
            var entity = new Entity(tag.IsViewCopy ? Schemas.Copy() : Schemas.Tag());
            foreach (var field in TagFields.Values(tag))
            {
                if (field.Value is string text)
                {
                    entity.Set(field.Key, text);
                }
                else if (field.Value is int number)
                {
                    entity.Set(field.Key, number);
                }
                else if (field.Value is bool flag)
                {
                    entity.Set(field.Key, flag);
                }
            }

            // SetEntity replaces any entity of the same schema already on the element.
            element.SetEntity(entity);
        }

        public static TagData? Read(Element element)
        {
            // The tag schema is checked first, so an element that carries both schemas is read as
            // a markup element.
            var entity = element.GetEntity(Schemas.Tag());
            if (entity is not null && entity.IsValid())
            {
                // Only this branch reads Edited and Meta. The view and colour are not in this
                // schema.
                return TagFields.From(new Dictionary<string, object?>
                {
                    [Schemas.TagNm] = Text(entity, Schemas.TagNm),
                    [Schemas.TagLink] = Text(entity, Schemas.TagLink),
                    [Schemas.TagSheet] = Text(entity, Schemas.TagSheet),
                    [Schemas.TagRev] = Text(entity, Schemas.TagRev),
                    [Schemas.TagPart] = entity.Get<int>(Schemas.TagPart),
                    [Schemas.TagEdited] = entity.Get<bool>(Schemas.TagEdited),
                    [Schemas.TagMeta] = Text(entity, Schemas.TagMeta),
                });
            }

            entity = element.GetEntity(Schemas.Copy());
            if (entity is not null && entity.IsValid())
            {
                // A copy gives View and Color instead of Edited and Meta.
                return TagFields.From(new Dictionary<string, object?>
                {
                    [Schemas.TagNm] = Text(entity, Schemas.TagNm),
                    [Schemas.TagLink] = Text(entity, Schemas.TagLink),
                    [Schemas.TagSheet] = Text(entity, Schemas.TagSheet),
                    [Schemas.TagRev] = Text(entity, Schemas.TagRev),
                    [Schemas.TagPart] = entity.Get<int>(Schemas.TagPart),
                    [Schemas.CopyView] = Text(entity, Schemas.CopyView),
                    [Schemas.CopyColor] = entity.Get<int>(Schemas.CopyColor),
                });
            }

            return null;
        }

        /// <summary>
        /// A null string field is read as an empty string, so TagFields.From gets no null text.
        /// </summary>
        private static string Text(Entity entity, string field) => entity.Get<string>(field) ?? string.Empty;
    }
}
