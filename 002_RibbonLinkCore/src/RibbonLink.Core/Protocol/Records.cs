using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Protocol
{
    /// <summary>
    /// 오브젝트를 만진 결과.
    /// 묶음(batch) 한 건마다 붙여 보낸다.
    /// </summary>
    public sealed record Result(
        ulong Batch,
        IReadOnlyList<string> Ok,
        IReadOnlyList<Failure> Failed) : Msg
    {
        public override string Kind => "result";

        protected override void Write(JObject o)
        {
            o["batch"] = Batch;
            o["ok"]    = J.Of(Ok);
            o["failed"] = J.Of(Failed, f => f.ToJson());
        }

        internal static Msg? Read(JObject o) =>
            J.U64(o, "batch") is { } b
                ? new Result(b,
                    J.Strings(o, "ok"),
                    J.ListOf(o, "failed", Failure.FromJson))
                : null;
    }

    /// <summary>
    /// 사람이 오브젝트를 옮기거나 문자를 고치거나 지웠다는 알림.
    /// </summary>
    /// <param name="Moved">이동 변환. 이동이 아니면 null</param>
    /// <param name="Text">문자 내용. 바뀌지 않았으면 null</param>
    /// <param name="Deleted">지움</param>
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
            J.Put(o, "moved", Moved is { } m ? J.Nums(m.ToArray()) : null);
            J.Put(o, "text",  Text is null   ? null : new JValue(Text));
        }

        internal static Msg? Read(JObject o)
        {
            var link  = J.Str(o, "link");
            var sheet = J.Str(o, "sheet");
            var nm    = J.Str(o, "nm");
            return link is null || sheet is null || nm is null
                ? null
                : new Changed(link, sheet, nm,
                    J.ReadAffine(o["moved"]), J.Str(o, "text"), J.Bool(o, "deleted"));
        }
    }

    /// <summary>
    /// 스레드 하나를 검토한 결과.
    /// </summary>
    /// <param name="Status">null이면 보내지 않는다</param>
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
            return link is null || sheet is null || nm is null
                ? null
                : new Review(link, sheet, nm, J.Str(o, "status"), Reply.FromJson(o["reply"]));
        }
    }

    /// <summary>
    /// 시트를 화면에 보이고, Nm이 있으면 그 오브젝트로 이동하라는 요청.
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

        internal static Msg? Read(JObject o) =>
            J.Str(o, "link") is { } l && J.Str(o, "sheet") is { } s ? new Show(l, s, J.Str(o, "nm")) : null;
    }

    /// <summary>
    /// 화면에서 시트를 바꿨다는 알림.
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
    /// 시트를 내보내라는 요청. Sheets는 내보낼 시트 목록이다.
    /// </summary>
    public sealed record Export(string Link, IReadOnlyList<string> Sheets) : Msg
    {
        public override string Kind => "export";

        protected override void Write(JObject o)
        {
            o["link"]   = Link;
            o["sheets"] = J.Of(Sheets);
        }

        internal static Msg? Read(JObject o) =>
            J.Str(o, "link") is { } l ? new Export(l, J.Strings(o, "sheets")) : null;
    }
}
