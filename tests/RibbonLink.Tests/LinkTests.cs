using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RibbonLink.Tests;

/// <summary>Jobs 1 to 5: the start, and what Red Ribbon asks of the add-in over the link.</summary>
[Collection(nameof(AddIn))]
public class LinkTests(AddIn addIn)
{
    const string Style = "{\"color\":\"FF0000\",\"opacity\":1,\"width_pt\":1,\"dash\":[],\"fill\":null,\"fill_opacity\":1}";

    public static string Model(string link) => @"{ ""title"": ""T-" + link + @""", ""elements"": [
        { ""class"": ""ViewSheet"", ""id"": 10, ""uid"": ""s1-" + link + @""", ""number"": ""A101"", ""name"": ""Level 1"", ""outline"": [0, 0, 3, 2] },
        { ""class"": ""ViewSheet"", ""id"": 11, ""uid"": ""s2-" + link + @""", ""number"": ""A102"", ""name"": ""Level 2"", ""outline"": [0, 0, 3, 2] },
        { ""class"": ""ViewPlan"", ""id"": 20, ""uid"": ""v-" + link + @""", ""name"": ""Plan"", ""scale"": 100, ""crop"": [-50, -40, 50, 40] },
        { ""class"": ""Viewport"", ""id"": 30, ""owner_view"": 10, ""view"": 20, ""center"": [1.5, 1, 0] },
        { ""class"": ""DataStorage"", ""id"": 40, ""entities"": { ""5091a095-f3e4-4b23-a9ad-1899223cf401"":
            { ""Link"": """ + link + @""", ""Home"": ""file:$FILE"", ""Publishes"": """", ""Format"": 2 } } } ] }";

    public static string Mark(string nm, string prim) =>
        $"{{\"nm\":\"{nm}\",\"rev\":\"1\",\"kind\":\"k\",\"subject\":\"s\",\"author\":\"Ann\",\"status\":\"\",\"comment\":\"\",\"style\":{Style},\"prims\":[{prim}],\"replies\":[]}}";

    public static string Line(double x) => $"{{\"t\":\"line\",\"a\":[{x},0.5],\"b\":[{x + 1},0.8]}}";

    [Fact]
    public void StartsWithItsCommandsAndTellsRedRibbonTheOpenModels()
    {
        Assert.Equal(7, UIApplication.Current.GetRibbonPanels().Single().Buttons.Count);
        var file = addIn.Open("start", Model("link-start"));
        var models = addIn.Heard("models", m => m["models"].Any(i => (string)i["path"] == file))["models"];
        Assert.Equal("link-start", (string)models.Single(m => (string)m["path"] == file)["link"]);
    }

    [Fact]
    public void AppliesAndDeletesMarksAndAnswersWithResults()
    {
        var file = addIn.Open("apply", Model("link-apply"));
        addIn.Send($"{{\"type\":\"upsert\",\"batch\":7,\"link\":\"link-apply\",\"sheet\":\"s1-link-apply\",\"marks\":[{Mark("a", Line(0.2))},{Mark("b", Line(1))},{Mark("bad", "{\"t\":\"line\",\"a\":[1,1],\"b\":[1,1]}")}]}}");
        var result = addIn.Heard("result");
        Assert.Equal(new[] { "a", "b" }, result["ok"].Values<string>());
        Assert.Equal("bad", (string)result["failed"][0]["nm"]);

        addIn.Send("{\"type\":\"delete\",\"batch\":8,\"link\":\"link-apply\",\"sheet\":\"s1-link-apply\",\"nms\":[\"a\",\"zz\"]}");
        Assert.Equal(new[] { "a", "zz" }, addIn.Heard("result")["ok"].Values<string>());
        addIn.Session.Active.Save();
        var tagged = JObject.Parse(File.ReadAllText(file))["elements"]
            .Select(e => (string)e.SelectToken("entities.3cffaa1e-6d4f-48e7-a5cf-4a0bbc25be29.Nm")).Where(n => n != null);
        Assert.Equal(new[] { "b" }, tagged);
    }

    [Fact]
    public void AsksAboutACopyOnceAScriptedRunThatPassedItOverIsDone()
    {
        addIn.Open("copy", Model("link-copy").Replace("$FILE", "/elsewhere/copy.json"));
        string Upsert(int batch) => $"{{\"type\":\"upsert\",\"batch\":{batch},\"link\":\"link-copy\",\"sheet\":\"s1-link-copy\",\"marks\":[{Mark("c", Line(0.2))}]}}";
        Auto.AutoMode.Active = true;
        try
        {
            addIn.Send(Upsert(21));
            Assert.Equal("copy: waiting for an answer in Revit", (string)addIn.Heard("result", r => (int)r["batch"] == 21)["failed"][0]["reason"]);
        }
        finally { Auto.AutoMode.Active = false; }

        TaskDialog.Answers.Enqueue(TaskDialogResult.Yes);
        addIn.Send(Upsert(22));
        Assert.Equal("c", (string)addIn.Heard("result", r => (int)r["batch"] == 22)["ok"].Single());
    }

    [Fact]
    public void AnswersForSheetsAndInventories()
    {
        var file = addIn.Open("query", Model("link-query"));
        addIn.Send($"{{\"type\":\"request_sheets\",\"home\":\"file:{file}\"}}");
        Assert.Equal(new[] { "A101", "A102" }, addIn.Heard("sheets")["sheets"].Select(s => (string)s["number"]));

        addIn.Send($"{{\"type\":\"upsert\",\"batch\":1,\"link\":\"link-query\",\"sheet\":\"s2-link-query\",\"marks\":[{Mark("q", Line(0.2))}]}}");
        addIn.Heard("result");
        addIn.Send("{\"type\":\"request_inventory\",\"link\":\"link-query\",\"sheet\":\"s2-link-query\"}");
        Assert.Equal("q", (string)addIn.Heard("inventory")["marks"].Single()["nm"]);
    }

    [Fact]
    public void ShowsAMarkOnItsSheet()
    {
        addIn.Open("show", Model("link-show"));
        addIn.Send($"{{\"type\":\"upsert\",\"batch\":1,\"link\":\"link-show\",\"sheet\":\"s2-link-show\",\"marks\":[{Mark("m", Line(0.2))}]}}");
        addIn.Heard("result");
        addIn.Send("{\"type\":\"show\",\"link\":\"link-show\",\"sheet\":\"s2-link-show\",\"nm\":\"m\"}");
        var ui = UIApplication.Current.ActiveUIDocument;
        addIn.Until(() => ui.Selection.GetElementIds().Count == 1);
        Assert.Equal("A102", ((ViewSheet)ui.ActiveView).SheetNumber);
        Assert.IsType<DetailLine>(ui.Document.GetElement(ui.Selection.GetElementIds().Single()));
    }

    [Fact]
    public void ExportsTheAskedSheetsAndPublishesThePdf()
    {
        addIn.Open("export", Model("link-export"));
        addIn.Send("{\"type\":\"export\",\"link\":\"link-export\",\"sheets\":[\"s2-link-export\",\"nope\"]}");
        var publish = addIn.Heard("publish");
        Assert.True(File.Exists((string)publish["pdf"]));
        Assert.Equal("s2-link-export", (string)publish["pages"].Single()["sheet"]);

        addIn.Send("{\"type\":\"export\",\"link\":\"no-such-link\",\"sheets\":[]}");
        Assert.StartsWith("export:", (string)addIn.Heard("error")["message"]);
    }

    [Fact]
    public void AnswersALineItCannotReadWithAnError()
    {
        addIn.Send("{\"type\":\"upsert\",\"batch\":\"x\"}");
        Assert.Contains("\"upsert\"", (string)addIn.Heard("error")["message"]);
    }
}
