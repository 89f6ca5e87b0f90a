// Stand-in for Red Ribbon's reading of markups: PDF annotations (Square, Circle, Line, PolyLine, Polygon, a cloud
// as a Polygon with /BE << /S /C >>, Ink, FreeText) as the core's marks (002 Protocol/Mark.cs Mark, Prim.cs and
// LinePrim.cs prims, Style.cs, Reply.cs). Prims are in sheet feet, which the add-in draws as they are on a sheet
// (001 Apply/PrimBuilder.cs): page points taken back through the page's sheet_to_page (002
// Publishing/SheetSpace.cs). Sizes in points (line weight, dash, text) follow the page's scale back to the sheet.
// Replies are the annotations whose /IRT is the markup; a reply's /State (model Review) is a review status.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;

namespace RedRibbon;

public static class Marks
{
    private const double PtPerFoot = 864;

    public static bool IsReply(PdfDictionary a) => a.Elements.ContainsKey("/IRT");

    public static string? Nm(PdfDictionary a) => PdfFile.Str(a, "/NM") is { Length: > 0 } nm ? nm : null;

    /// <summary>The mark of one markup, or null for what is no markup of these kinds (or has no /NM).</summary>
    public static JObject? Mark(PdfDictionary a, Affine sheetToPage, IEnumerable<PdfDictionary> replies)
    {
        var nm = Nm(a);
        var subtype = PdfFile.Str(a, "/Subtype") ?? "";
        if (nm == null || sheetToPage.Inverse() is not { } toSheet) return null;
        var feetPerPt = toSheet.Scale;
        var ptScale = feetPerPt * PtPerFoot;                          // sheet points per page point
        var rot = Math.Atan2(toSheet.B, toSheet.A) * 180 / Math.PI + 0; // the page's x axis on the sheet
        JArray P(double x, double y) { var (u, v) = toSheet.Apply(x, y); return new JArray(Math.Round(u, 9), Math.Round(v, 9)); }
        JArray Ring(double[] xy) => new(Enumerable.Range(0, xy.Length / 2).Select(i => P(xy[2 * i], xy[2 * i + 1])));

        var prims = new JArray();
        void Lines(double[] xy, bool closed)
        {
            var n = xy.Length / 2;
            for (var i = 0; i + 1 < n || (closed && n > 2 && i < n); i++)
                prims.Add(new JObject { ["t"] = "line", ["a"] = P(xy[2 * i], xy[2 * i + 1]), ["b"] = P(xy[2 * ((i + 1) % n)], xy[2 * ((i + 1) % n) + 1]) });
        }
        void Fill(double[] xy)
        {
            if (a.Elements.ContainsKey("/IC") && xy.Length >= 6) prims.Add(new JObject { ["t"] = "fill", ["loops"] = new JArray { Ring(xy) } });
        }

        // A cloud's scallops: arcs along each edge, about 0.06 ft times the /BE intensity, bulging outwards.
        void Scallops(double[] xy, double step)
        {
            var n = xy.Length / 2;
            var side = Enumerable.Range(0, n).Sum(i => xy[2 * i] * xy[(2 * i + 3) % (2 * n)] - xy[(2 * i + 2) % (2 * n)] * xy[2 * i + 1]) >= 0 ? 1 : -1;
            for (var i = 0; i < n && n >= 3; i++)
            {
                double x = xy[2 * i], y = xy[2 * i + 1], dx = xy[(2 * i + 2) % (2 * n)] - x, dy = xy[(2 * i + 3) % (2 * n)] - y, len = Math.Sqrt(dx * dx + dy * dy);
                var count = Math.Max(1, (int)Math.Round(len / step));
                for (var k = 0; k < count && len > 1e-9; k++)   // outwards is right of a counter-clockwise ring
                    prims.Add(new JObject
                    {
                        ["t"] = "arc", ["a"] = P(x + dx * k / count, y + dy * k / count), ["b"] = P(x + dx * (k + 1) / count, y + dy * (k + 1) / count),
                        ["m"] = P(x + dx * (k + 0.5) / count + side * dy * 0.3 / count, y + dy * (k + 0.5) / count - side * dx * 0.3 / count),
                    });
            }
        }

        var r = Inner(a);
        var vertices = PdfFile.Nums(a, "/Vertices") ?? [];
        var kind = subtype.ToLowerInvariant();
        JArray? cloud = null;
        string? text = null;
        var style = Style(a, ptScale);
        switch (subtype)
        {
            case "Square":
                double[] box = [r[0], r[1], r[2], r[1], r[2], r[3], r[0], r[3]];
                Fill(box);
                Lines(box, true);
                break;
            case "Circle":
                double cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2, rx = (r[2] - r[0]) / 2, ry = (r[3] - r[1]) / 2;
                Fill(Enumerable.Range(0, 48).SelectMany(i => new[] { cx + rx * Math.Cos(i * Math.PI / 24), cy + ry * Math.Sin(i * Math.PI / 24) }).ToArray());
                prims.Add(new JObject { ["t"] = "ellipse", ["c"] = P(cx, cy), ["rx"] = rx * feetPerPt, ["ry"] = ry * feetPerPt, ["rot"] = rot });
                break;
            case "Line": Lines(PdfFile.Nums(a, "/L") ?? [], false); break;
            case "PolyLine": Lines(vertices, false); break;
            case "Polygon" when PdfFile.Dict(a, "/BE") is { } be && PdfFile.Str(be, "/S") == "C":
                kind = "cloud";
                cloud = Ring(vertices);
                Scallops(vertices, Math.Max(PdfFile.Num(be.Elements["/I"]) ?? 1, 0.5) * 0.06 / feetPerPt);
                break;
            case "Polygon": Fill(vertices); Lines(vertices, true); break;
            case "Ink":
                foreach (var stroke in PdfFile.Items(a.Elements["/InkList"])) Lines(PdfFile.Nums(stroke) ?? [], false);
                break;
            case "FreeText":
                kind = "text";
                text = PdfFile.Str(a, "/Contents") ?? "";
                var (font, size, color) = Appearance(PdfFile.Str(a, "/DA"));
                if (color != null) style["color"] = color;
                var q = PdfFile.Num(a.Elements["/Q"]) ?? 0;
                prims.Add(new JObject
                {
                    ["t"] = "text", ["at"] = P(r[0], r[3]), ["w"] = (r[2] - r[0]) * feetPerPt, ["size_pt"] = size * ptScale, ["font"] = font,
                    ["align"] = q == 1 ? "center" : q == 2 ? "right" : "left", ["rot"] = rot, ["text"] = text,
                });
                break;
            default: return null;
        }
        if (prims.Count == 0) return null;

        JObject Reply(PdfDictionary re)
        {
            var o = new JObject { ["author"] = PdfFile.Str(re, "/T") ?? "", ["text"] = PdfFile.Str(re, "/Contents") ?? "", ["date"] = PdfFile.IsoDate(PdfFile.Str(re, "/M") ?? PdfFile.Str(re, "/CreationDate")) ?? "" };
            if (State(re) is { } s) o["status"] = s;
            return o;
        }

        var mark = new JObject
        {
            ["nm"] = nm, ["rev"] = "", ["kind"] = kind,
            ["subject"] = PdfFile.Str(a, "/Subj") ?? (kind == "cloud" ? "Cloud" : subtype),
            ["author"] = PdfFile.Str(a, "/T") ?? "",
            ["status"] = replies.Select(State).LastOrDefault(s => s != null) ?? "None",
            ["comment"] = text ?? PdfFile.Str(a, "/Contents") ?? "",
            ["style"] = style, ["prims"] = prims, ["replies"] = new JArray(replies.Select(Reply)),
        };
        if (cloud != null) mark["cloud"] = cloud;
        if (PdfFile.IsoDate(PdfFile.Str(a, "/M")) is { } modified) mark["modified"] = modified;
        // The version stamp: a hash of everything the mark says, so any edit or reply gives a new one.
        mark["rev"] = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(mark.ToString(Formatting.None))))[..16];
        return mark;
    }

    /// <summary>A reply's review status: its /State where the state model is Review (or not given).</summary>
    public static string? State(PdfDictionary r) =>
        PdfFile.Str(r, "/State") is { Length: > 0 } s && (PdfFile.Str(r, "/StateModel") ?? "Review") == "Review" ? s : null;

    // The rectangle inside /RD's margins (left, top, right, bottom).
    private static double[] Inner(PdfDictionary a)
    {
        var r = PdfFile.Nums(a, "/Rect") is { Length: 4 } v ? v : [0, 0, 0, 0];
        var d = PdfFile.Nums(a, "/RD") is { Length: 4 } rd ? rd : [0, 0, 0, 0];   // left, top, right, bottom
        return [Math.Min(r[0], r[2]) + d[0], Math.Min(r[1], r[3]) + d[3], Math.Max(r[0], r[2]) - d[2], Math.Max(r[1], r[3]) - d[1]];
    }

    /// <summary>Colour /C, opacity /CA (/ca for the fill), border width and dashes /BS (or /Border), interior /IC.</summary>
    private static JObject Style(PdfDictionary a, double ptScale)
    {
        var bs = PdfFile.Dict(a, "/BS");
        var width = PdfFile.Num(bs?.Elements["/W"]) ?? (PdfFile.Nums(a, "/Border") is { Length: >= 3 } b ? b[2] : 1);
        double[] dash = bs != null && PdfFile.Str(bs, "/S") == "D" ? PdfFile.Nums(bs, "/D") is { Length: > 0 } d ? d : [3] : [];
        var opacity = PdfFile.Num(a.Elements["/CA"]) ?? 1;
        return new JObject
        {
            ["color"] = Hex(PdfFile.Nums(a, "/C")) ?? "#000000", ["opacity"] = opacity, ["width_pt"] = width * ptScale,
            ["dash"] = new JArray(dash.Select(x => x * ptScale)), ["fill"] = Hex(PdfFile.Nums(a, "/IC")), ["fill_opacity"] = PdfFile.Num(a.Elements["/ca"]) ?? opacity,
        };
    }

    /// <summary>A gray or RGB PDF colour (0..1) as #RRGGBB; null for none.</summary>
    private static string? Hex(double[]? c) => c?.Length is 1 or 3
        ? "#" + string.Concat(Enumerable.Range(0, 3).Select(i => ((int)Math.Round(Math.Clamp(c[i % c.Length], 0, 1) * 255)).ToString("X2")))
        : null;

    /// <summary>A FreeText's /DA, e.g. "/Helv 12 Tf 0 0 1 rg": its font, size and text colour.</summary>
    private static (string Font, double Size, string? Color) Appearance(string? da)
    {
        var t = (da ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double N(int i) => double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        var (font, size, color) = ("Arial", 12.0, (string?)null);
        for (var i = 0; i < t.Length; i++)
        {
            if (t[i] == "Tf" && i >= 2) (font, size) = (t[i - 2] == "/Helv" ? "Arial" : t[i - 2].TrimStart('/'), N(i - 1) > 0 ? N(i - 1) : size);
            if (t[i] == "rg" && i >= 3) color = Hex([N(i - 3), N(i - 2), N(i - 1)]);
            if (t[i] == "g" && i >= 1) color = Hex([N(i - 1)]);
        }
        return (font, size, color);
    }
}
