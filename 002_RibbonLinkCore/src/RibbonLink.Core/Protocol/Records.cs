using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Protocol
{
    /// <summary>
    /// The outcome of an upsert or delete: the marks that went through and those that failed.
    /// Sent once for each batch, whose number it echoes.
    /// </summary>
    public sealed record Result(
        ulong Batch,
        IReadOnlyList<string> Ok,
        IReadOnlyList<Failure> Failed) : Msg
    {
        public override string Kind => "result";

        /// <summary>
        /// Each key written here is the one Read looks up. Renaming it on one side only makes Read
        /// return null or lose that field.
        /// </summary>
        protected override void Write(JObject o)
        {
            o["batch"] = Batch;
            o["ok"]    = J.Of(Ok);
            o["failed"] = J.Of(Failed, f => f.ToJson());
        }

        /// <summary>
        /// A message without a batch number reads as null; the ok and failed lists do not decide
        /// whether it is accepted.
        /// </summary>
        internal static Msg? Read(JObject o) =>
            J.U64(o, "batch") is { } b
                ? new Result(b,
                    J.Strings(o, "ok"),
                    J.ListOf(o, "failed", Failure.FromJson))
                : null;
    }

    /// <summary>
    /// Tells that someone moved a markup, changed its text or deleted it.
    /// </summary>
    /// <param name="Moved">The move, as a transform; null when it was not moved.</param>
    /// <param name="Text">The new text; null when it did not change.</param>
    /// <param name="Deleted">Whether it was deleted.</param>
    public sealed record Changed(
        string Link, string Sheet, string Nm,
        Affine2? Moved, string? Text, bool Deleted) : Msg
    {
        public override string Kind => "changed";

        protected override void Write(JObject o)
        {
            o["link"]    = Link;
            o["sheet"]   = Sheet;
            o["nm"]      = Nm;
            o["deleted"] = Deleted;
            // The transform goes out as the number array from ToArray and is read back by
            // J.ReadAffine, so both must keep the same element order.
            J.Put(o, "moved", Moved is { } m ? J.Nums(m.ToArray()) : null);
            J.Put(o, "text",  Text is null   ? null : new JValue(Text));
        }

        internal static Msg? Read(JObject o)
        {
            var link  = J.Str(o, "link");
            var sheet = J.Str(o, "sheet");
            var nm    = J.Str(o, "nm");
            // A message missing any of link, sheet or nm reads as null; moved, text and deleted do
            // not decide whether it is accepted.
            return link is null || sheet is null || nm is null
                ? null
                : new Changed(link, sheet, nm,
                    J.ReadAffine(o["moved"]), J.Str(o, "text"), J.Bool(o, "deleted"));
        }
    }

    /// <summary>
    /// A review on one markup's thread: a reply, with a status when one was set.
    /// </summary>
    /// <param name="Status">Left out of the message when null.</param>
    public sealed record Review(string Link, string Sheet, string Nm, string? Status, Reply Reply) : Msg
    {
        public override string Kind => "review";

        protected override void Write(JObject o)
        {
            o["link"]   = Link;
            o["sheet"]  = Sheet;
            o["nm"]     = Nm;
            J.Put(o, "status", Status is null ? null : new JValue(Status));
            J.Put(o, "reply",  Reply?.ToJson());
        }

        internal static Msg? Read(JObject o)
        {
            var link  = J.Str(o, "link");
            var sheet = J.Str(o, "sheet");
            var nm    = J.Str(o, "nm");
            // As in Changed, only link, sheet and nm are required; status and reply do not decide
            // whether the message is accepted.
            return link is null || sheet is null || nm is null
                ? null
                : new Review(link, sheet, nm, J.Str(o, "status"), Reply.FromJson(o["reply"]));
        }
    }

    /// <summary>
    /// Asks to show the sheet and, when Nm is given, to go to that markup.
    /// </summary>
    public sealed record Show(string Link, string Sheet, string? Nm) : Msg
    {
        public override string Kind => "show";

        protected override void Write(JObject o)
        {
            o["link"]  = Link;
            o["sheet"] = Sheet;
            J.Put(o, "nm", Nm is null ? null : new JValue(Nm));
        }

        /// <summary>
        /// Only link and sheet are required; a missing nm gives a Show with a null Nm.
        /// </summary>
        internal static Msg? Read(JObject o) =>
            J.Str(o, "link") is { } l && J.Str(o, "sheet") is { } s ? new Show(l, s, J.Str(o, "nm")) : null;
    }

    /// <summary>
    /// Tells that something on a linked sheet changed in Revit.
    /// </summary>
    public sealed record SheetChanged(string Link, string Sheet) : Msg
    {
        public override string Kind => "sheet_changed";

        protected override void Write(JObject o)
        {
            o["link"]  = Link;
            o["sheet"] = Sheet;
        }

        internal static Msg? Read(JObject o) =>
            J.Str(o, "link") is { } l && J.Str(o, "sheet") is { } s ? new SheetChanged(l, s) : null;
    }

    /// <summary>
    /// Asks to export sheets to a new PDF. Sheets lists the sheets to export.
    /// </summary>
    public sealed record Export(string Link, IReadOnlyList<string> Sheets) : Msg
    {
        public override string Kind => "export";

        protected override void Write(JObject o)
        {
            o["link"]   = Link;
            o["sheets"] = J.Of(Sheets);
        }

        /// <summary>
        /// Only link is required here.
        /// </summary>
        internal static Msg? Read(JObject o) =>
            J.Str(o, "link") is { } l ? new Export(l, J.Strings(o, "sheets")) : null;
    }
}
