/*
 * Defines the messages passed between the Revit addin and the extension. Each record pairs a Kind
 * tag with a Write that fills a JObject and a static Read that rebuilds the record from one. Read
 * returns null when any required string or batch field is absent, so a null result marks a message
 * it could not parse. List fields go through J.ListOf or J.Strings and are never checked for
 * presence here.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol
{
    /* ----- addin → extension ---------------------------------------- */

    /// <summary>The sheets open in Revit, so the extension can offer a picker.</summary>
    public sealed record Sheets(string Home, IReadOnlyList<SheetInfo> Items) : Msg
    {
        public override string Kind => "sheets";
        protected override void Write(JObject o)
        {
            o["home"]   = Home;
            // Each sheet is serialized by its own SheetInfo.ToJson, so changing the per-sheet
            // shape happens there, not here.
            o["sheets"] = J.Of(Items, s => s.ToJson());
        }
        internal static Msg Read(JObject o)
        {
            var home = J.Str(o, "home");
            // Only "home" is required; what happens when the "sheets" key is missing is left to
            // J.ListOf.
            return home == null ? null : new Sheets(home, J.ListOf(o, "sheets", SheetInfo.FromJson));
        }
    }

    /// <summary>A just-published viewport, so the extension can place its badge.</summary>
    public sealed record Publish(string Home, string Link, string Pdf,
                                 IReadOnlyList<PublishPage> Pages, string Title = null) : Msg
    {
        public override string Kind => "publish";
        protected override void Write(JObject o)
        {
            o["home"]  = Home;
            o["link"]  = Link;
            // Title is the only optional field: it is left out of the JSON when null, and Read
            // accepts a message without it.
            if (Title != null) o["title"] = Title;
            o["pdf"]   = Pdf;
            o["pages"] = J.Of(Pages, p => p.ToJson());
        }
        internal static Msg Read(JObject o)
        {
            var home = J.Str(o, "home"); var link = J.Str(o, "link"); var pdf = J.Str(o, "pdf");
            // All three of home, link and pdf must be present or the whole message is rejected;
            // pages and title are not checked.
            return home == null || link == null || pdf == null ? null
                : new Publish(home, link, pdf, J.ListOf(o, "pages", PublishPage.FromJson), J.Str(o, "title"));
        }
    }

    /* ----- extension → addin ---------------------------------------- */

    /// <summary>Ask for one sheet's live marks — what the inventory pulls on open.</summary>
    public sealed record RequestInventory(string Link, string Sheet) : Msg
    {
        public override string Kind => "request_inventory";
        protected override void Write(JObject o) { o["link"] = Link; o["sheet"] = Sheet; }
        internal static Msg Read(JObject o)
        {
            var link = J.Str(o, "link"); var sheet = J.Str(o, "sheet");
            // Both link and sheet are required; missing either yields null.
            return link == null || sheet == null ? null : new RequestInventory(link, sheet);
        }
    }

    /// <summary>One sheet's live marks.</summary>
    public sealed record Inventory(string Link, string Sheet, IReadOnlyList<InvEntry> Marks) : Msg
    {
        public override string Kind => "inventory";
        protected override void Write(JObject o)
        {
            o["link"]  = Link;
            o["sheet"] = Sheet;
            o["marks"] = J.Of(Marks, m => m.ToJson());
        }
        internal static Msg Read(JObject o)
        {
            var link = J.Str(o, "link"); var sheet = J.Str(o, "sheet");
            return link == null || sheet == null ? null
                : new Inventory(link, sheet, J.ListOf(o, "marks", InvEntry.FromJson));
        }
    }

    /// <summary>
    /// Put a set of marks on a sheet.
    ///
    /// `batch` orders requests and is echoed back.
    /// </summary>
    public sealed record Upsert(ulong Batch, string Link, string Sheet, IReadOnlyList<Mark> Marks) : Msg
    {
        public override string Kind => "upsert";
        protected override void Write(JObject o)
        {
            // Batch is a ulong, so Read goes through J.U64, whose result is tested with `is null`.
            o["batch"] = Batch;
            o["link"]  = Link;
            o["sheet"] = Sheet;
            o["marks"] = J.Of(Marks, m => m.ToJson());
        }
        internal static Msg Read(JObject o)
        {
            var batch = J.U64(o, "batch"); var link = J.Str(o, "link"); var sheet = J.Str(o, "sheet");
            // A missing batch rejects the message just like a missing link or sheet, because Batch
            // has no default.
            return batch is null || link == null || sheet == null ? null
                : new Upsert(batch.Value, link, sheet, J.ListOf(o, "marks", Mark.FromJson));
        }
    }

    /// <summary>Remove marks by Nm.</summary>
    public sealed record Delete(ulong Batch, string Link, string Sheet, IReadOnlyList<string> Nms) : Msg
    {
        public override string Kind => "delete";
        protected override void Write(JObject o)
        {
            o["batch"] = Batch;
            o["link"]  = Link;
            o["sheet"] = Sheet;
            // Nms are plain strings, so J.Of is called without a per-item converter, unlike the
            // other list fields.
            o["nms"]   = J.Of(Nms);
        }
        internal static Msg Read(JObject o)
        {
            var batch = J.U64(o, "batch"); var link = J.Str(o, "link"); var sheet = J.Str(o, "sheet");
            return batch is null || link == null || sheet == null ? null
                : new Delete(batch.Value, link, sheet, J.Strings(o, "nms"));
        }
    }
}
