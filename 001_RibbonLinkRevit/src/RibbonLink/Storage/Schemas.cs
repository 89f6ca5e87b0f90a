/*
 * Defines the three extensible-storage schemas the add-in writes: the markup tag on elements, the
 * view-copy tag, and the model's link record, which LinkStorage keeps on a DataStorage element.
 * Each getter first looks its GUID up in Revit's schema registry and builds the schema only when
 * it is not found. Repeated calls therefore share one schema. The field-name constants are the
 * keys that ElementTag and LinkStorage read and write by.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RibbonLink.Storage
{
    internal static class Schemas
    {
        /// <summary>
        /// Write access is Vendor below, so only an add-in registered under this vendor id can
        /// change these entities.
        /// </summary>
        public const string VendorId = "RBBN";

        /// <summary>
        /// These GUIDs identify the schemas inside saved models. Entities written under one GUID
        /// are not found by GetEntity with a schema built under another.
        /// </summary>
        public static readonly Guid TagGuid = new Guid("3CFFAA1E-6D4F-48E7-A5CF-4A0BBC25BE29");
        public static readonly Guid LinkGuid = new Guid("5091A095-F3E4-4B23-A9AD-1899223CF401");
        // A distinct GUID from the markup tag's, so a copy of a markup in a view is told from the markup by its
        // schema alone.
        public static readonly Guid CopyGuid = new Guid("9CA0AE68-2D40-4A52-A9A9-8C55DB04723D");

        // The tag's field names, in the order they are written.
        public const string TagNm = "Nm";
        public const string TagLink = "Link";
        public const string TagSheet = "Sheet";
        public const string TagRev = "Rev";
        public const string TagPart = "Part";
        public const string TagEdited = "Edited";
        public const string TagMeta = "Meta";

        public const string CopyView = "View";
        public const string CopyColor = "Color";

        /// <summary>
        /// This is the same text as TagLink. That causes no clash, since the two names belong to
        /// different schemas.
        /// </summary>
        public const string LinkId = "Link";
        public const string LinkHome = "Home";
        public const string LinkPublishes = "Publishes";
        /// <summary>
        /// Holds LinkStorage's FormatVersion, which is written on every save of the record.
        /// </summary>
        public const string LinkFormat = "Format";

        public static Schema Tag()
        {
            // The builder below runs only when no schema with this GUID is registered yet, because
            // a second schema cannot be built under the same GUID.
            Schema existing = Schema.Lookup(TagGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(TagGuid);
            builder.SetSchemaName("RibbonMarkupTag");
            builder.SetDocumentation("Marks an element as part of a Red Ribbon markup: its /NM, the model link, the sheet, the synced rev, the part, whether it was edited in Revit, and on the first part the markup's metadata.");
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            // Public read lets any add-in inspect the tags. Vendor write keeps changes to this
            // vendor.
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField(TagNm, typeof(string));
            builder.AddSimpleField(TagLink, typeof(string));
            builder.AddSimpleField(TagSheet, typeof(string));
            builder.AddSimpleField(TagRev, typeof(string));
            // Field types must match the Get<T> calls in ElementTag.Read: Part is read as int and
            // Edited as bool.
            builder.AddSimpleField(TagPart, typeof(int));
            builder.AddSimpleField(TagEdited, typeof(bool));
            // TagWriter puts the metadata JSON only on the first tagged element of a markup and
            // writes empty text on the rest.
            builder.AddSimpleField(TagMeta, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// What a Red Ribbon copy of a markup carries in a view: the markup's /NM and link, its sheet, the rev it was
        /// drawn from, its part, the view it is in and its colour.
        /// </summary>
        public static Schema Copy()
        {
            Schema existing = Schema.Lookup(CopyGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(CopyGuid);
            builder.SetSchemaName("RibbonViewCopyTag");
            builder.SetDocumentation("Marks an element as the copy of a Red Ribbon markup in a view: the markup's /NM, the model link, the sheet, the synced rev, the part, the view and the color.");
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            // The first five fields repeat the markup tag's names and types, so ElementTag.Read
            // reads them the same way from either schema. Edited and Meta are dropped here, and
            // View and Color are added.
            builder.AddSimpleField(TagNm, typeof(string));
            builder.AddSimpleField(TagLink, typeof(string));
            builder.AddSimpleField(TagSheet, typeof(string));
            builder.AddSimpleField(TagRev, typeof(string));
            builder.AddSimpleField(TagPart, typeof(int));
            builder.AddSimpleField(CopyView, typeof(string));
            builder.AddSimpleField(CopyColor, typeof(int));
            return builder.Finish();
        }

        public static Schema Link()
        {
            Schema existing = Schema.Lookup(LinkGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(LinkGuid);
            builder.SetSchemaName("RibbonLink");
            builder.SetDocumentation("The model's Red Ribbon link: its GUID, the home recorded when it was made, and the last PDFs published from it.");
            builder.SetVendorId(VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.AddSimpleField(LinkId, typeof(string));
            builder.AddSimpleField(LinkHome, typeof(string));
            // The publish log is stored as text: LinkStorage writes PublishLog.ToJson here and
            // parses it back with PublishLog.Parse.
            builder.AddSimpleField(LinkPublishes, typeof(string));
            builder.AddSimpleField(LinkFormat, typeof(int));
            return builder.Finish();
        }
    }
}
