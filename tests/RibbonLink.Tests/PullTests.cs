using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using PdfSharp.Pdf;
using RedRibbon;
using RibbonLink.Apply;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Protocol;
using RibbonLink.Linking;
using RibbonLink.Pulling;

namespace RibbonLink.Tests;

/// <summary>Jobs 6 to 8: Publish Sheets, Link PDF and the pull, through Red Ribbon's batch commands (the stand-in).</summary>
[Collection(nameof(AddIn))]
public class PullTests : IDisposable
{
    private readonly AddIn addIn;
    private readonly ConcurrentQueue<PullOutcome> _pulls = new();

    public PullTests(AddIn addIn)
    {
        this.addIn = addIn;
        PullService.Finished += _pulls.Enqueue;
    }

    public void Dispose() => PullService.Finished -= _pulls.Enqueue;

    /// <summary>A PDF of 3 x 2 ft sheets, one page per bookmark title, with square markups (page, name, left edge in points).</summary>
    private static string Pdf(string file, string[] titles, params (int Page, string Nm, double X)[] marks)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using var doc = new PdfDocument();
        foreach (var title in titles)
        {
            var page = doc.AddPage();
            (page.Width, page.Height) = (PdfSharp.Drawing.XUnit.FromPoint(2592), PdfSharp.Drawing.XUnit.FromPoint(1728));
            doc.Outlines.Add(title, page);
        }
        foreach (var (page, nm, x) in marks) PdfFile.AddAnnotation(doc, page, Square(doc, page, nm, x));
        doc.Save(file);
        return file;
    }

    /// <summary>A markup set, as FDF, of squares on the PDF's pages.</summary>
    private static void Set(string file, params (int Page, string Nm, double X)[] marks)
    {
        using var doc = new PdfDocument();
        doc.AddPage();
        var annots = new PdfArray(doc);
        foreach (var (page, nm, x) in marks)
        {
            var a = Square(doc, page, nm, x);
            doc.Internals.AddObject(a);
            annots.Elements.Add(a.Reference);
        }
        doc.Internals.Catalog.Elements["/FDF"] = new PdfDictionary(doc) { Elements = { ["/Annots"] = annots } };
        var bytes = new MemoryStream();
        doc.Save(bytes);
        var fdf = bytes.ToArray();
        fdf[1] = (byte)'F';
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, fdf);
    }

    private static PdfDictionary Square(PdfDocument doc, int page, string nm, double x)
    {
        var a = new PdfDictionary(doc);
        a.Elements["/Type"] = new PdfName("/Annot");
        a.Elements["/Subtype"] = new PdfName("/Square");
        a.Elements["/NM"] = PdfFile.Text(nm);
        a.Elements["/T"] = PdfFile.Text("Ann");
        a.Elements["/Rect"] = PdfFile.Array(doc, [x, 100, x + 300, 400]);
        a.Elements["/Page"] = new PdfInteger(page);
        return a;
    }

    private static void Annotate(string pdf, int page, string nm, double x)
    {
        using var doc = PdfFile.Open(pdf);
        PdfFile.AddAnnotation(doc, page, Square(doc, page, nm, x));
        PdfFile.Save(doc, pdf);
    }

    /// <summary>A model of two sheets whose link record lists <paramref name="pdf"/> as published from both, in order.</summary>
    private Document Published(string link, string pdf)
    {
        var publishes = JsonConvert.ToString("{\"v\":1,\"items\":[{\"pdf\":" + JsonConvert.ToString(pdf) + ",\"date\":\"2026-01-05T10:00:00+00:00\",\"count\":2,\"pages\":["
            + $"{{\"sheet\":\"s1-{link}\",\"w\":2592.0,\"h\":1728.0}},{{\"sheet\":\"s2-{link}\",\"w\":2592.0,\"h\":1728.0}}]}}]}}");
        addIn.Open(link, LinkTests.Model(link).Replace("\"Publishes\": \"\"", "\"Publishes\": " + publishes));
        return addIn.Session.Active;
    }

    /// <summary>The markups on a sheet of the model, by name.</summary>
    private static string[] On(Document doc, string sheet) =>
        MarkStore.Table(doc, (ViewSheet)doc.GetElement(sheet)).Marks.Keys.Order().ToArray();

    /// <summary>Runs a ribbon command and gives back what its dialogs said.</summary>
    private string Command(string name)
    {
        var said = new ConcurrentQueue<string>();
        EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> heard = (_, e) => said.Enqueue(((Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs)e).Message);
        UIApplication.Current.DialogBoxShowing += heard;
        try
        {
            addIn.Session.Do("command " + name);
            addIn.Until(() => !said.IsEmpty);
        }
        finally { UIApplication.Current.DialogBoxShowing -= heard; }
        return string.Join("\n", said);
    }

    private PullOutcome Pulled(Document doc, PullReason reason)
    {
        PullOutcome found = null;
        addIn.Until(() => _pulls.TryDequeue(out var o) && o.ModelKey == MarkStore.KeyOf(doc) && o.Reason == reason && (found = o) != null);
        return found;
    }

    [Fact]
    public void PublishSheetsExportsTheChosenSheetsSendsPublishAndRecordsIt()
    {
        addIn.Open("publish", LinkTests.Model("pub-job"));
        Assert.Contains("Choose the sheets", Command("PublishSheetsCommand"));

        addIn.Session.Do("select A102 A101");
        Assert.Contains("2 sheets published", Command("PublishSheetsCommand"));
        var publish = addIn.Heard("publish", m => (string)m["link"] == "pub-job");
        Assert.Equal(new[] { "A101", "A102" }, publish["pages"].Select(p => (string)p["number"]));
        var pdf = (string)publish["pdf"];
        Assert.Equal(2, PdfFile.Open(pdf).PageCount);
        Assert.True(File.Exists(Path.ChangeExtension(pdf, ".ribbon-publish.json")));
        var record = MarkStore.Record(addIn.Session.Active).Log.Records.Single();
        Assert.Equal((pdf, PdfId.Read(pdf)), (record.Pdf, record.Id));
        Assert.NotNull(record.Id);
    }

    [Fact]
    public void LinkPdfLinksThePagesByNumberRecordsThePdfAndPullsItsMarkups()
    {
        addIn.Open("linkpdf", LinkTests.Model("lp-job"));
        var doc = addIn.Session.Active;
        // A101's page matches by number only: it is left unlinked and placed by the pull.
        var pdf = Pdf(Path.Combine(addIn.Root, "lp", "Issued.pdf"), ["A102 - Level 2", "A101 - Ground"], (0, "lp-a", 200), (1, "lp-b", 900));

        Assert.Contains("is not there", LinkPdfFlow.Run(UIApplication.Current, pdf + ".gone", _ => true).Text);
        var outcome = LinkPdfFlow.Run(UIApplication.Current, pdf, table => table.Rows.Count == 2);
        Assert.True(outcome.Recorded);
        Assert.Equal(1, outcome.Linked);
        Assert.Equal(new[] { "s2-lp-job", null }, Enumerable.Range(0, 2).Select(i => PdfFile.LinkOf(PdfFile.Open(pdf), i)?.Sheet));
        Assert.Equal(pdf, MarkStore.Record(doc).Log.Records.Single().Pdf);
        addIn.Until(() => On(doc, "s2-lp-job").SequenceEqual(["lp-a"]) && On(doc, "s1-lp-job").SequenceEqual(["lp-b"]));
    }

    [Fact]
    public void PullBringsMarkupsFromThePdfAndItsInboxSetsButNotAnotherDrawingsSet()
    {
        var pdf = Path.Combine(addIn.Root, "pm", "Tower.pdf");
        var doc = Published("pm-job", pdf);
        Assert.Contains("No PDFs to read", Pulled(doc, PullReason.Opened).Text);

        Pdf(pdf, ["A101 - Level 1", "A102 - Level 2"], (0, "pm-a", 200));
        Set(Path.Combine(addIn.Root, "pm", "RevitInbox", "Tower Bob.fdf"), (0, "pm-b", 900), (1, "pm-c", 200));
        Set(Path.Combine(addIn.Root, "pm", "RevitInbox", "Tower2 Eve.fdf"), (1, "pm-other", 600));
        var said = Command("PullCommand");
        Assert.Contains("Read 2 files: 3 markups written", said);
        Assert.Equal(new[] { "pm-a", "pm-b" }, On(doc, "s1-pm-job"));
        Assert.Equal(new[] { "pm-c" }, On(doc, "s2-pm-job"));
        Assert.Contains("3 markups written", Markups.PaneHost.Current.PullLine);
        Assert.Equal(2, MarkStore.Record(doc).Log.Pull.Sources.Count);
    }

    [Fact]
    public void PullsWhenAModelOpensAndAgainWhenThePollFindsTheFileChanged()
    {
        var pdf = Pdf(Path.Combine(addIn.Root, "po", "Tower.pdf"), ["A101 - Level 1", "A102 - Level 2"], (1, "po-a", 200));
        var doc = Published("po-job", pdf);
        Assert.Equal(1, Pulled(doc, PullReason.Opened).Reading.Report.Written);
        Assert.Equal(new[] { "po-a" }, On(doc, "s2-po-job"));

        // The poll, not the folder watcher, finds the change; its 120 s clock is left out.
        SourceWatcher.Stop();
        Annotate(pdf, 0, "po-b", 900);
        typeof(PullService).GetMethod("OnPoll", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
        Assert.Equal(1, Pulled(doc, PullReason.Changed).Reading.Report.Written);
        Assert.Equal(new[] { "po-b" }, On(doc, "s1-po-job"));
    }

    [Fact]
    public void PullWritesTheQueuedRepliesIntoThePdf()
    {
        var pdf = Pdf(Path.Combine(addIn.Root, "pr", "Tower.pdf"), ["A101 - Level 1", "A102 - Level 2"], (0, "pr-a", 200), (1, "pr-b", 200));
        var doc = Published("pr-job", pdf);
        Pulled(doc, PullReason.Opened);

        ReviewStore.Queue.Add(pdf, new Review("pr-job", "s1-pr-job", "pr-a", "Accepted", new Reply("Eve", "Done", "2026-01-06T09:00:00+00:00", null)));
        ReviewStore.Queue.Add(pdf, new Review("pr-job", "s2-pr-job", "pr-b", "Rejected", new Reply("Eve", "No", "2026-01-06T09:01:00+00:00", null)));
        Command("PullCommand");
        Assert.Empty(ReviewStore.Queue.Pending(pdf));
        var replies = PdfFile.Annotations(PdfFile.Open(pdf), false).Where(a => Marks.IsReply(a.Annot)).ToList();
        Assert.Equal(new[] { "Accepted", "Rejected" }, replies.Select(r => Marks.State(r.Annot)));
    }
}
