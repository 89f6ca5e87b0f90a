using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Storage;

namespace RibbonLink.Tests;

/// <summary>Job 9: the edits a user makes in Revit, told to Red Ribbon.</summary>
[Collection(nameof(AddIn))]
public class WatchTests(AddIn addIn)
{
    /// <summary>A101 shows a plan, A102 a 3D view (which holds no copies), A103 nothing; one revision.</summary>
    public static string Model(string link) => @"{ ""title"": ""T-" + link + @""", ""elements"": [
        { ""class"": ""ViewSheet"", ""id"": 10, ""uid"": ""s1-" + link + @""", ""number"": ""A101"", ""name"": ""Level 1"", ""view_type"": ""DrawingSheet"" },
        { ""class"": ""ViewSheet"", ""id"": 11, ""uid"": ""s2-" + link + @""", ""number"": ""A102"", ""name"": ""Level 2"", ""view_type"": ""DrawingSheet"" },
        { ""class"": ""ViewSheet"", ""id"": 12, ""uid"": ""s3-" + link + @""", ""number"": ""A103"", ""name"": ""Notes"", ""view_type"": ""DrawingSheet"" },
        { ""class"": ""ViewPlan"", ""id"": 20, ""name"": ""Plan"", ""scale"": 100, ""crop"": [-50, -40, 50, 40] },
        { ""class"": ""View3D"", ""id"": 21, ""name"": ""3D"", ""view_type"": ""ThreeD"" },
        { ""class"": ""Viewport"", ""id"": 30, ""owner_view"": 10, ""view"": 20, ""center"": [1.5, 1, 0] },
        { ""class"": ""Viewport"", ""id"": 31, ""owner_view"": 11, ""view"": 21, ""center"": [1.5, 1, 0] },
        { ""class"": ""Revision"", ""id"": 50, ""description"": ""Comments"" },
        { ""class"": ""DataStorage"", ""id"": 40, ""entities"": { ""5091a095-f3e4-4b23-a9ad-1899223cf401"":
            { ""Link"": """ + link + @""", ""Home"": ""file:$FILE"", ""Publishes"": """", ""Format"": 2 } } } ] }";

    /// <summary>The model opened, with Red Ribbon's marks on it: on A101 a line and a text inside the plan's
    /// viewport and a line outside it, on A102 a line.</summary>
    public static Document Marked(AddIn addIn, string link)
    {
        addIn.Open(link, Model(link));
        var text = "{\"t\":\"text\",\"at\":[1.3,1.2],\"size_pt\":10,\"text\":\"Check\"}";
        Upsert(addIn, link, "s1", LinkTests.Mark("a", Line(1.2, 0.8)), LinkTests.Mark("b", text), LinkTests.Mark("out", Line(0.1, 0.1)));
        Upsert(addIn, link, "s2", LinkTests.Mark("c", Line(1.2, 0.8)));
        return addIn.Session.Active;
    }

    public static string Line(double x, double y) => $"{{\"t\":\"line\",\"a\":[{x},{y}],\"b\":[{x + 0.4},{y + 0.2}]}}";

    static int _batch = 600;

    public static void Upsert(AddIn addIn, string link, string sheet, params string[] marks)
    {
        var batch = ++_batch;
        addIn.Send($"{{\"type\":\"upsert\",\"batch\":{batch},\"link\":\"{link}\",\"sheet\":\"{sheet}-{link}\",\"marks\":[{string.Join(",", marks)}]}}");
        Assert.Empty(addIn.Heard("result", r => (int)r["batch"] == batch)["failed"]);
    }

    static long Id(Document doc, string sheet, string nm) =>
        MarkStore.Table(doc, (ViewSheet)doc.GetElement(sheet)).Marks[nm].Elements[0];

    [Fact]
    public void EditsInRevitGoBackAsChangedAndSavingNamesTheChangedSheet()
    {
        var doc = Marked(addIn, "watch-edit");
        bool Of(Newtonsoft.Json.Linq.JObject c, string nm) => (string)c["link"] == "watch-edit" && (string)c["nm"] == nm;

        addIn.Session.Do($"move {Id(doc, "s1-watch-edit", "a")} 0.1 0.05");
        var moved = addIn.Heard("changed", c => Of(c, "a"))["moved"];
        Assert.Equal(new[] { 0.1, 0.05 }, new[] { Math.Round((double)moved[4], 9), Math.Round((double)moved[5], 9) });

        addIn.Session.Do($"edit {Id(doc, "s1-watch-edit", "b")} Checked, fine");
        Assert.Equal("Checked, fine", (string)addIn.Heard("changed", c => Of(c, "b"))["text"]);

        addIn.Session.Do($"delete {Id(doc, "s1-watch-edit", "out")}");
        Assert.True((bool)addIn.Heard("changed", c => Of(c, "out"))["deleted"]);
        addIn.Until(() => Markups.PaneHost.Current.Rows.Select(r => r.Nm).SequenceEqual(["a", "b"]));

        addIn.Session.Do("save");
        Assert.Equal("s1-watch-edit", (string)addIn.Heard("sheet_changed", c => (string)c["link"] == "watch-edit")["sheet"]);
    }

    [Fact]
    public void CloudsAndTextDrawnOnALinkedSheetGoBackAsCreated()
    {
        var doc = Marked(addIn, "watch-drawn");
        addIn.Session.Do("view A101");
        addIn.Session.Do("draw cloud 2.2 0.2 2.6 0.5");
        addIn.Session.Do("draw text 0.3 1.6 Please revise");
        var kinds = new[] { addIn.Heard("created", c => (string)c["link"] == "watch-drawn"), addIn.Heard("created", c => (string)c["link"] == "watch-drawn") }
            .Select(c => (string)c["mark"]["kind"]).Order();
        Assert.Equal(new[] { "cloud", "text" }, kinds);
        Assert.Equal(5, MarkStore.Table(doc, (ViewSheet)doc.GetElement("s1-watch-drawn")).Marks.Count);
    }

    [Theory]
    [InlineData(false, "A101")]  // Send Drawn off
    [InlineData(true, "A103")]   // a sheet with nothing of Red Ribbon's
    public void DrawnTextStaysInRevitWhenItIsNotToBeSent(bool sendDrawn, string sheet)
    {
        var doc = Marked(addIn, "watch-keep-" + sheet);
        UserSettings.Current.SendDrawn = sendDrawn;
        try
        {
            addIn.Session.Do("view " + sheet);
            addIn.Session.Do("draw text 0.3 1.6 Mine");
            addIn.Session.Wait(800);
        }
        finally { UserSettings.Current.SendDrawn = true; }
        Assert.Null(ElementTag.Read(new FilteredElementCollector(doc).OfType<TextNote>().Single(t => t.Text == "Mine")));
    }

    [Fact]
    public void UndoingRedRibbonsMarkupsSendsTheSheetsInventoryAgain()
    {
        Marked(addIn, "watch-undo");
        addIn.Session.Do("undo");
        var inventory = addIn.Heard("inventory", i => (string)i["link"] == "watch-undo");
        Assert.Equal("s2-watch-undo", (string)inventory["sheet"]);
        Assert.Empty(inventory["marks"]);
    }
}
