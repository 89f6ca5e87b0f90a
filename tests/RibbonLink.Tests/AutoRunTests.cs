using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RibbonLink.Auto;
using RibbonLink.Publishing;

namespace RibbonLink.Tests;

/// <summary>Job 16: a script run in the add-in, started as the add-in's start starts one, driven by model open and Idling.</summary>
[Collection(nameof(AddIn))]
public class AutoRunTests(AddIn addIn)
{
    /// <summary>Writes the script, starts it, opens a model of its own and idles until the steps are over.</summary>
    private string Run(string name, string steps, string ribbon = null, Action<string> opened = null)
    {
        var folder = Path.Combine(addIn.Root, name);
        Directory.CreateDirectory(Path.Combine(folder, "out"));
        var script = Path.Combine(folder, "script.json");
        File.WriteAllText(script, new JObject { ["out"] = "out", ["ribbon"] = ribbon, ["steps"] = JArray.Parse(steps) }.ToString());
        AutoRun.Start(UIApplication.Current, script, 0);
        Assert.True(AutoMode.Active);
        addIn.Open(name, LinkTests.Model("link-" + name));
        opened?.Invoke(Path.Combine(folder, "out"));
        addIn.Until(() => !AutoMode.Active);
        return Path.Combine(folder, "out");
    }

    private static List<string[]> Steps(string folder) =>
        File.ReadAllLines(Path.Combine(folder, "steps.log")).Select(l => l.Split('\t')).ToList();

    private static List<JObject> Results(string folder) =>
        File.ReadLines(Path.Combine(folder, "results.jsonl")).Select(JObject.Parse).ToList();

    [Fact]
    public void RunsAScriptFromTheFirstModelOpenedToExit()
    {
        var folder = Run("auto-run", "['publish:A101','bogus','wait:0','views:views','draw_text','hide','unhide','delete_one','undo','save'," +
                                     "'worksharing','make_central','make_local','export_images','portrait_sheet','wait_file:go:0.1','done','exit']");

        var steps = Steps(folder);
        Assert.Equal(new[] { "bogus", "start", "publish:A101", "wait:0", "views:views", "draw_text", "hide", "unhide", "delete_one", "undo", "save",
            "worksharing", "make_central", "make_local", "export_images", "portrait_sheet", "wait_file:go:0.1", "done", "exit" }, steps.Select(s => s[1]));
        Assert.Equal(new[] { "bogus", "wait_file:go:0.1" }, steps.Where(s => s[2] != "ok").Select(s => s[1]));

        var results = Results(folder).ToDictionary(r => (string)r["kind"]);
        Assert.Equal(17, results.Count);
        Assert.Null(results["wait"]["pdf"]);
        Assert.True(File.Exists((string)results["publish"]["pdf"]));
        Assert.True((bool)results["views"]["written"]);
        var nm = (string)results["draw_text"]["nm"];
        Assert.StartsWith("rvt-", nm);
        Assert.Equal(1, (int)results["hide"]["sheets"][0]["hidden"]);
        Assert.Equal(0, (int)results["unhide"]["sheets"][0]["hidden"]);
        Assert.Equal(nm, (string)results["delete_one"]["nm"]);
        Assert.Equal(("Delete", nm), ((string)results["undo"]["undone"].Single(), (string)results["undo"]["back"].Single()));
        Assert.Equal((true, false), ((bool)results["save"]["dirtyBefore"], (bool)results["save"]["dirtyAfter"]));
        Assert.Equal((true, null), ((bool)results["worksharing"]["workshared"], (string)results["worksharing"]["skipped"]));
        var central = (string)results["make_central"]["central"];
        Assert.Equal((Path.Combine(folder, "T-link-auto-run central.json"), false), (central, (bool)results["make_central"]["already"]));
        Assert.Equal(("Local", central), ((string)results["make_local"]["modelKind"], (string)results["make_local"]["central"]));
        Assert.Equal(addIn.Session.Active.PathName, (string)results["make_local"]["local"]);
        Assert.Equal(new[] { "A101", "A102", "Plan" }, ((JObject)results["export_images"]["images"]).Properties().Select(p => p.Name).Order());
        Assert.All(((JObject)results["export_images"]["images"]).Properties(), p => Assert.True(File.Exists((string)p.Value)));
        var portrait = JObject.Parse(File.ReadAllText(Path.Combine(folder, "portrait.json")));
        Assert.Equal(("RV-P1", "8.5 x 11", 4), ((string)portrait["number"], (string)results["portrait_sheet"]["inches"], (int)portrait["cleared"]["removed"]));
        Assert.True(File.Exists((string)portrait["rfa"]));
        Assert.True(File.Exists(Path.Combine(folder, "done.txt")));
        Assert.Equal(PostableCommand.ExitRevit, UIApplication.Current.Posted.Dequeue().Command);
    }

    [Fact]
    public void PullsAndLinksWithTheRibbonTheScriptNames()
    {
        var ribbon = Path.Combine(AppContext.BaseDirectory, "ribbon");
        var folder = Run("auto-ribbon", "['publish:A101,A102','pull','link_pdf:plans.pdf:by_number']", ribbon, output =>
        {
            var doc = addIn.Session.Active;
            SheetExporter.Export(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList(), output, "plans");
        });

        Assert.All(Steps(folder), s => Assert.Equal("ok", s[2]));
        var results = Results(folder);
        Assert.Equal((string)results[0]["pdf"], (string)results[1]["sources"].Single()["pdf"]);
        Assert.Equal(2, (int)results[2]["linked"]);
        Assert.All(results[2]["pages"], p => Assert.True((bool)p["selected"]));
        var dialog = File.ReadAllLines(Path.Combine(folder, "dialogs.log")).Single().Split('\t');
        Assert.Equal(("Task", "answered 8", (string)results[1]["text"]), (dialog[1], dialog[3], dialog[4]));
    }

    [Fact]
    public void ReviewIsOverOnceRedRibbonSendsTheMarkupBackWithIt()
    {
        var folder = Run("auto-review", "['publish:A101','wait_marks:1:5','review:Accepted']", opened: output =>
        {
            var publish = addIn.Heard("publish", p => ((string)p["pdf"]).StartsWith(output));
            var mark = JObject.Parse(LinkTests.Mark("r", LinkTests.Line(0.2)));
            var upsert = new JObject { ["type"] = "upsert", ["batch"] = 1, ["link"] = publish["link"], ["sheet"] = "s1-link-auto-review", ["marks"] = new JArray(mark) };
            addIn.Send(upsert.ToString(Newtonsoft.Json.Formatting.None));
            var review = addIn.Heard("review", r => (string)r["nm"] == "r");
            (mark["rev"], mark["status"], mark["replies"]) = ("2", "Accepted", new JArray(review["reply"]));
            addIn.Send(upsert.ToString(Newtonsoft.Json.Formatting.None));
        });

        Assert.All(Steps(folder), s => Assert.Equal("ok", s[2]));
        var review = Results(folder)[2];
        Assert.Equal(("Accepted", 1, true), ((string)review["tagStatus"], (int)review["tagReplies"], (bool)review["connected"]));
    }

    [Theory]
    [InlineData("Do you want to save changes to T?", (int)TaskDialogResult.No)]
    [InlineData("The sheets were published.", (int)TaskDialogResult.Close)]
    public void AnswersEachDialogAsTheRunSaysAndLogsIt(string text, int answer)
    {
        var script = Path.Combine(addIn.Root, "auto-dialog.json");
        File.WriteAllText(script, "{\"out\":\"auto-dialog\",\"steps\":[\"done\"]}");
        AutoRun.Start(UIApplication.Current, script, 0);
        try { Assert.Equal(answer, (int)TaskDialog.Show("Red Ribbon", text)); }
        finally { AutoRun.Stop(); }
        var logged = File.ReadLines(Path.Combine(addIn.Root, "auto-dialog", "dialogs.log")).Last().Split('\t');
        Assert.Equal(("answered " + answer, text), (logged[3], logged[4]));
    }
}
