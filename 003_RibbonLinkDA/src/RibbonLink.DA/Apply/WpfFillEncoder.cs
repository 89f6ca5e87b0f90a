/*
 * Turns a FillRaster into PNG bytes. The raster's rings become one even-odd StreamGeometry, which
 * is drawn with a solid brush of the raster's colour and alpha onto a DrawingVisual. That visual
 * is rendered at 96 DPI into a bitmap of the raster's pixel size and saved as a single-frame PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using RibbonLink.Core.Geometry;

namespace RibbonLink.Apply
{
    // The one place the WPF assemblies are referenced explicitly.
    // RibbonLink.Core.Geometry holds the interface and the raster; everything downstream of the
    // PNG is one region's work.
    internal sealed class WpfFillEncoder : IFillEncoder
    {
        public byte[] Png(FillRaster raster)
        {
            // Rings in pixels, filled even-odd in the raster's colour and alpha.
            var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var context = geometry.Open())
            {
                foreach (var ring in raster.Loops)
                {
                    // A ring of fewer than three points encloses no area, so it adds no figure.
                    if (ring.Count < 3)
                    {
                        continue;
                    }

                    // Closing the figure adds the edge from the last point back to the first.
                    context.BeginFigure(new Point(ring[0].U, ring[0].V), isFilled: true, isClosed: true);
                    for (var i = 1; i < ring.Count; i++)
                    {
                        context.LineTo(new Point(ring[i].U, ring[i].V), isStroked: true, isSmoothJoin: false);
                    }
                }
            }

            geometry.Freeze();

            var brush = new SolidColorBrush(Color.FromArgb(raster.Alpha, raster.Color.R, raster.Color.G, raster.Color.B));
            brush.Freeze();

            var visual = new DrawingVisual();
            using (var draw = visual.RenderOpen())
            {
                // A null pen leaves no outline, so only the fill is drawn.
                draw.DrawGeometry(brush, null, geometry);
            }

            // At 96 DPI one unit is one pixel, so a ring point at U=10 lands 10 pixels in. Pbgra32
            // keeps the unfilled pixels transparent.
            var bitmap = new RenderTargetBitmap(raster.WidthPx, raster.HeightPx, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
