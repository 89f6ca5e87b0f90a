using System;

using Autodesk.Revit.DB.ExtensibleStorage;

namespace RibbonLink.Storage
{
    // RibbonLink's entity schemas — two for marks, one for the model's link.
    //
    // What lives there is identity and traceability RibbonLink uses to sync and
    // publish — it names nothing outside RibbonLink, and its GUIDs and names never change once
    // shipped.
    internal static class Schemas
    {
        // A markup element — its part and whether it was edited — and a copy of one in the
        // publish view. Two schemas, so the view and the colour are carried only by copies.
        // Two names, kept apart by their GUIDs.
        public static readonly Guid TagGuid = new("3CFFAA1E-6D4F-48E7-A5CF-4A0BBC25BE29");
        /// <summary>
        /// Schema.Lookup finds a schema by GUID, so a changed GUID would leave the entities in
        /// existing models unreadable by this code.
        /// </summary>
        public static readonly Guid LinkGuid = new("5091A095-F3E4-4B23-A9AD-1899223CF401");
        public static readonly Guid CopyGuid = new("9CA0AE68-2D40-4A52-A9A9-8C55DB04723D");

        // The fields. Nm: the markup's name, its /NM — used to tell a markup's
        // elements from another's. Link: the guid of the model the markup's copies live in.
        public const string VendorId = "RBBN";
        /// <summary>
        /// The field names shared by both mark schemas, so ElementTag reads either entity with the
        /// same constants.
        /// </summary>
        public const string TagNm = "Nm";
        public const string TagLink = "Link";
        public const string TagSheet = "Sheet";
        public const string TagRev = "Rev";
        public const string TagPart = "Part";
        public const string TagEdited = "Edited";
        public const string TagMeta = "Meta";       // the markup's metadata; on the first part only
        public const string CopyView = "View";
        public const string CopyColor = "Color";
        /// <summary>
        /// The same name as TagLink but in another schema; a field name only has to be unique
        /// within its schema.
        /// </summary>
        public const string LinkId = "Link";        // the model's link GUID
        public const string LinkHome = "Home";        // the home recorded when the link was made
        public const string LinkPublishes = "Publishes";   // JSON of the link's publish log
        public const string LinkFormat = "Format";      // of the log, not of the tag

        public static Schema Tag()
        {
            // A schema is registered once per session. Every call after the first returns the one
            // already registered instead of building a second schema under the same GUID.
            if (Schema.Lookup(TagGuid) is { } existing)
            {
                return existing;
            }

            // A schema's fields and types can't change once it exists, so a new or retyped field
            // needs a new GUID.
            var builder = new SchemaBuilder(TagGuid);
            builder.SetSchemaName("RibbonMarkupTag");
            builder.SetDocumentation("Marks an element as part of a Red Ribbon markup: its /NM, the model link, the sheet, the synced rev, the part, whether it was edited in Revit, and on the first part the markup's metadata.");
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            // Anyone may read these entities; only add-ins with this vendor id may write them.
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField(TagNm, typeof(string));
            builder.AddSimpleField(TagLink, typeof(string));
            builder.AddSimpleField(TagSheet, typeof(string));
            builder.AddSimpleField(TagRev, typeof(string));
            builder.AddSimpleField(TagPart, typeof(int));
            builder.AddSimpleField(TagEdited, typeof(bool));
            builder.AddSimpleField(TagMeta, typeof(string));
            return builder.Finish();
        }

        public static Schema Copy()
        {
            if (Schema.Lookup(CopyGuid) is { } existing)
            {
                return existing;
            }

            // No Edited or Meta; this schema adds View and Color, carried only by copies.
            var builder = new SchemaBuilder(CopyGuid);
            builder.SetSchemaName("RibbonViewCopyTag");
            builder.SetDocumentation("Marks an element as the copy of a Red Ribbon markup in a view: the markup's /NM, the model link, the sheet, the synced rev, the part, the view and the color.");
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField(TagNm, typeof(string));
            builder.AddSimpleField(TagLink, typeof(string));
            builder.AddSimpleField(TagSheet, typeof(string));
            builder.AddSimpleField(TagRev, typeof(string));
            builder.AddSimpleField(TagPart, typeof(int));
            builder.AddSimpleField(CopyView, typeof(string));
            builder.AddSimpleField(CopyColor, typeof(int));
            return builder.Finish();
        }

        /// <summary>The model's link and the log of its publishes, carried by a DataStorage. Read with LinkStorage.Find().</summary>
        public static Schema Link()
        {
            if (Schema.Lookup(LinkGuid) is { } existing)
            {
                return existing;
            }

            // One entity per model, on a DataStorage rather than on an element.
            var builder = new SchemaBuilder(LinkGuid);
            builder.SetSchemaName("RibbonLink");
            builder.SetDocumentation("The model's Red Ribbon link: its GUID, the home recorded when it was made, and the last PDFs published from it.");
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField(LinkId, typeof(string));
            builder.AddSimpleField(LinkHome, typeof(string));
            builder.AddSimpleField(LinkPublishes, typeof(string));
            builder.AddSimpleField(LinkFormat, typeof(int));
            return builder.Finish();
        }
    }
}
