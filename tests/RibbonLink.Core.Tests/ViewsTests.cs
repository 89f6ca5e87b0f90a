using RibbonLink.Core.Clouds;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Views;

namespace RibbonLink.Core.Tests;

public class ViewsTests
{
  private static readonly ViewFrame Plan = ViewFrame.Of(new Vec3(0, 0, 0), new Vec3(2, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 0));

  // Projection to sheet at 1:96, the projection's origin at sheet (1, 1), turned by `turn` quarter turns.
  private static Transform3 OnSheet(int turn = 0, double z = 1, double mirror = 1)
  {
    var (c, s) = turn == 0 ? (1.0, 0.0) : (0.0, 1.0);
    return new Transform3(new Vec3(c / 96, s / 96, 0), new Vec3(-s / 96 * mirror, c / 96 * mirror, 0), new Vec3(0, 0, z), new Vec3(1, 1, 0));
  }

  private static ViewportInput Viewport(string uid, double scale, Rect box, Transform3 toSheet) =>
    new(uid, "view-" + uid, uid, scale, box, toSheet, new[] { new RegionInput(Transform3.Identity, null!) });

  [Fact]
  public void PlansAMarkIntoTheSmallestViewThatMapsIt()
  {
    var regions = ViewRegions.Of(Viewport("big", 96, new Rect(0, 0, 3, 2), OnSheet()), "FloorPlan", Plan)
      .Concat(ViewRegions.Of(Viewport("mid", 96, new Rect(0.5, 0.5, 2, 2), OnSheet()), "Section", Plan))
      .Concat(ViewRegions.Of(Viewport("small", 48, new Rect(0.8, 0.8, 1.5, 1.5), OnSheet()), "Detail", Plan))
      .Concat(ViewRegions.Of(Viewport("tiny", 96, new Rect(1, 1, 1.2, 1.2), OnSheet()), "FloorPlan", Plan))
      .Concat(ViewRegions.Of(Viewport("3d", 96, new Rect(0, 0, 3, 2), OnSheet()), "ThreeD", Plan)).ToList();
    Assert.Equal(new[] { "view-big", "view-mid", "view-small", "view-tiny" }, regions.Select(r => r.ViewUid));

    var prims = new[]
    {
      new PlannedPrim(0, new LinePrim(new Pt(1, 1), new Pt(1.25, 1))),
      new PlannedPrim(1, new TextPrim(new Pt(1.1, 1.1), 0.1, 12, "Arial", Align.Left, 10, "t")),
      new PlannedPrim(2, new LinePrim(new Pt(1, 1), new Pt(1.00001, 1))),
    };
    var plan = ViewPlanner.Plan(prims, regions, out var note)!;

    Assert.Null(note);
    Assert.Equal("view-mid", plan.Region.ViewUid); // the smallest, "small", says 1:48 but maps at 1:96
    Assert.Equal(96, plan.ModelPerSheet, 9);
    Assert.Equal(new[] { 0, 1 }, plan.Prims.Select(p => p.Part));
    var line = (LinePrim)plan.Prims[0].Prim;
    Assert.Equal((0, 0, 24, 0), (Math.Round(line.A.U, 9), Math.Round(line.A.V, 9), Math.Round(line.B.U, 9), Math.Round(line.B.V, 9)));
    var text = (TextPrim)plan.Prims[1].Prim;
    Assert.Equal((9.6, 12.0, 10.0), (Math.Round(text.W, 9), text.SizePt, Math.Round(text.Rot, 9)));
    Assert.Equal("line 2: line is shorter than Revit's minimum", Assert.Single(plan.Skipped));

    Assert.Null(ViewPlanner.Plan(prims, regions.Skip(2).ToList(), out note));
    Assert.StartsWith("small: the view's transforms scale by 96 but the view is 1:48", note);
    Assert.Null(ViewPlanner.Plan(Array.Empty<PlannedPrim>(), regions, out _));
  }

  [Theory]
  [InlineData(0, 1, 1, 0, -96, -96, null)]
  [InlineData(0, 0, 1, 0, -96, -96, null)] // a flat projection is solved on the view's plane
  [InlineData(1, 1, 1, -90, -96, 96, null)]
  [InlineData(0, 1, -1, 0, 0, 0, "not a rotation with one scale")]
  public void MapsTheSheetIntoTheView(int turn, double z, double mirror, double degrees, double u, double v, string? problem)
  {
    var region = ViewRegions.Of(Viewport("vp", 96, new Rect(0, 0, 3, 2), OnSheet(turn, z, mirror)), "FloorPlan", Plan)[0];
    var map = region.Map(out var why);
    if (problem != null)
    {
      Assert.Null(map);
      Assert.Contains(problem, why);
      return;
    }
    Assert.Equal(degrees, map!.RotationDegrees, 6);
    Assert.Equal((u, v), (Math.Round(map.Apply(new Pt(0, 0)).U, 6), Math.Round(map.Apply(new Pt(0, 0)).V, 6)));
    var ellipse = (EllipsePrim)ViewPlanner.Map(new EllipsePrim(new Pt(1, 1), 0.5, 0.25, 170), map, out _)!;
    Assert.Equal((48, 24, degrees == 0 ? 170 : 80), (Math.Round(ellipse.Rx, 6), Math.Round(ellipse.Ry, 6), Math.Round(ellipse.Rot, 6)));
    var image = ViewPlanner.Map(new ImagePrim("p", new Rect(1, 1, 2, 2)), map, out why);
    if (image == null) Assert.Equal((-90, "the viewport is rotated on the sheet"), (degrees, why));
    else Assert.Equal(new Rect(0, 0, 96, 96), ((ImagePrim)image).Rect);
  }
}
