// Stand-in for Revit's image export (Document.ExportImage): one PNG file for each view asked, named as
// Revit names them ("<file path> - <view type> - <view name>.png"), the size asked across and the view's
// own proportion down. The views are not rendered: every image is blank (white).
using System.IO.Compression;
using System.Text;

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

        /// <summary>A white 8-bit greyscale PNG.</summary>
        private static byte[] Png(int width, int height)
        {
            var rows = new MemoryStream();
            using (var z = new ZLibStream(rows, CompressionLevel.Optimal, true))
                for (var y = 0; y < height; y++)
                {
                    z.WriteByte(0);
                    z.Write(Enumerable.Repeat((byte)255, width).ToArray());
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", [.. Big(width), .. Big(height), 8, 0, 0, 0, 0]);
            Chunk(png, "IDAT", rows.ToArray());
            Chunk(png, "IEND", []);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(Big(data.Length));
            png.Write(body);
            png.Write(Big((int)Crc(body)));
        }

        private static byte[] Big(int n) => [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n];

        private static uint Crc(byte[] bytes)
        {
            var c = 0xFFFFFFFFu;
            foreach (var b in bytes)
            {
                c ^= b;
                for (var k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1)));
            }
            return ~c;
        }
    }
}
