/*
 * SheetRun carries one sheet through a measuring pass: its outline, title block and PDF stem, plus
 * the markers and fill Revit actually kept and any errors, and it becomes a MeasureSheet for the
 * report. DrawMarkers opens one Transaction over all runs and skips runs that have a Blocker.
 * Through Part, it puts each sheet's L markers and its transparency fill in separate
 * SubTransactions, so a refused part is rolled back alone and recorded as an error. If the outer
 * commit fails, it clears what the runs claimed to have drawn. TimeBatch times creating and
 * regenerating a grid of detail lines on one sheet, then always rolls them back.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Measuring;
using RibbonLink.Core.Protocol;
using Pt = RibbonLink.Core.Geometry.Pt;

namespace RibbonLink.Measuring;

/// <summary>One sheet on the way through: what was decided, what Revit was asked to draw, what made of it.</summary>
internal sealed class SheetRun(ViewSheet sheet, string stem, Core.Geometry.Rect outline, string titleBlock)
{
    public ViewSheet Sheet { get; } = sheet;
    public string Stem { get; } = stem;
    public Core.Geometry.Rect Outline { get; } = outline;
    public string TitleBlock { get; } = titleBlock;

    /// <summary>The Ls that were actually drawn. Empty if nothing was drawn or Revit rolled them back.</summary>
    public List<MarkerL> Markers { get; } = [];

    public List<MeasureViewport> Viewports { get; } = [];

    /// <summary>Why nothing is drawn on this sheet, if something stops it.</summary>
    public string? Blocker { get; set; }

    /// <summary>
    /// Filled by DrawMarkers, by Part when Revit refuses a part, and by the rollback path after a
    /// failed commit.
    /// </summary>
    public List<string> Errors { get; } = [];

    public MeasureFill? Fill { get; set; }

    /// <summary>
    /// For example, a stem of "A101" gives "A101.pdf".
    /// </summary>
    public string Pdf => Stem + ".pdf";
    public string Number => Sheet.SheetNumber;

    /// <summary>
    /// The spreads copy the lists, so the report does not share them with the run.
    /// </summary>
    public MeasureSheet ToReport() => new(
        Number, Sheet.Name, TitleBlock, Outline, Pdf, 0, [.. Markers], Fill, [.. Viewports], [.. Errors]);
}

/// <summary>
/// Draws the measuring markers on the sheets in one transaction, each part in a SubTransaction of
/// its own so a part Revit refuses does not cost the others. Also times a batch of detail lines,
/// which is rolled back again.
/// </summary>
internal static class MeasureDrawing
{
    private const string MarkersTransaction = "Ribbon Measure Link markers";
    private const string TimingTransaction = "Ribbon Measure Link timing";
    private const int BatchLines = MeasureBatch.Lines;
    /// <summary>
    /// Sheet coordinates: the grid starts this far in from the outline's lower-left corner, and
    /// every dash runs LineLength across and Dash up.
    /// </summary>
    private const double Margin = 0.05;
    private const double LineLength = 0.1;
    private const double Dash = 0.03;

    public static void DrawMarkers(Document doc, IReadOnlyList<SheetRun> runs)
    {
        using var t = new Transaction(doc, MarkersTransaction);
        // If the transaction cannot start, every run gets the same error and no part is attempted.
        if (t.Start() != TransactionStatus.Started)
        {
            foreach (var run in runs)
                run.Errors.Add("Revit could not start a transaction, so nothing was drawn on the sheet.");
            return;
        }
        WarningSwallower.Install(t);
        // Looked up once for all sheets; when it is null the markers keep the default line style.
        var thin = ThinLines(doc);

        foreach (var run in runs)
        {
            if (run.Blocker is not null)
            {
                run.Errors.Add($"Nothing was drawn on the sheet: it is {run.Blocker}.");
                continue;
            }

            // The fill is attempted even when the markers failed, because each part has its own
            // SubTransaction.
            Part(doc, run, "the markers", () => DrawLs(doc, run, thin));
            Part(doc, run, "the transparency fill", () => DrawFill(doc, run));
        }

        if (t.Commit() != TransactionStatus.Committed)
        {  // Nothing that was drawn stays.
            Log.Write("measure: the markers' transaction was rolled back by Revit");
            foreach (var run in runs)
                if (run.Markers.Count > 0 || run.Fill is not null)
                {
                    run.Markers.Clear();
                    run.Fill = null;
                    run.Errors.Add("Revit rolled back the markers before the export.");
                }
        }
    }

    /// <summary>Creates 500 detail lines, regenerates and rolls back, timing both steps.</summary>
    public static MeasureBatch? TimeBatch(Document doc, SheetRun run, out string? problem)
    {
        problem = null;
        using var t = new Transaction(doc, TimingTransaction);
        try
        {
            if (t.Start() != TransactionStatus.Started)
            {
                problem = "Revit could not start a transaction for the 500-line timing.";
                return null;
            }
            WarningSwallower.Install(t);
            var clock = Stopwatch.StartNew();
            // The lines fill 25 columns, and the row count is rounded up so a count not divisible
            // by 25 still fits: 500 lines give (500 + 24) / 25 = 20 rows, and 510 would give 21.
            var cols = 25;
            var rows = (BatchLines + cols - 1) / cols;
            // Subtracting 0.2 keeps the grid inside the outline. The 0.01 floor keeps the spacing
            // positive on a tiny outline instead of letting it go negative.
            var w = Math.Max(run.Outline.Width - 0.2, 0.01);
            var h = Math.Max(run.Outline.Height - 0.2, 0.01);
            for (var i = 0; i < BatchLines; i++)
            {
                // Line i goes in column i % 25 and row i / 25. For example, i = 57 sits in column
                // 7 and row 2, at u = MinU + 0.05 + w * 7 / 25.
                var u = run.Outline.MinU + Margin + w * (i % cols) / cols;
                var v = run.Outline.MinV + Margin + h * (i / cols) / rows;
                doc.Create.NewDetailCurve(run.Sheet,
                    Line.CreateBound(new XYZ(u, v, 0), new XYZ(u + LineLength, v + Dash, 0)));
            }
            // Creation is timed apart from Regenerate, so the report can tell the two costs apart.
            var createMs = clock.ElapsedMilliseconds;
            clock.Restart();
            doc.Regenerate();
            var regenerateMs = clock.ElapsedMilliseconds;
            Log.Write($"measure: {BatchLines} detail lines on sheet {run.Number}: " +
                      $"created in {createMs} ms, regenerated in {regenerateMs} ms");
            return new MeasureBatch(BatchLines, createMs, regenerateMs);
        }
        catch (Exception e)
        {
            Log.Write($"measure: the 500-line timing failed: {e}");
            problem = $"The 500-line timing failed: {e.Message}";
            return null;
        }
        finally
        {
            // Runs after both success and failure, so the timing lines never survive. HasStarted
            // guards the case where Start itself failed.
            if (t.HasStarted()) t.RollBack();  // Nothing is kept: this only measures.
        }
    }

    private static void Part(Document doc, SheetRun run, string what, Action draw)
    {
        // A SubTransaction nested in DrawMarkers' open transaction. Rolling it back undoes only
        // this part.
        using var sub = new SubTransaction(doc);
        try
        {
            sub.Start();
            draw();
            sub.Commit();
        }
        catch (Exception e)
        {
            Log.Write($"measure: {what} on sheet {run.Number} failed: {e}");
            // Start may be the call that threw, so the rollback is only attempted if it began.
            if (sub.HasStarted()) sub.RollBack();
            run.Errors.Add($"Revit refused {what}: {e.Message}");
        }
    }

    private static void DrawLs(Document doc, SheetRun run, GraphicsStyle? thin)
    {
        // The markers are collected locally and added only after all of them exist. An exception
        // halfway therefore leaves run.Markers empty, which matches the rolled-back
        // SubTransaction.
        var drawn = new List<MarkerL>();
        foreach (var m in MeasureMarkers.For(run.Outline))
        {
            // Each marker is two detail lines from its Corner, one to the X end and one to the Y
            // end.
            foreach (var end in new[] { m.X, m.Y })
            {
                var curve = doc.Create.NewDetailCurve(run.Sheet,
                    Line.CreateBound(Xyz(m.Corner), Xyz(end)));
                if (thin is not null) curve.LineStyle = thin;
            }
            drawn.Add(m);
        }
        run.Markers.AddRange(drawn);
    }

    private static void DrawFill(Document doc, SheetRun run)
    {
        var styles = new Styles(doc, run.Sheet);
        var style = new Style(0, 1.0, 1, [], 0, 0.5);
        var box = MeasureMarkers.FillBox(run.Outline);
        // The fill box becomes a four-point rectangle, counter-clockwise from its lower-left
        // corner.
        Pt[] outline = [new(box.MinU, box.MinV), new(box.MaxU, box.MinV), new(box.MaxU, box.MaxV), new(box.MinU, box.MaxV)];
        var builder = new PrimBuilder(doc, run.Sheet, styles);
        var made = builder.Build(new FillPrim([outline]), style, null);
        // Throwing here makes Part roll the fill back and record it as refused, so run.Fill is
        // only set for a fill that came out as an ImageInstance.
        if (!made.Exists(e => e is ImageInstance))
           throw new InvalidOperationException("the fill was not drawn as a picture");
        run.Fill = new MeasureFill(box, MeasureMarkers.FillTransparency, null, MeasureFill.Image);
    }

    /// <summary>The Thin Lines subcategory of Lines, or null if the document has none.</summary>
    private static GraphicsStyle? ThinLines(Document doc)
    {
        try
        {
            var cats = doc.Settings.Categories;
            var lines = cats[BuiltInCategory.OST_Lines];
            // Contains is checked before the indexer; any other failure is logged and also gives
            // null.
            return lines.SubCategories.Contains("Thin Lines")
                ? lines.SubCategories["Thin Lines"].GetGraphicsStyle(GraphicsStyleType.Projection)
                : null;
        }
        catch (Exception e)
        {
            Log.Write($"measure: no Thin Lines style: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Sheet points map to Z = 0.
    /// </summary>
    private static XYZ Xyz(Pt p) => new(p.U, p.V, 0);
}
