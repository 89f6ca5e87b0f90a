using RibbonLink.Core.Geometry;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Tests;

public class PublishTests
{
  [Fact]
  public void BuildsThePublishOfASheetSet()
  {
    var t = Transform3.Identity;
    var twoRegions = new ViewportInput("vp", "v", "Plan", 96, new Rect(0, 0, 2, 2), t, new[]
    {
      new RegionInput(t, new[] { new Vec3(-1, -1, 0), new Vec3(1, 1, 0) }), // clipped to the viewport
      new RegionInput(t, new[] { new Vec3(5, 5, 0), new Vec3(6, 6, 0) }), // outside it: the whole box
    });
    var sheets = new[]
    {
      new SheetInput("S1", "A100", "Plan", new Rect(0, 0, 3, 2), new[] { twoRegions, twoRegions with { Scale = 0 } },
        LinkingTests.Page(0) with { Box = new Rect(0, 0, 2592, 1728) }),
      new SheetInput("S2", "A101", "Roof", new Rect(1, 1, 4, 3), Array.Empty<ViewportInput>()),
    };
    var notes = new List<string>();
    var publish = PublishBuilder.Build("home", "L", "C:\\out\\a.pdf", sheets, "Tower", notes.Add);

    Assert.Equal(new[] { 0, 1 }, publish.Pages.Select(p => p.Page));
    Assert.Equal(new Pt(864, 864), publish.Pages[0].SheetToPage.Apply(new Pt(1, 1)));
    Assert.Equal(new Pt(0, 0), publish.Pages[1].SheetToPage.Apply(new Pt(1, 1))); // no page box: corner to corner
    Assert.Equal(new[] { new Rect(0, 0, 1, 1), new Rect(0, 0, 2, 2) }, publish.Pages[0].Viewports.Select(v => v.Box));
    Assert.StartsWith("sheet A101: the exported page's box is not known", Assert.Single(notes));

    var record = PublishRecord.From(publish, DateTimeOffset.UnixEpoch, "id");
    Assert.Equal((2592, 1728), (record.Pages[0].WidthPt, record.Pages[0].HeightPt));
    Assert.True(PublishRecord.IsLogged("publish") && !PublishRecord.IsLogged(" Update "));
    Assert.Equal("C:\\out\\a.ribbon-publish.json", PublishFiles.ManifestPath(publish.Pdf));
    Assert.Contains("\"title\": \"Tower\"", PublishFiles.Manifest(publish));
  }

  [Theory]
  [InlineData(3.1, 2, 2592, 1728, "reaches 0.1 ft past the paper")]
  [InlineData(3, 2, 1004, 700, "not paper at 864 pt a foot: the sheet is fitted")]
  [InlineData(0, 2, 2592, 1728, "the sheet has no usable outline to check")]
  [InlineData(0, 2, 1004, 700, "its lower-left corner is taken")]
  [InlineData(3, 2, 2593, 1728, null)]
  public void PlacesASheetOnItsExportedPage(double u1, double v1, double w, double h, string? note)
  {
    var map = SheetSpace.ToPage(new Rect(0, 0, u1, v1), new Rect(0, 0, w, h), 0, out var said);
    if (note == null) Assert.Equal((null, new Pt(0.5, 0)), (said, map.Apply(new Pt(0, 0)))); // a paper page's slack is split
    else Assert.Contains(note, said);
    if (note?.Contains("fitted") == true) Assert.Equal(350, map.Apply(new Pt(1.5, 1)).V, 6); // centred
  }

  [Theory]
  [InlineData("Tower.RVT", "", "Tower-20240105-103000")]
  [InlineData(" a:b*c? ", "update", "a_b_c_-update-20240105-103000")]
  [InlineData("  ", "", "Sheets-20240105-103000")]
  public void NamesTheExportedPdf(string title, string kind, string expected) =>
    Assert.Equal(expected, PublishFiles.PdfName(title, new DateTimeOffset(2024, 1, 5, 10, 30, 0, TimeSpan.Zero), kind));
}
