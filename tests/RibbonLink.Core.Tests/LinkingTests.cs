using RibbonLink.Core.Geometry;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Tests;

public class LinkingTests
{
  // 3 x 2 ft sheets print on 2592 x 1728 pt pages.
  private static readonly Rect Outline = new(0, 0, 3, 2);
  private static readonly SheetInfo[] Sheets =
  {
    new("S1", "A100", "Ground Floor", Outline, null), new("S2", "A101", "Second Floor", Outline, null),
    new("S3", "A102", "Roof", Outline, null), new("S4", "A103", "Roof", Outline, null),
  };

  internal static PdfPage Page(int i, string? number = null, string? name = null, string? link = null, string? sheet = null,
    double w = 2592, double h = 1728, int rotate = 0) => new(i, w, h, rotate, number, name, null, link, sheet);

  private static PublishRecord Record(string? id, params string[] sheets) =>
    new("C:\\a.pdf", "d", sheets.Select(s => new PublishedPage(s, 2592, 1728)).ToList(), id);

  [Fact]
  public void LinkTableMatchesPagesAndBuildsTheManifest()
  {
    var pages = PdfPages.Parse("{\"id\":\"ID1\",\"pages\":[{\"page\":0,\"width_pt\":2592,\"height_pt\":1728,\"link\":\"L\",\"sheet\":\"S1\",\"number\":\"z\"}," +
      "{\"page\":1,\"width_pt\":2592,\"height_pt\":1728,\"number\":\"a 101\",\"name\":\" second   floor \"}," +
      "{\"page\":2,\"width_pt\":2592,\"height_pt\":1728,\"number\":\"A102\",\"name\":\"Other\"},{\"page\":3,\"width_pt\":1296,\"height_pt\":864}]}")!;
    var published = new[] { "S9", "S2", "S4", "S4" }.Select((s, i) => new PublishedPage(s, 2592 / (i / 3 + 1), 1728 / (i / 3 + 1))).ToList();
    var table = LinkTable.Create(pages, "l", Sheets, new[] { new PublishRecord("C:\\a.pdf", "d", published, "id1") });

    // The publish record places what the page does not say, unless the page's own number names another sheet.
    Assert.Equal(new[] { MatchStrength.Exact, MatchStrength.NumberAndName, MatchStrength.Number, MatchStrength.Published },
      table.Rows.Select(r => r.Strength));
    Assert.Equal(new[] { true, true, false, true }, table.Rows.Select(r => r.Selected));
    Assert.Equal(new SizeCheck(SizeKind.Scaled, 0.5), table.Rows[3].Size);
    Assert.Equal(1, table.MatchAllByNumber()); // row 2 joins on its number
    table.Choose(1, "S3");
    Assert.Equal("Sheet A102 is on pages 2, 3.", Assert.Single(table.Warnings()));
    table.Choose(1, null!);
    Assert.Equal(3, table.SelectedCount);
    Assert.Equal(MatchStrength.None, PageMatcher.Strength(Page(0), "L", new SheetInfo("S", "", "", Outline, null))); // blank names never agree

    var placements = table.Placements();
    Assert.Equal(new[] { 0, 2, 3 }, placements.Select(p => p.Page.Page));
    Assert.Equal(new Pt(864, 864), placements[0].SheetToPage.Apply(new Pt(1, 1))); // same size: 864 pt a foot
    Assert.Equal(new Pt(432, 432), placements[2].SheetToPage.Apply(new Pt(1, 1))); // half size, fitted

    var t = Transform3.Identity;
    var viewport = new ViewportInput("vp", "v", "Plan", 96, Outline, t, new[] { new RegionInput(t, null!) });
    var manifest = LinkManifest.Build("home", "L", "C:\\a.pdf", placements,
      new Dictionary<string, SheetInput> { ["S1"] = new("S1", "A100", "", Outline, new[] { viewport }) }, " ");
    Assert.Null(manifest.Title);
    Assert.Equal(new[] { "S1", "S3", "S4" }, manifest.Pages.Select(p => p.Sheet));
    Assert.Equal(new[] { 1, 0, 0 }, manifest.Pages.Select(p => p.Viewports.Count));
  }

  [Theory]
  [InlineData("other", "S2", "A100", "", "S1", MatchStrength.Number)] // another link's key means nothing here
  [InlineData(null, null, "A100", "Roof", "S1", MatchStrength.Number)]
  [InlineData(null, null, "", "second floor", "S2", MatchStrength.Name)]
  [InlineData(null, null, "", "Roof", null, MatchStrength.None)] // two sheets share the name
  public void MatchesAPageToItsSheet(string? link, string? sheet, string number, string name, string? expected, MatchStrength strength)
  {
    Assert.Equal(new PageMatch(Sheets.FirstOrDefault(s => s.Uid == expected)!, strength), PageMatcher.Match(Page(0, number, name, link, sheet), "L", Sheets));
  }

  [Theory]
  [InlineData(2593.5, 1727, 0, 0, SizeKind.Same, 1)] // inside the tolerance
  [InlineData(1728, 2592, 90, 0, SizeKind.Same, 1)] // compared as seen
  [InlineData(2592, 1500, 0, 0, SizeKind.Different, 0)] // the sides do not share one factor
  [InlineData(1728, 1296, 0, 2, SizeKind.Same, 1)] // the title block's size counts too
  [InlineData(0, 1728, 0, 0, SizeKind.Unknown, 0)]
  public void JudgesAPageSizeAgainstTheSheet(double w, double h, int rotate, double titleblockU, SizeKind kind, double scale) =>
    Assert.Equal(new SizeCheck(kind, scale), SizeCheck.Of(w, h, rotate, Outline, titleblockU > 0 ? new Pt(titleblockU, 1.5) : null));

  [Theory]
  [InlineData(0, 0, 0, 2592, 864)]
  [InlineData(90, 1728, 0, 864, 2592)]
  [InlineData(180, 2592, 1728, 0, 864)]
  [InlineData(270, 0, 2592, 864, 0)]
  public void PlacesTheSheetOnARotatedPage(int rotate, double u0, double v0, double u1, double v1)
  {
    var page = rotate % 180 == 0 ? Page(0, rotate: rotate) : Page(0, w: 1728, h: 2592, rotate: rotate);
    var map = SheetFit.ToPage(Outline, page, SizeKind.Same);
    Assert.Equal((new Pt(u0, v0), new Pt(u1, v1)), (map.Apply(new Pt(0, 0)), map.Apply(new Pt(3, 1))));
    var boxed = SheetFit.ToPage(Outline, page with { Box = new Rect(10, 20, page.WidthPt + 10, page.HeightPt + 20) }, SizeKind.Same);
    Assert.Equal(new Pt(u0 + 10, v0 + 20), boxed.Apply(new Pt(0, 0)));
  }

  [Fact]
  public void ResolvesPagesByRecordThenMemoryThenNumber()
  {
    var pages = new PdfPages("abc", new[] { Page(0, "A100"), Page(1), Page(2, "A102"), Page(3, "A101") });
    var first = PageResolver.Resolve(pages, "L", new[] { Record("ABC", "S1", "S2", "", "S4") }, Sheets, null!);

    Assert.Equal(new[] { (0, "S1", ResolvedBy.PublishRecord), (1, "S2", ResolvedBy.PublishRecord), (2, "S3", ResolvedBy.SheetNumber) },
      first.Resolved.Select(r => (r.Page.Page, r.Sheet.Uid, r.By)));
    Assert.Equal(3, Assert.Single(first.Contradicted).Page); // its number is A101's, not the record's A103
    Assert.Equal(3, Assert.Single(first.Left).Page); // and A101 is taken
    Assert.Equal(new[] { "S1", "S2", "S3", null }, first.Saved!.Pages.Select(p => p.Sheet));
    Assert.Equal(new Pt(864, 864), first.Placements()[0].SheetToPage.Apply(new Pt(1, 1)));

    // The next session remembers what this one found, as long as the pages are the same.
    var again = PageResolver.Resolve(pages, "L", Array.Empty<PublishRecord>(), Sheets, first.Saved);
    Assert.Contains(again.Resolved, r => r.Page.Page == 1 && r.Sheet.Uid == "S2" && r.By == ResolvedBy.Remembered);
    Assert.False(first.Saved.Holds(pages with { Pages = pages.Pages.Select(p => p with { WidthPt = 1000 }).ToList() }));
    var twoFit = new[] { Record("x", "S1", "S2", "S3", "S4"), Record(null, "S4", "S3", "S2", "S1") };
    Assert.Same(twoFit[1], PageResolver.FindRecord(pages, twoFit));                  // another file's id does not fit
    Assert.Null(PageResolver.FindRecord(pages with { Id = null }, twoFit));          // without an id, two fit: no guess
  }

  [Fact]
  public void RecordsALinkedPdfAndKeepsTheLog()
  {
    var pages = new PdfPages("ID9", new[] { Page(0), Page(1, link: "l", sheet: "S2"), Page(2, link: "X", sheet: "S1") });
    var placement = new LinkPlacement(pages.Pages[0], Sheets[2], Affine2.Identity, new SizeCheck(SizeKind.Same, 1));
    var record = PublishRecord.ForLinkedPdf("C:\\a.pdf", pages, "L", new[] { placement }, new[] { Record(null, "S9", "S9", "S4") }, DateTimeOffset.Now);
    Assert.Equal(new[] { "S3", "S2", "S4" }, record.Pages.Select(p => p.Sheet));

    var log = new PublishLog();
    for (var i = 0; i <= PublishLog.Keep; i++) log.Add(Record(null, "S1") with { Pdf = "p" + i });
    log.Add(record);
    log.Add(record with { Pdf = "C:\\A.PDF", Id = " X " }); // the same file again replaces its round
    Assert.Equal((PublishLog.Keep, "p2"), (log.Records.Count, log.Records[0].Pdf));
    log.Pull.Set("src", "S1", new[] { "m1" });

    var back = PublishLog.Parse(log.ToJson());
    Assert.Equal(log.ToJson().Replace(" X ", "x"), back.ToJson()); // the id is kept trimmed and lower-cased
    Assert.Equal(4, back.Sheets().Count);
  }
}
