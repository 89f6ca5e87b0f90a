// Stand-in for Red Ribbon's own PDF store: what it reads from and keeps in a PDF. The sheet number and name of
// a page come from the bookmark pointing at it, titled "<number> - <name>" (the Revit stand-in's export). The
// link a page was linked to by `revit-link` is kept in the page dictionary as
//   /RedRibbon << /Link (link) /Sheet (sheet uid) /SheetToPage [a b c d e f] >>
// where SheetToPage maps sheet feet to page points as the manifest's `sheet_to_page` does (002 Protocol/PageContent.cs).
// Markup sets (.bax and .fdf in RevitInbox, 002 Pulling/PullSources.cs) are both read as FDF: a `%FDF-1.2` file
// whose catalog is << /FDF << /Annots [...] >> >>, each annotation a PDF annotation dictionary with /Page,
// its 0-based page in the PDF; a reply's /IRT points at its markup's annotation in the same file.
using System.Globalization;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace RedRibbon;

/// <summary>sheet→page: page = (A·u + C·v + E, B·u + D·v + F), the core's Affine2 order.</summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    public double Scale => Math.Sqrt(Math.Abs(A * D - B * C));

    public Affine? Inverse()
    {
        var det = A * D - B * C;
        if (!(Math.Abs(det) > 1e-12)) return null;
        double ia = D / det, ib = -B / det, ic = -C / det, id = A / det;
        return new Affine(ia, ib, ic, id, -(ia * E + ic * F), -(ib * E + id * F));
    }

    public double[] ToArray() => [A, B, C, D, E, F];

    public static Affine? From(double[]? v) =>
        v is { Length: 6 } && v.All(double.IsFinite) ? new Affine(v[0], v[1], v[2], v[3], v[4], v[5]) : null;
}

/// <summary>A page placed on a sheet: through the link kept in the PDF or through a manifest.</summary>
public sealed record Placement(int Page, string Link, string Sheet, Affine SheetToPage);

public static class PdfFile
{
    public static PdfDocument Open(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // An FDF is PDF syntax under another header.
        var fdf = bytes.Length > 4 && bytes[0] == '%' && bytes[1] == 'F' && bytes[2] == 'D' && bytes[3] == 'F';
        if (fdf) bytes[1] = (byte)'P';
        return PdfReader.Open(new MemoryStream(bytes), fdf ? PdfDocumentOpenMode.Import : PdfDocumentOpenMode.Modify);
    }

    /// <summary>Written in place: the whole file is read first, so it is free to be overwritten.</summary>
    public static void Save(PdfDocument doc, string path) => doc.Save(path);

    /// <summary>The first half of the trailer's /ID in lower-case hex, as the core's PdfId reads it.</summary>
    public static string? Id(PdfDocument doc)
    {
        var id = doc.Internals.FirstDocumentID;
        return string.IsNullOrEmpty(id) ? null : string.Concat(id.Select(c => ((int)c & 0xff).ToString("x2")));
    }

    /// <summary>Each page's bookmark title, null where no bookmark points at the page.</summary>
    public static string?[] Bookmarks(PdfDocument doc)
    {
        var titles = new string?[doc.PageCount];
        var pages = Enumerable.Range(0, doc.PageCount).ToDictionary(i => doc.Pages[i].ReferenceNotNull.ObjectID, i => i);
        void Walk(PdfDictionary? item)
        {
            for (var seen = 0; item != null && seen < 10000; seen++, item = Dict(item, "/Next"))
            {
                var dest = Resolve(item.Elements["/Dest"]) ?? Resolve(Dict(item, "/A")?.Elements["/D"]);
                if (dest is PdfArray { Elements.Count: > 0 } d && d.Elements[0] is PdfReference r
                    && pages.TryGetValue(r.ObjectID, out var index) && titles[index] == null)
                    titles[index] = item.Elements.GetString("/Title");
                Walk(Dict(item, "/First"));
            }
        }
        Walk(Dict(Dict(doc.Internals.Catalog, "/Outlines"), "/First"));
        return titles;
    }

    /// <summary>"A101 - Ground Floor" → (A101, Ground Floor); a title without the separator is a number alone.</summary>
    public static (string? Number, string? Name) Split(string? title) =>
        title?.Split(" - ", 2) is { } parts ? (parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : null) : (null, null);

    public static Placement? LinkOf(PdfDocument doc, int page)
    {
        var kept = Dict(doc.Pages[page], "/RedRibbon");
        return kept != null && Str(kept, "/Link") is { Length: > 0 } link && Str(kept, "/Sheet") is { Length: > 0 } sheet
            && Affine.From(Nums(kept, "/SheetToPage")) is { } t ? new Placement(page, link, sheet, t) : null;
    }

    public static int LinkedPages(PdfDocument doc) => Enumerable.Range(0, doc.PageCount).Count(i => LinkOf(doc, i) != null);

    /// <summary>Keeps the link in the page; false when the page held it already.</summary>
    public static bool SetLink(PdfDocument doc, Placement p)
    {
        if (LinkOf(doc, p.Page) is { } old && old.Link == p.Link && old.Sheet == p.Sheet
            && old.SheetToPage.ToArray().Zip(p.SheetToPage.ToArray()).All(z => Math.Abs(z.First - z.Second) < 1e-9))
            return false;
        var kept = new PdfDictionary(doc);
        kept.Elements["/Link"] = Text(p.Link);
        kept.Elements["/Sheet"] = Text(p.Sheet);
        kept.Elements["/SheetToPage"] = Array(doc, p.SheetToPage.ToArray());
        doc.Pages[p.Page].Elements["/RedRibbon"] = kept;
        return true;
    }

    /// <summary>The pages a manifest (a `publish` message, 002 Protocol/SheetMessages.cs) places on sheets.</summary>
    public static List<Placement> Placements(JObject manifest, int pageCount)
    {
        var link = (string?)manifest["link"];
        var list = new List<Placement>();
        foreach (var p in (manifest["pages"] as JArray ?? []).OfType<JObject>())
        {
            var page = p["page"]?.Type == JTokenType.Integer ? (int)p["page"]! : -1;
            var sheet = p["sheet"]?.Type == JTokenType.String ? (string)p["sheet"]! : null;
            var t = Affine.From((p["sheet_to_page"] as JArray)?.Select(v => v.Type is JTokenType.Integer or JTokenType.Float ? (double)v : double.NaN).ToArray());
            if (link != null && sheet != null && t != null && page >= 0 && page < pageCount)
                list.Add(new Placement(page, link, sheet, t.Value));
        }
        return list;
    }

    /// <summary>Every annotation with its 0-based page: the PDF's own, or a set file's.</summary>
    public static List<(int Page, PdfDictionary Annot)> Annotations(PdfDocument doc, bool set)
    {
        var list = new List<(int, PdfDictionary)>();
        if (set)
        {
            foreach (var item in Items(Dict(doc.Internals.Catalog, "/FDF")?.Elements["/Annots"]))
                if (Resolve(item) is PdfDictionary a) list.Add(((int)(Num(a.Elements["/Page"]) ?? 0), a));
            return list;
        }
        for (var i = 0; i < doc.PageCount; i++)
            foreach (var item in Items(doc.Pages[i].Elements["/Annots"]))
                if (Resolve(item) is PdfDictionary a) list.Add((i, a));
        return list;
    }

    public static void AddAnnotation(PdfDocument doc, int page, PdfDictionary annot)
    {
        doc.Internals.AddObject(annot);
        var pageDict = doc.Pages[page];
        var annots = pageDict.Elements.GetArray("/Annots");
        if (annots == null) pageDict.Elements["/Annots"] = annots = new PdfArray(doc);
        annots.Elements.Add(annot.Reference!);
    }

    // ---- small readers and writers ---------------------------------------------------------

    public static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;

    public static IEnumerable<PdfItem> Items(PdfItem? item) => Resolve(item) is PdfArray a ? a.Elements : [];

    public static PdfDictionary? Dict(PdfDictionary? d, string key) => d == null ? null : Resolve(d.Elements[key]) as PdfDictionary;

    public static string? Str(PdfDictionary d, string key) =>
        Resolve(d.Elements[key]) switch { PdfString s => s.Value, PdfName n => n.Value.TrimStart('/'), _ => null };

    public static double? Num(PdfItem? item) => Resolve(item) switch { PdfInteger i => i.Value, PdfLongInteger l => l.Value, PdfReal r => r.Value, _ => null };

    public static double[]? Nums(PdfDictionary? d, string key) => d == null ? null : Nums(Resolve(d.Elements[key]));

    public static double[]? Nums(PdfItem? item) =>
        Resolve(item) is PdfArray a ? a.Elements.Select(e => Num(e) ?? double.NaN).Where(double.IsFinite).ToArray() : null;

    public static PdfString Text(string s) => new(s, PdfStringEncoding.Unicode);

    public static PdfArray Array(PdfDocument doc, IEnumerable<double> values) => new(doc, values.Select(v => (PdfItem)new PdfReal(v)).ToArray());

    /// <summary>"D:20240105100000+01'00'" → "2024-01-05T10:00:00+01:00"; anything else as it is.</summary>
    public static string? IsoDate(string? pdf)
    {
        if (pdf == null) return null;
        var m = System.Text.RegularExpressions.Regex.Match(pdf,
            @"^D:(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?(?:([+\-Z])(?:(\d{2})'?(\d{2})?'?)?)?");
        if (!m.Success) return pdf;
        string G(int i, string or) => m.Groups[i].Success ? m.Groups[i].Value : or;
        var offset = G(7, "Z") == "Z" ? "+00:00" : G(7, "+") + G(8, "00") + ":" + G(9, "00");
        return $"{G(1, "")}-{G(2, "01")}-{G(3, "01")}T{G(4, "00")}:{G(5, "00")}:{G(6, "00")}{offset}";
    }

    /// <summary>An ISO date with its offset as a PDF date; a date that is not one is kept as it is.</summary>
    public static string PdfDate(string? iso)
    {
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? "D:" + at.ToString("yyyyMMddHHmmsszzz", CultureInfo.InvariantCulture).Replace(':', '\'') + "'"
            : iso ?? "";
    }
}
