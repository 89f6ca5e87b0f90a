using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Tests;

public class FillTests
{
  private static readonly Style Red = new(0xFF0000, 1, 1, Array.Empty<double>(), 0x00FF00, 0.5);

  private static FillPrim Square(double side, double u = 0) =>
    new(new[] { new[] { new Pt(u, 0), new Pt(u + side, 0), new Pt(u + side, side / 2), new Pt(u, side / 2) } });

  [Fact]
  public void PlansAFillAsAPictureOnASheet()
  {
    var fill = new FillPrim(Square(2).Loops.Append(new[] { new Pt(0.5, 0.25), new Pt(0.5, 0.25), new Pt(0.5, 0.2500001) }).ToList());
    var plan = FillPictures.Plan(fill, Red, onSheet: true);

    Assert.Equal(FillKind.Picture, plan.Kind);
    var raster = plan.Raster!;
    Assert.Equal((384, 192), (raster.WidthPx, raster.HeightPx)); // 192 px a foot
    Assert.Equal(new Rgb(0, 255, 0), raster.Color); // the fill colour, not the line's
    Assert.Equal(128, raster.Alpha);
    Assert.Single(raster.Loops); // a degenerate hole is dropped
    Assert.Equal(new[] { new Pt(0, 192), new Pt(384, 192), new Pt(384, 0), new Pt(0, 0) }, raster.Loops[0]); // rows run down
  }

  [Fact]
  public void PlansOtherFillsByWhereAndHowBigTheyAre()
  {
    Assert.Equal(FillKind.Region, FillPictures.Plan(Square(2), Red, onSheet: false).Kind);

    var arrow = new FillPrim(new[] { new[] { new Pt(0, 0), new Pt(0.02, 0), new Pt(0, 0.02) } });
    var lines = FillPictures.Plan(arrow, Red with { Fill = null }, onSheet: true);
    Assert.Equal(FillKind.Lines, lines.Kind);
    Assert.Equal(new[] { new Pt(0, 0), new Pt(0.02, 0), new Pt(0, 0.02) }, lines.Edges!.Select(e => e.A));
    Assert.Equal(new Pt(0, 0), lines.Edges![2].B);
    Assert.Equal(0xFF0000u, lines.EdgeStyle.Color);

    var huge = FillPictures.Plan(Square(100), Red, onSheet: true, maxCoordinate: 1000).Raster!;
    Assert.Equal((4096, 2048), (huge.WidthPx, huge.HeightPx));

    var nothing = FillPictures.Plan(Square(0.001), Red, onSheet: true);
    Assert.Equal(FillKind.Nothing, nothing.Kind);
    Assert.Equal("fill is too small or degenerate", nothing.Problem);
    Assert.Equal(FillKind.Nothing, FillPictures.Plan(Square(2, 999), Red, onSheet: true).Kind); // past the coordinate limit
  }
}
