using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RibbonLink.Apply;
using RibbonLink.Auto;
using RibbonLink.Core.Views;
using RibbonLink.Measuring;
using RibbonLink.Views;

namespace RibbonLink.Tests;

/// <summary>Jobs 10 to 14: markups in views, the 3D overlay, hiding the copies, removing markups, Measure Link.</summary>
[Collection(nameof(AddIn))]
public class ViewsTests(AddIn addIn)
{
    /// <summary>A ribbon command clicked, with the answers the user gives its dialogs.</summary>
    static Result Click(IExternalCommand command, params string[] answers)
    {
        foreach (var answer in answers) TaskDialog.Answers.Enqueue(Enum.Parse<TaskDialogResult>(answer, true));
        string message = null;
        return command.Execute(new ExternalCommandData(UIApplication.Current), ref message, new ElementSet());
    }

    static View ViewNamed(Document doc, string name) => new FilteredElementCollector(doc).OfType<View>().Single(v => v.Name == name);

    static int In(Document doc, string view) => new FilteredElementCollector(doc, ViewNamed(doc, view).Id).GetElementCount();

    [Fact]
    public void MarkupsInViewsCopiesTheMarksIntoTheirViewsAndKeepsThemInStep()
    {
        var doc = WatchTests.Marked(addIn, "views-copy");
        Assert.Equal(Result.Succeeded, Click(new ViewsCommand(), "CommandLink2"));
        Assert.Equal(2, In(doc, "Plan"));  // the line and the text inside the viewport; not the one outside
        Assert.Equal(0, In(doc, "3D"));    // a 3D view holds no copies

        WatchTests.Upsert(addIn, "views-copy", "s1", LinkTests.Mark("d", WatchTests.Line(1.1, 0.7)));
        Assert.Equal(3, In(doc, "Plan"));

        Assert.Equal(Result.Succeeded, Click(new ViewsCommand(), "CommandLink1"));
        Assert.Equal(0, In(doc, "Plan"));
        Assert.Equal(4, MarkupFinder.TaggedOnSheet(doc, (ViewSheet)doc.GetElement("s1-views-copy")).Count);
    }

    [Fact]
    public void ViewsChosenForAReadOnlyModelAreKeptButNotDrawn()
    {
        addIn.Open("views-read-only", WatchTests.Model("views-read-only").Replace("\"title\"", "\"read_only\": true, \"title\""));
        var doc = addIn.Session.Active;
        var info = Identity.ModelReader.Read(doc);
        Assert.False(ViewsSetting.Choose(doc, info, ViewCopyMode.Views, false).Written);
        Assert.Equal(ViewCopyMode.Views, UserSettings.Current.ViewsOf(info.Home));
    }

    [Fact]
    public void TheOverlayDrawsTheCopiesLineWorkWhenThe3DViewIsRedrawn()
    {
        var doc = WatchTests.Marked(addIn, "views-3d");
        Click(new ViewsCommand(), "CommandLink2");
        var copies = new FilteredElementCollector(doc, ViewNamed(doc, "Plan").Id).ToElementIds();
        Assert.Equal(Result.Succeeded, Click(new ViewsCommand(), "CommandLink3"));
        Assert.Equal(copies, new FilteredElementCollector(doc, ViewNamed(doc, "Plan").Id).ToElementIds());  // the copies stay; the overlay follows
        addIn.Until(() => Overlay3D.Inspect(doc).Lines > 0);
        var (available, on, lines, _, _) = Overlay3D.Inspect(doc);
        Assert.True(available && on);
        Assert.Equal(1, lines);  // the line's copy; a text has no line work

        OverlayCounts.Start();
        try
        {
            addIn.Session.Do("view 3D");
            addIn.Session.Do("redraw");
            addIn.Session.Do("view Plan");
            addIn.Session.Do("redraw");
        }
        finally { OverlayCounts.Stop(); }
        Assert.Equal((1, 1), DirectContext3DHost.Drawn[ViewNamed(doc, "3D").Id]);
        Assert.Equal((0, 0), DirectContext3DHost.Drawn[ViewNamed(doc, "Plan").Id]);
        var counts = OverlayCounts.Snapshot();
        Assert.Equal((1, 1), (counts["ThreeD"].Flushed, counts["ThreeD"].Buffers));
        Assert.Equal(0, counts["FloorPlan"].CanExecuteTrue);

        // The overlay follows Red Ribbon's upserts and deletes, and comes back when the model opens again.
        WatchTests.Upsert(addIn, "views-3d", "s1", LinkTests.Mark("d", WatchTests.Line(1.1, 0.7)));
        addIn.Until(() => Overlay3D.Inspect(doc).Lines == 2);
        addIn.Send("{\"type\":\"delete\",\"batch\":9,\"link\":\"views-3d\",\"sheet\":\"s1-views-3d\",\"nms\":[\"d\"]}");
        addIn.Until(() => Overlay3D.Inspect(doc).Lines == 1);
        doc.Close(true);
        addIn.Session.Do("open " + doc.PathName);
        addIn.Until(() => Overlay3D.Inspect(addIn.Session.Active).Lines == 1);
    }

    [Fact]
    public void HideShowCopiesHidesTheSheetsCopiesInTheirViewsAndShowsThemAgain()
    {
        var doc = WatchTests.Marked(addIn, "views-hide");
        Click(new ViewsCommand(), "CommandLink2");
        var plan = ViewNamed(doc, "Plan");
        var copies = new FilteredElementCollector(doc, plan.Id).ToElementIds();
        addIn.Session.Do("select A101");

        Assert.Equal(Result.Succeeded, Click(new HideCopiesCommand()));
        Assert.All(copies, id => Assert.True(plan.IsElementHidden(id)));
        Assert.Equal(Result.Succeeded, Click(new HideCopiesCommand()));
        Assert.All(copies, id => Assert.False(plan.IsElementHidden(id)));
    }

    [Theory]
    [InlineData("")]      // no sheet chosen
    [InlineData("A102")]  // a sheet whose view holds no copies
    public void HideShowCopiesNeedsChosenSheetsWithCopies(string sheets)
    {
        WatchTests.Marked(addIn, "views-hide-none" + sheets);
        Click(new ViewsCommand(), "CommandLink2");
        addIn.Session.Do("select " + sheets);
        Assert.Equal(Result.Cancelled, Click(new HideCopiesCommand()));
    }

    [Theory]
    [InlineData("Yes", Result.Succeeded, 0, 0)]
    [InlineData("No", Result.Cancelled, 6, 3)]
    public void RemoveMarkupsTakesTheMarksAndTheirCopiesOffTheChosenSheets(string answer, Result result, int left, int rows)
    {
        var doc = WatchTests.Marked(addIn, "remove-" + answer);
        Click(new ViewsCommand(), "CommandLink2");
        var sheets = new[] { "s1-remove-", "s2-remove-" }.Select(uid => (ViewSheet)doc.GetElement(uid + answer)).ToList();
        Assert.Equal(new[] { 5, 1 }, sheets.Select(s => MarkupRemover.Count(doc, s)));  // A101: 3 marks, 2 copies

        addIn.Session.Do("select A101 A102");
        Assert.Equal(result, Click(new RemoveCommand(), answer));
        Assert.Equal(left, sheets.Sum(s => MarkupFinder.TaggedOnSheet(doc, s).Count) + In(doc, "Plan"));
        addIn.Until(() => Markups.PaneHost.Current.Rows.Count == rows);  // A101's rows
    }

    [Fact]
    public void MeasureLinkMeasuresTheSheetsAndRedRibbonReadsTheirPdfs()
    {
        addIn.Open("measure", WatchTests.Model("measure"));
        var doc = addIn.Session.Active;
        var elements = new FilteredElementCollector(doc).GetElementCount();

        AutoMode.Active = true;  // the result window is WPF: a scripted run ends just before it
        try
        {
            addIn.Session.Do("view A101");
            addIn.Session.Do("select A101 A102");
            Assert.Equal(Result.Succeeded, Click(new MeasureCommand()));
            addIn.Until(() => !MeasureFinish.Pending);
        }
        finally { AutoMode.Active = false; }

        var folder = Path.GetDirectoryName(Directory.GetFiles(addIn.Root, "report.json", SearchOption.AllDirectories)
            .Single(f => (string)JObject.Parse(File.ReadAllText(f))["model"] == "T-measure"));
        var report = JObject.Parse(File.ReadAllText(Path.Combine(folder, "report.json")));
        Assert.True((bool)report["direct_context_3d"]["sheet"]);
        Assert.Equal(500, (int)report["batch"]["elements"]);
        Assert.Equal(new[] { 2, 2 }, report["sheets"].Select(s => s["markers"].Count()));
        Assert.Contains("A102: page 1 of A102.pdf is 2592 x 1728 pt", File.ReadAllText(Path.Combine(folder, "summary.txt")));
        Assert.Equal(elements, new FilteredElementCollector(doc).GetElementCount());  // the markers were rolled back
        Assert.Contains("the result window is not shown in a scripted run; the summary is in " + folder, File.ReadAllText(Log.Path));
    }
}
