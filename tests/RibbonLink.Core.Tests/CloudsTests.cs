using RibbonLink.Core.Clouds;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Tests;

public class CloudsTests
{
  private static readonly Pt[] CounterClockwise = { new(0, 0), new(1, 0), new(1, 0.001), new(1, 1), new(0, 1) };

  [Fact]
  public void PlansARevisionCloudInPlaceOfTheArcs()
  {
    var mark = ProtocolTests.Mark("m") with { Cloud = CounterClockwise };
    var plan = CloudPlanner.Plan(mark, "rev", new RevisionFacts("rev", false));

    Assert.Equal((true, "rev", null), (plan.UsesRevisionCloud, plan.RevisionUid, plan.Why));
    Assert.Equal(new[] { new Pt(0, 1), new Pt(1, 1), new Pt(1, 0), new Pt(0, 0) }, plan.Polygon); // merged and clockwise
    Assert.Equal(new[] { 1, 3, 4, 5, 6 }, plan.Prims.Select(p => p.Part)); // the arc at 1 is the cloud now
  }

  [Theory]
  [InlineData(false, "rev", false, false, null)]
  [InlineData(true, " ", false, false, null)]
  [InlineData(true, "rev", true, false, "is no longer in the model")]
  [InlineData(true, "rev", false, true, "is issued")]
  public void KeepsTheArcsWhenNoRevisionCanTakeTheCloud(bool hasCloud, string chosen, bool gone, bool issued, string? why)
  {
    var mark = ProtocolTests.Mark("m") with { Cloud = hasCloud ? CounterClockwise : null };
    var plan = CloudPlanner.Plan(mark, chosen, gone ? null : new RevisionFacts("rev", issued));
    Assert.False(plan.UsesRevisionCloud);
    Assert.Equal(Enumerable.Range(0, 6), plan.Prims.Select(p => p.Part));
    if (why == null) Assert.Null(plan.Why);
    else Assert.Contains(why, plan.Why);
  }

  [Theory]
  [InlineData(new double[] { 0, 0, 3, 2, 3, 0, 0, 1 }, "it crosses itself")]
  [InlineData(new double[] { 0, 0, 1, 0, 0.001, 0 }, "fewer than three corners")] // merged into two
  [InlineData(new double[] { 0, 0, 1, 0, 2, 0 }, "fewer than three corners")] // no area
  [InlineData(new double[] { 0, 0, 2000, 0, 0, 1 }, "fewer than three corners")] // off the sheet
  public void RefusesOutlinesARevisionCloudCannotFollow(double[] ring, string problem)
  {
    var plan = CloudPlanner.Plan(ProtocolTests.Mark("m") with { Cloud = ring.Chunk(2).Select(p => new Pt(p[0], p[1])).ToList() },
      "rev", new RevisionFacts("rev", false));
    Assert.False(plan.UsesRevisionCloud);
    Assert.Contains(problem, plan.Why);
  }

  [Fact]
  public void TheCloudChoiceKeepsOnlyARevisionThatCanTakeClouds()
  {
    var revisions = new[]
    {
      new RevisionOption("c", 3, "", "", false), new RevisionOption("a", 1, "2024-01-05", "First", true), new RevisionOption("b", 2, "", "", false),
    };
    var issued = new CloudStyleModel(revisions, "a") { Selected = revisions[1] };   // an issued one is no choice
    Assert.Equal((null, null), (issued.Result, issued.Selected));
    Assert.Contains("(1) has been issued", issued.Notice);
    issued.UseRevisionClouds = true;                                                // picks the last that takes clouds
    Assert.Equal("c", issued.Result);
    Assert.Contains("no longer in this model", new CloudStyleModel(revisions, "z").Notice);
    Assert.Equal("b", new CloudStyleModel(revisions, "b").Result);
    Assert.False(new CloudStyleModel(new[] { revisions[1] }, null) { UseRevisionClouds = true }.UseRevisionClouds);
  }
}
