// Stand-in for Revit's PDF export: one page per sheet, in the order given, each the size of its
// title block (feet × 864 points), with a bookmark "<number> - <name>" per page. Uses PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Autodesk.Revit.DB
{
    public class PDFExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public double OriginOffsetX { get; set; }
        public double OriginOffsetY { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideReferencePlane { get; set; }
        public ColorDepthType ColorDepth { get; set; }
        public bool AlwaysUseRaster { get; set; }
        public bool StopOnError { get; set; }
    }

    internal static class PdfExporter
    {
        public static bool Export(Document doc, string folder, ICollection<ElementId> views, PDFExportOptions options)
        {
            var sheets = views.Select(doc.GetElement).OfType<ViewSheet>().ToList();
            if (sheets.Count == 0 || sheets.Count != views.Count || string.IsNullOrWhiteSpace(options.FileName)) return false;
            using var pdf = new PdfDocument();
            foreach (var sheet in sheets)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint((sheet.Outline.Max.U - sheet.Outline.Min.U) * 864);
                page.Height = XUnit.FromPoint((sheet.Outline.Max.V - sheet.Outline.Min.V) * 864);
                pdf.Outlines.Add(sheet.SheetNumber + " - " + sheet.Name, page);
            }
            Directory.CreateDirectory(folder);
            pdf.Save(Path.Combine(folder, options.FileName + ".pdf"));
            return true;
        }
    }
}
