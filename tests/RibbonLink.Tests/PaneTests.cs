using Autodesk.Revit.UI;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RibbonLink.Core.Pane;
using RibbonLink.Markups;

namespace RibbonLink.Tests;

/// <summary>Job 15: the markups pane's rows, and a review status or a reply set on a row.</summary>
[Collection(nameof(AddIn))]
public class PaneTests(AddIn addIn)
{
    static UIApplication App => UIApplication.Current;

    static string Upsert(string link, params string[] marks) =>
        $"{{\"type\":\"upsert\",\"batch\":1,\"link\":\"{link}\",\"sheet\":\"s1-{link}\",\"marks\":[{string.Join(",", marks)}]}}";

    [Fact]
    public void ShowsTheActiveSheetsRowsWithTheirReviewAndSyncState()
    {
        addIn.Open("pane-rows", LinkTests.Model("link-rows"));
        var reviewed = LinkTests.Mark("b", LinkTests.Line(1)).Replace("\"status\":\"\"", "\"status\":\"Accepted\"")
            .Replace("\"replies\":[]", "\"replies\":[{\"author\":\"Bo\",\"text\":\"ok\",\"date\":\"2026-01-01T00:00:00+00:00\"}]");
        addIn.Send(Upsert("link-rows", LinkTests.Mark("a", LinkTests.Line(0.2)), reviewed));
        addIn.Heard("result");
        addIn.Send(Upsert("link-rows", LinkTests.Mark("a", "{\"t\":\"line\",\"a\":[1,1],\"b\":[1,1]}").Replace("\"rev\":\"1\"", "\"rev\":\"2\"")));
        addIn.Heard("result", r => r["failed"].Any());

        var pane = PaneHost.Current;
        Assert.Equal("A101 - Level 1", pane.Header);
        Assert.Equal(new[] { "a", "b" }, pane.Rows.Select(r => r.Nm));
        Assert.Equal(SyncKind.Failed, pane.Rows[0].Sync);
        Assert.StartsWith("Failed: ", pane.Rows[0].SyncText);
        Assert.Equal(("Accepted", "1", SyncKind.Synced), (pane.Rows[1].StatusText, pane.Rows[1].RepliesText, pane.Rows[1].Sync));

        addIn.Session.Do("view A102");
        Assert.Equal(("A102 - Level 2", "No markups on this sheet."), (PaneHost.Current.Header, PaneHost.Current.Message));
        addIn.Session.Do("view Plan");
        Assert.Equal("Open a sheet to see its markups.", PaneHost.Current.Message);
    }

    [Fact]
    public void AStatusAndAReplyGoToRedRibbonAsReviewsWhileTheLinkIsLive()
    {
        var file = addIn.Open("pane-live", LinkTests.Model("link-live"));
        addIn.Send(Upsert("link-live", LinkTests.Mark("a", LinkTests.Line(0.2)), LinkTests.Mark("b", LinkTests.Line(1))));
        addIn.Heard("result");

        Assert.Equal("Sent to Red Ribbon.", PaneActions.Review(App, "s1-link-live", "a", "accepted"));
        var status = addIn.Heard("review");
        Assert.Equal(("a", "Accepted", Environment.UserName), ((string)status["nm"], (string)status["status"], (string)status["reply"]["author"]));
        // The view's way: its action runs in Revit's API context.
        PaneHost.Act(app => PaneActions.Reply(app, "s1-link-live", "b", " Looks fine "));
        var reply = addIn.Heard("review");
        Assert.Equal(("b", null, "Looks fine"), ((string)reply["nm"], (string)reply["status"], (string)reply["reply"]["text"]));

        Assert.False(ReviewStore.Queue.HasPending("s1-link-live", "a"));
        Assert.Equal(new[] { ("Accepted", "1", SyncKind.Synced), ("None", "1", SyncKind.Synced) },
            PaneHost.Current.Rows.Select(r => (r.StatusText, r.RepliesText, r.Sync)));
        addIn.Session.Active.Save();
        Assert.Contains("\\\"status\\\":\\\"Accepted\\\"", File.ReadAllText(file));
    }

    [Fact]
    public void AStatusAndAReplyWaitInTheSavedQueueUntilThePullWritesThemIntoThePdf()
    {
        addIn.Open("pane-queue", LinkTests.Model("link-queue"));
        addIn.Session.Do("select A101");
        addIn.Session.Do("command PublishSheetsCommand");
        var pdf = (string)addIn.Heard("publish", p => (string)p["link"] == "link-queue")["pdf"];
        Draw(pdf, "q1", "q2");
        addIn.Session.Do("command PullCommand");
        addIn.Until(() => PaneHost.Current.Rows.Count(r => r.Sheet == "s1-link-queue") == 2);

        Assert.StartsWith("Queued for " + Path.GetFileName(pdf), PaneActions.Review(App, "s1-link-queue", "q2", "Rejected"));
        Assert.StartsWith("Queued for", PaneActions.Reply(App, "s1-link-queue", "q1", "Please dimension it"));
        Assert.All(PaneHost.Current.Rows, r => Assert.Equal(SyncKind.Queued, r.Sync));
        Assert.Equal(new[] { "q2", "q1" }, ReviewQueue.Parse(File.ReadAllText(ReviewStore.Path)).Pending(pdf).Select(r => r.Nm));

        addIn.Until(() => !ReviewStore.Queue.HasPending("s1-link-queue", "q1") && PaneHost.Current.Rows.All(r => r.Sync == SyncKind.Synced));
        var replies = Annotations(pdf).Where(a => a.Elements.ContainsKey("/IRT")).ToList();
        Assert.Equal("Rejected", replies.Single(a => a.Elements.GetString("/NM").StartsWith("q2")).Elements.GetString("/State"));
        Assert.Equal("Please dimension it", replies.Single(a => a.Elements.GetString("/NM").StartsWith("q1")).Elements.GetString("/Contents"));
        Assert.Equal("Rejected", PaneHost.Current.Rows.Single(r => r.Nm == "q2").StatusText);
    }

    [Theory]
    [InlineData("zz", "review", "Accepted", "That markup is not on the sheet.")]
    [InlineData("t", "review", "Maybe", "Maybe is not a review status.")]
    [InlineData("t", "reply", "  ", "A reply needs some text.")]
    [InlineData("t", "review", "Accepted", "Red Ribbon is not connected and no PDF carries this markup yet")]
    [InlineData("t", "unlinked", "Accepted", "This model is not linked to Red Ribbon yet.")]
    public void AReviewWithNowhereToGoIsRefusedAndChangesNothing(string nm, string action, string value, string said)
    {
        var link = $"link-no-{nm}-{action}-{value.Trim()}";
        var tagged = $@",{{ ""class"": ""DetailLine"", ""id"": 50, ""owner_view"": 10, ""curve"": {{ ""line"": [[0.2, 0.5, 0], [1.2, 0.8, 0]] }},
            ""entities"": {{ ""3cffaa1e-6d4f-48e7-a5cf-4a0bbc25be29"": {{ ""Nm"": ""t"", ""Link"": ""{link}"", ""Sheet"": ""s1-{link}"", ""Rev"": ""1"", ""Part"": 0,
            ""Edited"": false, ""Meta"": ""{{\""kind\"":\""k\"",\""subject\"":\""s\"",\""author\"":\""Ann\"",\""status\"":\""\"",\""comment\"":\""\"",\""replies\"":[]}}"" }} }} }}";
        var model = LinkTests.Model(link);
        if (action == "unlinked") model = model.Replace("5091a095", "00000000");
        addIn.Open(link, model.Insert(model.LastIndexOf(']'), tagged));

        Assert.StartsWith(said, action == "reply"
            ? PaneActions.Reply(App, "s1-" + link, nm, value) : PaneActions.Review(App, "s1-" + link, nm, value));
        Assert.False(ReviewStore.Queue.HasPending("s1-" + link, "t"));
        PaneHost.Refresh(App);
        Assert.All(PaneHost.Current.Rows, r => Assert.Equal(("None", 0), (r.Status, r.Replies)));
    }

    /// <summary>Red Ribbon's user draws a square with each name on the PDF's first page.</summary>
    static void Draw(string pdf, params string[] nms)
    {
        var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify);
        var annots = new PdfArray(doc);
        doc.Pages[0].Elements["/Annots"] = annots;
        foreach (var nm in nms)
        {
            var a = new PdfDictionary(doc);
            a.Elements["/Type"] = new PdfName("/Annot");
            a.Elements["/Subtype"] = new PdfName("/Square");
            a.Elements["/Rect"] = new PdfArray(doc, new PdfReal(100), new PdfReal(100), new PdfReal(300), new PdfReal(200));
            a.Elements["/NM"] = new PdfString(nm);
            doc.Internals.AddObject(a);
            annots.Elements.Add(a.Reference);
        }
        doc.Save(pdf);
    }

    static IEnumerable<PdfDictionary> Annotations(string pdf) =>
        PdfReader.Open(pdf, PdfDocumentOpenMode.Import).Pages[0].Elements.GetArray("/Annots").Elements
            .Select(e => (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)e).Value);
}
