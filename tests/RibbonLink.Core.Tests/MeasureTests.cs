using RibbonLink.Core.Geometry;
using RibbonLink.Core.Measuring;

namespace RibbonLink.Core.Tests;

public class MeasureTests
{
  private static readonly Rect Outline = new(0, 0, 3, 2);

  private static MeasureSheet Sheet(string number, MeasureFill? fill, int viewports) => new(number, "Plan", "A1", Outline, number + ".pdf", 0,
    MeasureMarkers.For(Outline), fill!, Enumerable.Repeat(new MeasureViewport("v", "FloorPlan", 96,
      new[] { new MeasureRegion(new Rect(0, 0, 1, 1), Transform3.Identity) }), viewports).ToList(), Array.Empty<string>());

  [Fact]
  public void WritesReadsAndSummarisesTheReport()
  {
    var report = new MeasureReport(MeasureReport.Version, MeasureReport.RevitVersion("2027", "1"), "Tower",
      MeasureReport.Stamp(new DateTimeOffset(2024, 1, 5, 12, 0, 0, TimeSpan.FromHours(2))), new MeasureExport("A1", 100, "center"),
      new[] { Sheet("A100", new MeasureFill(MeasureMarkers.FillBox(Outline), 50, 127, MeasureFill.Region), 1), Sheet("A101", null, 2) },
      new MeasureBatch(500, 40, 60), MeasureProbeRules.Result(true, false, new[] { "DrawingSheet" }), new[] { "note" });

    var back = MeasureReport.Parse(report.ToText())!;
    Assert.Equal(report.ToJson().ToString(), back.ToJson().ToString());
    Assert.Equal(("2024-01-05T10:00:00Z", "25.3.2"), (back.When, MeasureReport.RevitVersion("25", "25.3.2")));

    var lines = MeasureSummary.Shown(back, Array.Empty<string>(), "no ribbon.exe.");
    Assert.Equal("Red Ribbon couldn't read the PDFs: no ribbon.exe", lines[0]);
    Assert.Equal("Revit 2027.1, Tower: 2 sheets exported at 100 percent, paper A1, placement center. The page sizes were not read.", lines[1]);
    Assert.Equal("A100 (A1): outline 3.00 x 2.00 ft from (0.00, 0.00), a page of 2592 x 1728 pt expected; 2 markers drawn, " +
      "transparency fill 50 percent (read back 127), 1 viewport with 1 region, PDF A100.pdf", lines[2]);
    Assert.Contains("no transparency fill, 2 viewports with 2 regions", lines[3]);
    Assert.Equal(new[] { "500 detail lines: created in 40 ms, Regenerate took 60 ms.",
      "DirectContext3D did not draw on a sheet (it was asked about DrawingSheet).", "note" }, lines.Skip(4));
    Assert.Equal(new[] { "from ribbon", "The timing of 500 detail lines was not run.", "DirectContext3D was not checked." },
      MeasureSummary.Shown(back with { Batch = null!, DirectContext3D = null!, Notes = Array.Empty<string>() }, new[] { "from ribbon" }, ""));

    // The DirectContext3D check waits 3 s on a sheet, 1.5 s elsewhere, and says why it found nothing.
    Assert.Equal(new[] { true, false, true, true }, new[] { (true, true, 0.1), (true, false, 2.9), (true, false, 3.0), (false, false, 1.5) }
      .Select(c => MeasureProbeRules.Finished(c.Item1, c.Item2, TimeSpan.FromSeconds(c.Item3))));
    Assert.Null(MeasureProbeRules.Note(true, true, "", new[] { "DrawingSheet" }, null!));
    Assert.EndsWith("(it did ask CanExecute about DrawingSheet).", MeasureProbeRules.Note(true, false, "", new[] { "DrawingSheet" }, null!));
    Assert.Contains("the active view was a FloorPlan.", MeasureProbeRules.Note(false, false, "FloorPlan", new string[0], null!));
    Assert.Equal("DirectContext3D was not checked: x", MeasureProbeRules.Note(true, true, "", new string[0], "x"));
  }

  [Fact]
  public void GivesEachSheetItsOwnPdfName() =>
    Assert.Equal(new[] { "A_1", "a_1-2", "sheet", "A_1-3", "B.1" }, MeasureFiles.PdfStems(new[] { "A/1", "a:1", " . ", "A*1", "B.1." }));

  [Fact]
  public void PicksOneSheetPerShapeAndTitleBlock()
  {
    MeasureCandidate C(string block, double u0, double w, double h) => new("n", block, new Rect(u0, 0, u0 + w, h));
    var sheets = new[] { C("A", 0, 3, 2), C("A", 1, 3, 2), C("B", 0, 2, 3), C("C", 0, 2, 2), C("D", 0, 3, 2) };
    Assert.Equal(new[] { 1, 2, 3 }, MeasureChoice.Pick(sheets)); // offset, portrait, then a new block: landscape is covered
    Assert.Equal(new[] { 1, 2, 3, 4 }, MeasureChoice.Pick(sheets, 5));
  }
}
