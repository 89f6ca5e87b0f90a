/*
 * Reads markup primitives from JSON by switching on the string tag t and building the matching
 * line, arc, ellipse, text, fill or image record. A non-object token, an unrecognised or missing
 * tag, or a missing required field produces null instead of an exception. Writing goes the other
 * way through each record's ToJson, and Typed hands derived records a JObject that already holds
 * the tag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Protocol
{
    /// <summary>One markup primitive, read from and written to JSON by its type tag `t`.</summary>
    public abstract record Prim
    {
        public abstract JObject ToJson();

        public static Prim FromJson(JToken? token)
        {
            if (token is not JObject o) return null!;
            // Tags compare exactly, so a differently cased tag such as Line falls to the default
            // branch.
            switch (J.Str(o, "t"))
            {
                case "line":
                {
                    var a = J.ReadPt(o["a"]); var b = J.ReadPt(o["b"]);
                    return a is null || b is null ? null! : (Prim) new LinePrim(a.Value, b.Value);
                }
                case "arc":
                {
                    var a = J.ReadPt(o["a"]); var b = J.ReadPt(o["b"]); var m = J.ReadPt(o["m"]);
                    return a is null || b is null || m is null ? null! : (Prim) new ArcPrim(a.Value, b.Value, m.Value);
                }
                case "ellipse":
                {
                    var c = J.ReadPt(o["c"]); var rx = J.Num(o, "rx"); var ry = J.Num(o, "ry");
                    // Rotation is optional and defaults to 0.
                    return c is null || rx is null || ry is null ? null! : (Prim) new EllipsePrim(c.Value, rx.Value, ry.Value, J.Num(o, "rot") ?? 0);
                }
                case "text":
                {
                    var at = J.ReadPt(o["at"]); var size = J.Num(o, "size_pt"); var text = J.Str(o, "text");
                    if (at is null || size is null || text is null) return null!;
                    // Any align value other than center or right, including a missing one, gives
                    // Left.
                    var align = J.Str(o, "align") == "center" ? Align.Center : J.Str(o, "align") == "right" ? Align.Right : Align.Left;
                    return new TextPrim(at.Value, J.Num(o, "w") ?? 0, size.Value, J.Str(o, "font") ?? "", align, J.Num(o, "rot") ?? 0, text);
                }
                case "fill":
                {
                    // Fill has no required field, so this branch never returns null.
                    var loops = J.ListOf(o, "loops", ReadLoop);
                    return new FillPrim(loops);
                }
                case "image":
                {
                    var path = J.Str(o, "path"); var rect = J.ReadRect(o["rect"]);
                    return path is null || rect is null ? null! : (Prim) new ImagePrim(path, rect.Value);
                }
                default: return null!;
            }
        }

        /// <summary>
        /// Builds one loop, skipping points that cannot be read instead of rejecting the whole
        /// loop, so three entries with one unreadable give two points; a non-array gives null.
        /// </summary>
        private static IReadOnlyList<Pt> ReadLoop(JToken? t)
        {
            if (t is not JArray arr) return null!;
            var list = new List<Pt>();
            foreach (var p in arr) { var pt = J.ReadPt(p); if (pt is not null) list.Add(pt.Value); }
            return list;
        }

        protected static JObject Typed(string t) => new JObject { ["t"] = t };
    }
}
