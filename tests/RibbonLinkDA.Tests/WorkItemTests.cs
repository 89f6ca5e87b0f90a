using System.IO.Compression;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using DesignAutomationFramework;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.DesignAutomation;
using RibbonLink.DA;

namespace RibbonLinkDA.Tests;

/// <summary>The work item as the engine runs it: the app started, the ready event raised in the work folder.</summary>
public class WorkItemTests : IDisposable
{
    const string Project = "11111111-2222-3333-4444-555555555555";
    readonly string _model = Guid.NewGuid().ToString("D");
    readonly string _root = Path.Combine(Path.GetTempPath(), "da-tests-" + Guid.NewGuid().ToString("N"));
    string Work => Path.Combine(_root, "work");
    string ModelFile => Path.Combine(_root, "cloud", _model + ".json");

    const string Red = "{\"color\":\"FF0000\",\"opacity\":1,\"width_pt\":1,\"dash\":[],\"fill\":null,\"fill_opacity\":1}";
    const string Green = "{\"color\":\"0000FF\",\"opacity\":1,\"width_pt\":1,\"dash\":[],\"fill\":\"00FF00\",\"fill_opacity\":0.5}";

    static string Mark(string nm, string prims, string style = Red, string extra = "") =>
        $"{{\"nm\":\"{nm}\",\"rev\":\"1\",\"kind\":\"k\",\"subject\":\"s\",\"author\":\"Ann\",\"status\":\"\",\"comment\":\"\",\"style\":{style},\"prims\":[{prims}],\"replies\":[]{extra}}}";

    static string Upsert(string link, string sheet, params string[] marks) =>
        $"{{\"type\":\"upsert\",\"batch\":1,\"link\":\"{link}\",\"sheet\":\"{sheet}\",\"marks\":[{string.Join(",", marks)}]}}";

    static readonly string Line = Mark("m-line", "{\"t\":\"line\",\"a\":[0.5,0.5],\"b\":[1.5,0.8]}");
    static readonly string Text = Mark("m-text", "{\"t\":\"text\",\"at\":[0.4,1.6],\"w\":0.5,\"size_pt\":10,\"font\":\"Arial\",\"align\":\"left\",\"rot\":0,\"text\":\"Check\"}");
    static readonly string Cloud = Mark("m-cloud",
        "{\"t\":\"arc\",\"a\":[1,1],\"b\":[1.4,1],\"m\":[1.2,0.9]},{\"t\":\"arc\",\"a\":[1.4,1],\"b\":[1,1],\"m\":[1.2,1.2]}",
        extra: ",\"cloud\":[[1,1],[1.4,1],[1.2,1.2]]");
    static readonly string Fill = Mark("m-fill", "{\"t\":\"fill\",\"loops\":[[[2,0.2],[2.5,0.2],[2.5,0.6],[2,0.6]]]}", Green);

    public WorkItemTests()
    {
        Directory.CreateDirectory(Work);
        Directory.CreateDirectory(Path.GetDirectoryName(ModelFile));
        Application.CloudModels = Path.GetDirectoryName(ModelFile);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    void Model(bool linked = true, params string[] sheets)
    {
        var elements = new JArray(sheets.Select((uid, i) => new JObject
        {
            ["class"] = "ViewSheet", ["id"] = 10 + i, ["uid"] = uid, ["number"] = "A10" + i, ["name"] = "Level " + i,
            ["view_type"] = "DrawingSheet", ["outline"] = new JArray(0, 0, 3, 2),
        }));
        if (linked)
            elements.Add(JObject.Parse("{\"class\":\"DataStorage\",\"id\":40,\"entities\":{\"5091a095-f3e4-4b23-a9ad-1899223cf401\":" +
                                       "{\"Link\":\"link-1\",\"Home\":\"h\",\"Publishes\":\"\",\"Format\":2}}}"));
        File.WriteAllText(ModelFile, new JObject
        {
            ["title"] = "Tower " + _model, ["cloud"] = new JObject { ["region"] = "US", ["project"] = Project, ["model"] = _model },
            ["elements"] = elements,
        }.ToString());
    }

    void Inputs(string markups, string region = "US")
    {
        File.WriteAllText(Path.Combine(Work, DaFiles.ParamsFile),
            $"{{\"v\":1,\"region\":\"{region}\",\"project\":\"{Project}\",\"model\":\"{_model}\",\"sync\":true}}");
        if (markups != null) File.WriteAllText(Path.Combine(Work, DaFiles.MarkupsFile), markups);
    }

    /// <summary>Starts the app, raises the ready event in the work folder, and reads the report back.</summary>
    DaReport Run()
    {
        var app = new DaApplication();
        app.OnStartup(Application.Current);
        var before = Environment.CurrentDirectory;
        try
        {
            Environment.CurrentDirectory = Work;
            Assert.True(DesignAutomationBridge.Raise(new DesignAutomationData(Application.Current, null)));
        }
        finally
        {
            Environment.CurrentDirectory = before;
            app.OnShutdown(Application.Current);
        }
        return DaReport.Parse(File.ReadAllText(Path.Combine(Work, DaFiles.ReportFile)));
    }

    [Fact]
    public void AppliesTheMarkupsToTheCloudModelAndReportsThem()
    {
        Model(true, "sheet-1", "sheet-2");
        Inputs(Upsert("link-1", "sheet-1", Line, Text) + "\n" + Upsert("link-1", "sheet-2", Cloud, Fill) + "\n{\"type\":\"upsert\", broken\n");

        var report = Run();
        Assert.Equal((3, 2, 0, 0), (report.Applied, report.Failed, report.Unchanged, report.Deleted));
        Assert.True(report.Synced);
        Assert.Contains(report.Errors, e => e.StartsWith("m-fill: "));

        // The saved model holds the drawn elements, each tagged with its mark.
        var saved = JObject.Parse(File.ReadAllText(ModelFile));
        var tags = saved["elements"].Select(e => (string)e.SelectToken("entities.3cffaa1e-6d4f-48e7-a5cf-4a0bbc25be29.Nm")).Where(n => n != null).ToList();
        Assert.Equal(new[] { "m-cloud", "m-line", "m-text" }, tags.Distinct().OrderBy(n => n));

        var again = Run();
        Assert.Equal((0, 3), (again.Applied, again.Unchanged));
    }

    [Fact]
    public void DeletesMarksGoneFromTheInputOnceEveryLineIsRead()
    {
        Model(true, "sheet-1");
        // A mark of another link on the sheet is not this input's to delete.
        var model = JObject.Parse(File.ReadAllText(ModelFile));
        ((JArray)model["elements"]).Add(JObject.Parse("{\"class\":\"DetailLine\",\"id\":50,\"owner_view\":10,\"curve\":{\"line\":[[0.2,0.5,0],[1.2,0.8,0]]},\"entities\":" +
            "{\"3cffaa1e-6d4f-48e7-a5cf-4a0bbc25be29\":{\"Nm\":\"m-old\",\"Link\":\"link-old\",\"Sheet\":\"sheet-1\",\"Rev\":\"1\",\"Part\":0,\"Edited\":false,\"Meta\":\"\"}}}"));
        File.WriteAllText(ModelFile, model.ToString());
        Inputs(Upsert("link-1", "sheet-1", Line, Text));
        Run();
        Inputs(Upsert("link-1", "sheet-1", Line));
        var report = Run();
        Assert.Equal((1, 1), (report.Deleted, report.Unchanged));
        Assert.Contains("m-old", File.ReadAllText(ModelFile));
    }

    [Theory]
    [InlineData("no-markups", "markups.jsonl was not delivered")]
    [InlineData("bad-region", "names the region \"Mars\"")]
    [InlineData("bad-model", "could not be opened")]
    [InlineData("unlinked-two-links", "different links and the model has none")]
    [InlineData("missing-sheet", "the model has no sheet sheet-9")]
    public void ReportsWhatKeptTheWorkItemFromApplying(string mistake, string error)
    {
        Model(mistake != "unlinked-two-links", "sheet-1");
        if (mistake == "bad-model") File.Delete(ModelFile);
        var markups = mistake == "unlinked-two-links"
            ? Upsert("link-1", "sheet-1", Line) + "\n" + Upsert("link-2", "sheet-1", Text)
            : Upsert("link-1", mistake == "missing-sheet" ? "sheet-9" : "sheet-1", Line);
        Inputs(mistake == "no-markups" ? null : markups, mistake == "bad-region" ? "Mars" : "US");

        var report = Run();
        Assert.Contains(report.Errors, e => e.Contains(error));
        Assert.Equal(0, report.Applied);
    }

    [Fact]
    public void AModelWithoutALinkTakesTheMarksUnderTheirOwnLink()
    {
        Model(false, "sheet-1");
        Inputs(Upsert("link-1", "sheet-1", Line));
        Assert.Equal(1, Run().Applied);
        Assert.Contains("\"Link\": \"link-1\"", File.ReadAllText(ModelFile));
    }

    [Fact]
    public void TheEngineRunsTheWorkItemThroughTheBundle()
    {
        Model(true, "sheet-1");
        Inputs(Upsert("link-1", "sheet-1", Line));
        var zip = RevitRunner.Engine.Bundle(typeof(DaApplication).Assembly.Location, _root);
        Assert.True(RevitRunner.Engine.RunWorkItem(zip, Work, Path.GetDirectoryName(ModelFile)));
        Assert.Equal(1, DaReport.Parse(File.ReadAllText(Path.Combine(Work, DaFiles.ReportFile))).Applied);
    }
}
