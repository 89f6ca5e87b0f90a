using RibbonLink.Core.DesignAutomation;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Pulling;
using RibbonLink.Core.Storage;
using static RibbonLink.Core.Tests.ProtocolTests;

namespace RibbonLink.Core.Tests;

public sealed class DaTests : IDisposable
{
  private readonly string _dir = Directory.CreateTempSubdirectory("rl-da-").FullName;

  public void Dispose() => Directory.Delete(_dir, true);

  private string In(string name) => Path.Combine(_dir, name);

  // Sheet S1 holds m1 at r1, a plain mark, one of Revit's own and one edited in Revit; no other sheet is in the model.
  private static IReadOnlyDictionary<string, MarkEntry>? Model(string sheet) => sheet != "S1" ? null :
    new[] { ("m1", "r1", false), ("old", "r", false), ("rvt-3", "r", false), ("edited", "r", true) }
      .ToDictionary(m => m.Item1, m => new MarkEntry(m.Item1, "L", "S1", m.Item2, m.Item3, null, new long[] { 1 }));

  private static string Upserts(string link, string sheet, params string[] nms) => new Upsert(1, link, sheet, nms.Select(n => Mark(n)).ToList()).ToLine();

  [Fact]
  public void RunsAWorkItemFromItsFilesToItsReport()
  {
    Assert.Equal("params.json was not delivered to the work item", DaFiles.Read(_dir).Problem);
    File.WriteAllText(In(DaFiles.ParamsFile), "{\"region\":\"gbr\",\"project\":\"b.11111111-1111-1111-1111-111111111111\"," +
      "\"model\":\"{22222222-2222-2222-2222-222222222222}\",\"sync\":\"no\"}");
    Assert.Equal("markups.jsonl was not delivered to the work item", DaFiles.Read(_dir).Problem);
    File.WriteAllText(In(DaFiles.MarkupsFile), Upserts("L", "S1", "m1", "m2") + "\n" + Upserts("L", "S9", "m9"));

    var inputs = DaFiles.Read(_dir);
    var p = inputs.Params;                                  // region in any case, a Hub id, braces; anything but false syncs
    Assert.Equal(("GBR", true, DaParams.DefaultComment, 3), (p.Region, p.Sync, p.Comment, inputs.Markups));
    Assert.Equal("cloud:11111111-1111-1111-1111-111111111111/22222222-2222-2222-2222-222222222222", p.Home);
    var plan = DaPlanner.Plan(inputs.Marks, "l", Model);
    Assert.Equal(new[] { "m2" }, Assert.Single(plan.Sheets).Upserts.Select(m => m.Nm)); // m1 is already at r1
    Assert.Equal(new[] { "old" }, plan.Sheets[0].Deletes); // Revit's own and edited marks stay
    Assert.Equal((1, 1), (plan.Unchanged, plan.Refused));
    Assert.Equal(new[] { "m9" }, Assert.Single(plan.Missing).Nms);

    var report = new DaReport { Applied = plan.Upserts, Deleted = plan.Deletes, Unchanged = plan.Unchanged, Revit = "2027" };
    report.Fail(0, plan.Problems[0]);
    DaFiles.WriteReport(_dir, report);
    var back = DaReport.Parse(File.ReadAllText(In(DaFiles.ReportFile)))!;
    Assert.Equal((1, 1, 1, 1, "2027", false), (back.Applied, back.Deleted, back.Unchanged, back.Failed, back.Revit, back.IsClean));
    Assert.Equal(new[] { "the model has no sheet S9 (1 markups not applied)" }, back.Errors);
  }

  [Theory]
  [InlineData("{\"v\":2,\"region\":\"US\"}", "is version 2")]
  [InlineData("{\"region\":\"mars\"}", "names the region \"mars\"")]
  [InlineData("{\"region\":\"us\",\"project\":\"00000000-0000-0000-0000-000000000000\"}", "no valid project GUID")]
  [InlineData("{\"region\":\"us\",\"project\":\"b.11111111-1111-1111-1111-111111111111\",\"model\":\"x\"}", "no valid model GUID")]
  public void SaysWhyParamsCannotBeRead(string json, string problem) => Assert.Contains(problem, DaParams.Parse(json).Problem);

  [Fact]
  public void PlansNothingItCannotPinToOneLink()
  {
    var twoLinks = MarksFile.Parse(Upserts("A", "S1", "a") + "\n" + Upserts("B", "S1", "b"));
    var plan = DaPlanner.Plan(twoLinks, null, Model);
    Assert.Equal((null, 2, 0), (plan.Link, plan.Refused, plan.Sheets.Count));
    plan = DaPlanner.Plan(twoLinks, "A", Model);
    Assert.Equal((1, 1), (plan.Upserts, plan.Refused));
    Assert.Contains("were not applied: the model's link is A", plan.Problems[0]);
    Assert.Equal(0, DaPlanner.Plan(MarksFile.Parse(Upserts("L", "S1", "m1") + "\n{oops"), "L", Model).Deletes); // an unread line may be any mark
    Assert.Contains("has no sheet in it", DaPlanner.Plan(MarksFile.Parse(""), "L", Model).Problems[0]);
  }

  [Fact]
  public void ReportKeepsEachErrorOnceUpToACeiling()
  {
    var report = new DaReport { Applied = 3, Deleted = 2, Synced = true };
    for (var i = 0; i < DaReport.MaxErrors + 3; i++) report.AddError("e" + i);
    report.AddError(" e0 ");
    report.NotSaved("sync failed");
    Assert.Equal((0, 0, 5, false, 4), (report.Applied, report.Deleted, report.Failed, report.Synced, report.ErrorsDropped));
    Assert.Equal("and 4 more", (string)report.ToJson()["errors"]!.Last!);
  }

  [Fact]
  public void WritesTheAppBundle()
  {
    File.WriteAllBytes(In("a.dll"), new byte[] { 1, 2 });
    File.WriteAllBytes(In("core.dll"), new byte[] { 3 });
    var zip = DaBundle.WriteFile(In("out"), 2027, "1.2", In("a.dll"), In("core.dll"));

    Assert.Equal(Path.Combine(_dir, "out", "RibbonLinkDA.2027.zip"), zip);
    Assert.Equal(new[] { "PackageContents.xml", "Contents/RibbonLinkDA.dll", "Contents/RibbonLink.Core.dll", "Contents/RibbonLinkDA.addin" }
      .Select(f => "RibbonLinkDA.bundle/" + f), DaBundle.ListFile(zip));
    using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
    var contents = new StreamReader(archive.Entries[0].Open()).ReadToEnd();
    Assert.Contains("SeriesMin=\"R2027\" SeriesMax=\"R2027\"", contents);
    Assert.Equal(new byte[] { 1, 2 }, new BinaryReader(archive.Entries[1].Open()).ReadBytes(10));
    Assert.Contains("<FullClassName>RibbonLink.DA.DaApplication</FullClassName>", DaBundle.AddinManifest(2027));
  }
}
