using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RibbonLink.Core.Storage;

namespace RibbonLink.Storage
{
    /// <summary>
    /// What a Red Ribbon element carries: the add-in's schema written on the element, with the markup's /NM,
    /// the link, the sheet, the rev and the part.
    /// </summary>
    internal static class ElementTag
    {
        /// <summary>
        /// Writes a tag: into the view-copy schema when the element is a copy of a markup in a view, and into the
        /// markup schema otherwise. Only text, numbers and flags are written; any other value is skipped.
        /// </summary>
        public static void Write(Element element, TagData tag)
        {
            // The schema is chosen by IsViewCopy alone; both schemas share the first five field
            // names, so the same keys work in either.
            Entity entity = new Entity(tag.IsViewCopy ? Schemas.Copy() : Schemas.Tag());
            foreach (KeyValuePair<string, object> e in TagFields.Values(tag))
            {
                // Any other value type is skipped and that field keeps its schema default, so
                // TagFields must give strings, ints and bools matching the field types.
                switch (e.Value)
                {
                    case string text: entity.Set(e.Key, text); break;
                    case int number: entity.Set(e.Key, number); break;
                    case bool flag: entity.Set(e.Key, flag); break;
                }
            }
            // SetEntity replaces only an entity of the same schema; a tag under the other schema
            // stays on the element.
            element.SetEntity(entity);
        }

        /// <summary>
        /// Reads the element's tag of either kind: the markup schema first, then the view-copy schema; null when the
        /// element carries neither.
        /// </summary>
        public static TagData Read(Element element)
        {
            // Checked first, so an element carrying both schemas reads as a markup.
            Entity entity = element.GetEntity(Schemas.Tag());
            if (entity != null && entity.IsValid())
                return TagFields.From(new Dictionary<string, object>
                {
                    [Schemas.TagNm] = Text(entity, Schemas.TagNm), [Schemas.TagLink] = Text(entity, Schemas.TagLink),
                    [Schemas.TagSheet] = Text(entity, Schemas.TagSheet), [Schemas.TagRev] = Text(entity, Schemas.TagRev),
                    [Schemas.TagPart] = entity.Get<int>(Schemas.TagPart), [Schemas.TagEdited] = entity.Get<bool>(Schemas.TagEdited),
                    [Schemas.TagMeta] = Text(entity, Schemas.TagMeta),
                });

            entity = element.GetEntity(Schemas.Copy());
            if (entity != null && entity.IsValid())
                return TagFields.From(new Dictionary<string, object>
                {
                    [Schemas.TagNm] = Text(entity, Schemas.TagNm), [Schemas.TagLink] = Text(entity, Schemas.TagLink),
                    [Schemas.TagSheet] = Text(entity, Schemas.TagSheet), [Schemas.TagRev] = Text(entity, Schemas.TagRev),
                    [Schemas.TagPart] = entity.Get<int>(Schemas.TagPart), [Schemas.CopyView] = Text(entity, Schemas.CopyView),
                    [Schemas.CopyColor] = entity.Get<int>(Schemas.CopyColor),
                });

            return null;
        }

        /// <summary>
        /// An unset string field comes back as empty, never null.
        /// </summary>
        private static string Text(Entity entity, string field) => entity.Get<string>(field) ?? string.Empty;
    }
}
