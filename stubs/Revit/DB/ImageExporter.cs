// Stand-in for Revit's image export (Document.ExportImage): one PNG file for each view asked, named as
// Revit names them ("<file path> - <view type> - <view name>.png"), the size asked across and the view's
// own proportion down. The views are not rendered: every image is blank (white).
using SkiaSharp;

namespace Autodesk.Revit.DB
{
    public class ImageExportOptions
    {
        private IList<ElementId> _views = new List<ElementId>();

        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; }
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.Zoom;
        public int PixelSize { get; set; } = 512;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }

        public void SetViewsAndSheets(IList<ElementId> views) => _views = views.ToList();
        internal IList<ElementId> Views => _views;
    }

    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ImageFileType { PNG }

    internal static class ImageExporter
    {
        public static void Export(Document doc, ImageExportOptions options)
        {
            if (options.ExportRange != ExportRange.SetOfViews || options.ZoomType != ZoomFitType.FitToPage)
                throw new Exceptions.InvalidOperationException("Only a set of views fitted to the pixel size is exported here.");
            foreach (var view in options.Views.Select(doc.GetElement).OfType<View>())
            {
                var (w, h) = view is ViewSheet s ? (s.Outline.Max.U - s.Outline.Min.U, s.Outline.Max.V - s.Outline.Min.V)
                    : (view.Crop.MaxX - view.Crop.MinX, view.Crop.MaxY - view.Crop.MinY);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.FilePath)));
                File.WriteAllBytes($"{options.FilePath} - {view.ViewType} - {view.Name}.png",
                    Png(options.PixelSize, Math.Max(1, (int)Math.Round(options.PixelSize * h / w))));
            }
        }

        /// <summary>A white PNG.</summary>
        private static byte[] Png(int width, int height)
        {
            using var bitmap = new SKBitmap(width, height);
            bitmap.Erase(SKColors.White);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
    }
}
