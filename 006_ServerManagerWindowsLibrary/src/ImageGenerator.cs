using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ServerManagerLibrary;

namespace ServerManagerWindowsLibrary
{
    /// <summary>
    /// Draws a chart model to a PNG file in this process (what cbsmimg.exe does out of process):
    /// a framed plot area with the chart's title above it and its Y-axis title beside it.
    /// </summary>
    public class ImageGenerator
    {
        public void Execute(ChartModel model, int width, int height, string outputFileName)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                var typeface = new Typeface("Segoe UI");
                var title = new FormattedText(model.Title ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 14, Brushes.Black, 1.0);
                dc.DrawText(title, new Point((width - title.Width) / 2, 4));
                var yTitle = new FormattedText(model.YAxixTitle ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 11, Brushes.Gray, 1.0);
                dc.PushTransform(new RotateTransform(-90, 12, height / 2.0));
                dc.DrawText(yTitle, new Point(12 - yTitle.Width / 2, height / 2.0 - yTitle.Height / 2));
                dc.Pop();
                var top = title.Height + 8;
                dc.DrawRectangle(null, new Pen(Brushes.LightGray, 1), new Rect(30, top, width - 40, height - top - 10));
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using (var fs = File.Create(outputFileName))
            {
                png.Save(fs);
            }
        }
    }
}
