// Stand-in for Red Ribbon's batch commands, as the core calls them (002 Batch/Batch.cs RibbonBatch):
//   revit-pages <pdf> --out <dir>                                  → <dir>/<stem>.pages.json (002 Linking/PdfPage.cs PdfPages.Parse)
//   revit-link <pdf> --manifest <m.json> --in-place                → links kept in the PDF; the manifest rewritten with the pages linked
//   revit-marks <pdf> [--markups <set>] [--manifest <m>] --out <dir> → <dir>/<stem>.revit.jsonl (002 Pulling/MarksFile.cs)
//   revit-review <pdf> --review <r.jsonl> --in-place               → statuses and replies written into the PDF
//   revit-measure <report.json>                                    → summary.txt and report.ribbon.json beside the report
// Each prints one "file" line and a "summary" line; the exit code is 1 when the file failed.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;

namespace RedRibbon;

/// <summary>One run's outcome for its input file, as its "file" line carries it.</summary>
public sealed record Outcome(string Status, IReadOnlyList<string> Outputs, string Message)
{
    public static Outcome Failed(string message) => new("failed", [], message);
}

public static class Batch
{
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    public static int Run(string op, Args args)
    {
        Func<string, Args, Outcome>? run = op switch
        {
            "revit-pages" => Pages, "revit-link" => Link, "revit-marks" => MarksOf,
            "revit-review" => Review, "revit-measure" => Measure, _ => null,
        };
        if (run == null)
        {
            Console.Error.WriteLine("ribbon: unknown batch op " + op);
            return 2;
        }
        var file = args.Positional.FirstOrDefault() ?? "";
        Outcome outcome;
        try { outcome = file.Length == 0 ? Outcome.Failed("no input file was given") : run(file, args); }
        catch (Exception ex) { outcome = Outcome.Failed(ex.GetType().Name + ": " + ex.Message); }
        var failed = outcome.Status == "failed" ? 1 : 0;
        Console.Out.WriteLine(new JObject
        {
            ["event"] = "file", ["file"] = file, ["status"] = outcome.Status, ["outputs"] = new JArray(outcome.Outputs), ["message"] = outcome.Message,
        }.ToString(Formatting.None));
        Console.Out.WriteLine(new JObject { ["event"] = "summary", ["failed"] = failed }.ToString(Formatting.None));
        return failed;
    }

    private static string Need(Args args, string option) => args[option] ?? throw new ArgumentException(option + " is missing");

    /// <summary>`&lt;--out&gt;/&lt;pdf stem&gt;&lt;ext&gt;`, its folder made.</summary>
    private static string Output(Args args, string pdf, string ext) =>
        Path.GetFullPath(Path.Combine(Directory.CreateDirectory(Need(args, "--out")).FullName, Path.GetFileNameWithoutExtension(pdf) + ext));

    private static string Linked(int linked, int pages) => $"from {linked} of {pages} page(s) linked";

    // ---- revit-pages ----------------------------------------------------------------------

    private static Outcome Pages(string pdf, Args args)
    {
        var doc = PdfFile.Open(pdf);
        var titles = PdfFile.Bookmarks(doc);
        var pages = new JArray();
        for (var i = 0; i < doc.PageCount; i++)
        {
            var page = doc.Pages[i];
            var media = page.MediaBox;
            var (number, name) = PdfFile.Split(titles[i]);
            var o = new JObject
            {
                ["page"] = i, ["width_pt"] = media.Width, ["height_pt"] = media.Height, ["rotate"] = page.Rotate,
                ["number"] = number, ["name"] = name, ["source"] = Path.GetFileName(pdf),
            };
            if (PdfFile.LinkOf(doc, i) is { } link) { o["link"] = link.Link; o["sheet"] = link.Sheet; }
            // The usable box, where the PDF records one: the page's own crop box.
            if (page.HasCropBox) o["box"] = new JArray(page.CropBox.X1, page.CropBox.Y1, page.CropBox.X2, page.CropBox.Y2);
            pages.Add(o);
        }
        var output = Output(args, pdf, ".pages.json");
        File.WriteAllText(output, new JObject { ["id"] = PdfFile.Id(doc), ["pages"] = pages }.ToString(Formatting.Indented));
        return new Outcome("ok", [output], $"{doc.PageCount} page(s) read, {titles.Count(t => t != null)} with a bookmark, " + Linked(PdfFile.LinkedPages(doc), doc.PageCount));
    }

    // ---- revit-link -----------------------------------------------------------------------

    private static Outcome Link(string pdf, Args args)
    {
        var manifestPath = Need(args, "--manifest");
        var manifest = Program.Parse(File.ReadAllText(manifestPath));
        var doc = PdfFile.Open(pdf);
        var placements = PdfFile.Placements(manifest, doc.PageCount);
        if (placements.Count == 0) return Outcome.Failed("the manifest places no page of this PDF on a sheet");

        var changed = placements.Count(p => PdfFile.SetLink(doc, p));
        var (linked, pages) = (PdfFile.LinkedPages(doc), doc.PageCount);
        if (changed > 0) PdfFile.Save(doc, pdf);

        // The manifest is rewritten with the pages that were linked, the ones the PDF could not take left out.
        var given = (manifest["pages"] as JArray)?.Count ?? 0;
        if (given != placements.Count)
        {
            manifest["pages"] = new JArray(manifest["pages"]!.Where(p => placements.Any(k => (p as JObject)?["page"]?.Type == JTokenType.Integer && (int)p["page"]! == k.Page)));
            File.WriteAllText(manifestPath, manifest.ToString(Formatting.Indented));
        }
        return new Outcome(changed > 0 ? "ok" : "unchanged", [Path.GetFullPath(pdf), Path.GetFullPath(manifestPath)],
            $"{placements.Count} page(s) linked to {placements[0].Link} ({changed} changed, {given - placements.Count} left out): " + Linked(linked, pages));
    }

    // ---- revit-marks ----------------------------------------------------------------------

    private static Outcome MarksOf(string pdf, Args args)
    {
        var doc = PdfFile.Open(pdf);
        var manifest = args["--manifest"];
        // The pages linked in the PDF; a manifest places more, and its placement wins for a page it names.
        var placements = Enumerable.Range(0, doc.PageCount).Select(i => PdfFile.LinkOf(doc, i)).OfType<Placement>().ToList();
        if (manifest != null)
        {
            var named = PdfFile.Placements(Program.Parse(File.ReadAllText(manifest)), doc.PageCount);
            placements = named.Concat(placements.Where(l => named.All(p => p.Page != l.Page))).ToList();
        }
        var set = args["--markups"];
        var annots = set != null ? PdfFile.Annotations(PdfFile.Open(set), true) : PdfFile.Annotations(doc, false);

        var replies = annots.Where(x => Marks.IsReply(x.Annot))
            .ToLookup(x => PdfFile.Resolve(x.Annot.Elements["/IRT"]) is PdfDictionary parent ? Marks.Nm(parent) ?? "" : "", x => x.Annot);
        var markups = annots.Where(x => !Marks.IsReply(x.Annot) && PdfFile.Str(x.Annot, "/Subtype") is not ("Popup" or "Link" or "Widget")).ToList();
        if (markups.Count == 0 && placements.Count == 0)
            return new Outcome("skipped", [], "no markups and no linked pages: " + Linked(0, doc.PageCount));

        var lines = new List<string>();
        ulong batch = 0;
        int marks = 0, unnamed = 0;
        foreach (var place in placements.OrderBy(p => p.Page))
        {
            var list = new List<JObject>();
            foreach (var (_, a) in markups.Where(x => x.Page == place.Page))
            {
                var nm = Marks.Nm(a);
                if (nm == null) { unnamed++; continue; }
                if (Marks.Mark(a, place.SheetToPage, replies[nm]) is { } mark) list.Add(mark);
            }
            marks += list.Count;
            var inventory = new JArray(list.Select(m => new JObject { ["nm"] = m["nm"], ["rev"] = m["rev"], ["edited_in_revit"] = false }));
            lines.Add(new JObject { ["type"] = "inventory", ["link"] = place.Link, ["sheet"] = place.Sheet, ["marks"] = inventory }.ToString(Formatting.None));
            if (list.Count > 0)
                lines.Add(new JObject { ["type"] = "upsert", ["batch"] = ++batch, ["link"] = place.Link, ["sheet"] = place.Sheet, ["marks"] = new JArray(list) }.ToString(Formatting.None));
        }
        var output = Output(args, pdf, ".revit.jsonl");
        File.WriteAllText(output, string.Concat(lines.Select(l => l + "\n")));

        var placed = placements.Select(p => p.Page).ToHashSet();
        var off = markups.Count(x => !placed.Contains(x.Page));
        return new Outcome("ok", [output],
            $"{marks} markup(s) on {placements.Select(p => p.Sheet).Distinct().Count()} sheet(s)"
            + (off > 0 ? $", {off} on pages not linked" : "") + (unnamed > 0 ? $", {unnamed} without /NM left out" : "")
            + ", " + Linked(placements.Count, doc.PageCount));
    }

    // ---- revit-review ---------------------------------------------------------------------

    private static Outcome Review(string pdf, Args args)
    {
        var reviews = File.ReadAllLines(Need(args, "--review")).Where(l => l.Trim().StartsWith('{'))
            .Select(Program.Parse).Where(o => (string?)o["type"] == "review" && o["nm"]?.Type == JTokenType.String).ToList();
        var doc = PdfFile.Open(pdf);
        var annots = PdfFile.Annotations(doc, false);
        int written = 0, there = 0, missing = 0;
        foreach (var review in reviews)
        {
            var nm = (string)review["nm"]!;
            var target = annots.FirstOrDefault(x => !Marks.IsReply(x.Annot) && Marks.Nm(x.Annot) == nm);
            if (target.Annot == null) { missing++; continue; }
            var reply = review["reply"] as JObject ?? new JObject();
            string author = (string?)reply["author"] ?? "", text = (string?)reply["text"] ?? "";
            var date = PdfFile.PdfDate((string?)reply["date"] ?? DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", C));
            var status = (string?)review["status"] ?? (string?)reply["status"];
            // A reply already in the thread is not written twice.
            if (annots.Any(x => PdfFile.Resolve(x.Annot.Elements["/IRT"]) == target.Annot && PdfFile.Str(x.Annot, "/T") == author
                    && PdfFile.Str(x.Annot, "/Contents") == text && PdfFile.Str(x.Annot, "/M") == date && Marks.State(x.Annot) == status))
            {
                there++;
                continue;
            }
            // A reply is a Text annotation in reply to (/IRT) the markup; a status is its /State in the Review model.
            var a = new PdfDictionary(doc);
            foreach (var (key, value) in new (string, PdfItem?)[]
            {
                ("/Type", new PdfName("/Annot")), ("/Subtype", new PdfName("/Text")), ("/IRT", target.Annot.Reference),
                ("/Rect", PdfFile.Array(doc, PdfFile.Nums(target.Annot, "/Rect") ?? [0, 0, 0, 0])),
                ("/NM", PdfFile.Text($"{nm}-reply-{annots.Count(x => Marks.IsReply(x.Annot)) + 1}")), ("/T", PdfFile.Text(author)),
                ("/Contents", PdfFile.Text(text)), ("/M", new PdfString(date)), ("/CreationDate", new PdfString(date)),
                ("/StateModel", status == null ? null : PdfFile.Text("Review")), ("/State", status == null ? null : PdfFile.Text(status)),
            })
                if (value != null) a.Elements[key] = value;
            PdfFile.AddAnnotation(doc, target.Page, a);
            annots.Add((target.Page, a));
            written++;
        }
        if (written > 0) PdfFile.Save(doc, pdf);
        return new Outcome(written > 0 ? "ok" : "unchanged", written > 0 ? [Path.GetFullPath(pdf)] : [],
            $"{written} of {reviews.Count} review(s) written" + (there > 0 ? $", {there} already there" : "")
            + (missing > 0 ? $", {missing} for markups not in the PDF" : ""));
    }

    // ---- revit-measure ------------------------------------------------------------------
    // The add-in reads summary.txt back (001 Measuring/MeasureFinish.cs) and shows its lines before its own
    // (002 Measuring/MeasureReport.cs MeasureSummary.Shown): one line per sheet, its PDF page read against the
    // page its outline expects at 864 pt a foot. report.ribbon.json (MeasureFiles.RibbonReportName) holds the same.

    private static Outcome Measure(string reportPath, Args args)
    {
        var report = Program.Parse(File.ReadAllText(reportPath));
        var folder = Path.GetDirectoryName(Path.GetFullPath(reportPath))!;
        var sheets = (report["sheets"] as JArray ?? []).OfType<JObject>().ToList();
        var export = report["export"] as JObject ?? new JObject();
        var lines = new List<string> { $"Red Ribbon read the PDFs of {sheets.Count} sheet(s) of {report["model"]} (Revit {report["revit"]}), exported at {export["zoom"]} percent, paper {export["paper"]}, placement {export["placement"]}." };
        var read = new JArray();
        string N(double v, string f = "0.##") => v.ToString(f, C);
        foreach (var s in sheets)
        {
            var o = (s["outline"] as JArray)?.Select(v => (double)v).ToArray() is { Length: 4 } box ? box : [0, 0, 0, 0];
            double ew = (o[2] - o[0]) * 864, eh = (o[3] - o[1]) * 864;
            var pdf = Path.Combine(folder, (string?)s["pdf"] ?? "");
            if (!File.Exists(pdf) && File.Exists(pdf + ".pdf")) pdf += ".pdf";
            var page = (int?)s["page"] ?? 0;
            var entry = new JObject { ["number"] = s["number"], ["pdf"] = pdf, ["page"] = page, ["expected_width_pt"] = ew, ["expected_height_pt"] = eh };
            read.Add(entry);
            var doc = File.Exists(pdf) ? PdfFile.Open(pdf) : null;
            if (doc == null || page < 0 || page >= doc.PageCount)
            {
                lines.Add($"{s["number"]}: {Path.GetFileName(pdf)} has no page {page + 1}.");
                entry["problem"] = "no such page";
                continue;
            }
            var p = doc.Pages[page];
            double w = p.MediaBox.Width, h = p.MediaBox.Height, ru = ew > 0 ? (p.Rotate % 180 == 0 ? w : h) / ew : 0, rv = eh > 0 ? (p.Rotate % 180 == 0 ? h : w) / eh : 0;
            entry.Merge(new JObject { ["width_pt"] = w, ["height_pt"] = h, ["rotate"] = p.Rotate, ["scale_u"] = ru, ["scale_v"] = rv });
            lines.Add($"{s["number"]}: page {page + 1} of {Path.GetFileName(pdf)} is {N(w)} x {N(h)} pt" + (p.Rotate % 360 != 0 ? $" turned {p.Rotate}°" : "")
                + $"; its outline of {N(ew / 864, "0.00")} x {N(eh / 864, "0.00")} ft expects {N(ew, "0")} x {N(eh, "0")} pt: it is {N(ru, "0.###")} x {N(rv, "0.###")} of that.");
        }
        var summary = Path.Combine(folder, "summary.txt");
        var ribbon = Path.Combine(folder, "report.ribbon.json");
        File.WriteAllLines(summary, lines);
        File.WriteAllText(ribbon, new JObject { ["v"] = 1, ["report"] = Path.GetFullPath(reportPath), ["sheets"] = read }.ToString(Formatting.Indented));
        return new Outcome("ok", [summary, ribbon], $"{sheets.Count} sheet(s) measured");
    }
}
