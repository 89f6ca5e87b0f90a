using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Tests;

public class ProtocolTests
{
  internal static Mark Mark(string nm, string rev = "r1", string? modified = null, params Reply[] replies) => new(
    nm, rev, "cloud", "Subject", "Ann", "Open", "note", new Style(0x12AB34, 0.5, 2, new double[] { 3, 1.5 }, 0xFF0000, 0.25),
    new Prim[]
    {
      new LinePrim(new Pt(0, 0), new Pt(1, 0)), new ArcPrim(new Pt(0, 0), new Pt(1, 0), new Pt(0.5, 0.2)),
      new EllipsePrim(new Pt(1, 1), 0.5, 0.25, 30), new TextPrim(new Pt(2, 2), 1, 12, "Arial", Align.Center, 0, "hi"),
      new FillPrim(new[] { new[] { new Pt(0, 0), new Pt(1, 0), new Pt(1, 1) } }), new ImagePrim("C:\\a.png", new Rect(0, 0, 1, 1)),
    },
    replies, new[] { new Pt(0, 0), new Pt(1, 0), new Pt(1, 1) }, modified);

  public static TheoryData<Msg> Messages()
  {
    var page = new PublishPage(0, "S1", "A100", "Plan", new Rect(0, 0, 3, 2), new Affine2(864, 0, 0, 864, 1, 2),
      new[] { new ViewportInfo("vp", "v", "L1", 96, new Rect(0, 0, 1, 1), Transform3.Identity with { Origin = new Vec3(5, 6, 0) }) });
    var models = new[] { new ModelInfo("L", ModelKind.Cloud, "cloud:p/m", "T", "P-1", "x.rvt", true), new ModelInfo(null, ModelKind.Detached, "h", "a", null, null, false) };
    var reply = new Reply("Bo", "done", "2024-01-05T10:00:00Z", "Accepted");
    return new TheoryData<Msg>
    {
      new Hello(1, "2027", 7, models), new Welcome(1, "3.1"), new Models(models), new RequestSheets("h"), new RequestSheets(null!),
      new Sheets("h", new[] { new SheetInfo("S1", "A100", "Plan", new Rect(0, 0, 3, 2), new Pt(2.5, 0.5)) }),
      new Publish("h", "L", "C:\\a.pdf", new[] { page }, "Title"), new Publish("h", "L", "C:\\a.pdf", new[] { page }),
      new RequestInventory("L", "S1"), new Inventory("L", "S1", new[] { new InvEntry("m1", "r1", true) }),
      new Upsert(ulong.MaxValue, "L", "S1", new[] { Mark("m1", "r1", "2024-01-05", reply) }), new Delete(3, "L", "S1", new[] { "m1", "m2" }),
      new Result(3, new[] { "m1" }, new[] { new Failure("m2", "read-only") }), new Changed("L", "S1", "m1", Affine2.Translation(1, 2), "t", false),
      new Changed("L", "S1", "m1", null, null, true), new Review("L", "S1", "m1", "Accepted", reply), new Show("L", "S1", null),
      new SheetChanged("L", "S1"), new Export("L", new[] { "S1" }), new Created("L", "S1", Mark("m9")), new Error("bad"),
    };
  }

  [Theory]
  [MemberData(nameof(Messages))]
  public void EveryMessageSurvivesTheLine(Msg msg)
  {
    var line = msg.ToLine();
    var back = Msg.Parse(line)!;
    Assert.DoesNotContain('\n', line);
    Assert.Equal(msg.GetType(), back.GetType());
    Assert.True(msg.JsonEquals(back), line + "\n" + back.ToLine());
  }

  [Theory]
  [InlineData("{\"type\":\"hello\",\"v\":1}")] // no revit
  [InlineData("{\"type\":\"welcome\",\"v\":1.5}")] // float version
  [InlineData("{\"type\":\"upsert\",\"batch\":1,\"link\":\"L\"}")] // no sheet
  [InlineData("{\"type\":\"delete\",\"batch\":\"1\",\"link\":\"L\",\"sheet\":\"S\"}")] // batch as text
  [InlineData("{\"type\":\"show\",\"link\":\"L\",\"sheet\":\"S\"} {}")] // two values
  [InlineData("{\"type\":\"nope\"}")]
  public void RefusesLinesThatAreNotWholeMessages(string line) => Assert.Null(Msg.Parse(line));

  [Fact]
  public void ReadsTolerantlyInsideAMessageAndWritesOptionalFieldsOnlyWhenSet()
  {
    var upsert = (Upsert)Msg.Parse("{\"type\":\"upsert\",\"batch\":1,\"link\":\"L\",\"sheet\":\"S\",\"extra\":1,\"marks\":[{\"nm\":\"a\"," +
      "\"style\":{\"color\":\"#00ff00\",\"fill\":null,\"dash\":[1,\"x\",2]},\"modified\":\"2024-01-05\",\"prims\":[{\"t\":\"text\",\"at\":[1,2]," +
      "\"size_pt\":10,\"text\":\"t\",\"align\":\"right\"},{\"t\":\"line\",\"a\":[0,0]},{\"t\":\"blob\"}]},{\"style\":{}},7]}")!;
    var mark = Assert.Single(upsert.Marks); // a mark without nm, and a non-object, are dropped
    Assert.Equal((0x00FF00u, null, 1.0), (mark.Style.Color, mark.Style.Fill, mark.Style.Opacity));
    Assert.Equal(new[] { 1.0, 2.0 }, mark.Style.Dash);
    Assert.Equal("2024-01-05", mark.Modified); // dates stay text
    Assert.Equal(Align.Right, Assert.IsType<TextPrim>(Assert.Single(mark.Prims)).Align); // a short line, an unknown prim: dropped

    Assert.Equal("{\"kind\":\"file\",\"home\":\"h\",\"title\":\"t\",\"copy\":false}",
      new Models(new[] { new ModelInfo(null, ModelKind.File, "h", "t", null, null, false) }).ToJson()["models"]![0]!.ToString(Newtonsoft.Json.Formatting.None));
    Assert.Equal("{\"type\":\"changed\",\"link\":\"L\",\"sheet\":\"S\",\"nm\":\"m\",\"deleted\":false}", new Changed("L", "S", "m", null, null, false).ToLine());
  }
}
