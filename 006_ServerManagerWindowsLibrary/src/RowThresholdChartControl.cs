/*
 * Draws a horizontal bar for the BaseColumnChartItemViewModel in DataContext. The bar is filled in
 * proportion to Percent and switches to the trigger color once Percent exceeds 1. On Loaded it
 * subscribes to the view model so that changes to Value or Max repaint it; on Unloaded it detaches
 * everything and drops the DataContext and the cached brushes. Brushes are built from the view
 * model's color strings on first render. The static Draw is shared with DrawToPng, so the
 * on-screen and saved images use the same layout.
 */
using ServerManagerLibrary;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using XPlatformShared;
using XPlatformShared.IO;

namespace ServerManagerWindowsLibrary
{
    public class RowThresholdChartControl : FrameworkElement, IDisposable
    {
        /// <summary>
        /// The blank border on each side, in device-independent units; DOUBLE_MARGIN is both sides
        /// together.
        /// </summary>
        const int MARGIN = 2;
        const int DOUBLE_MARGIN = 4;
        SolidColorBrush columnBrush;
        private SolidColorBrush lightBrush;
        private SolidColorBrush triggerBrush;

        public RowThresholdChartControl()
        {
            this.Loaded += RowChartControl_Loaded;
            this.Unloaded += RowThresholdChartControl_Unloaded;
        }

        public void Dispose()
        {
            this.Loaded -= RowChartControl_Loaded;
            this.Unloaded -= RowThresholdChartControl_Unloaded;

            if (this.DataContext is BaseColumnChartItemViewModel vm)
            {
                vm.PropertyChanged -= VM_PropertyChanged;
            }

            this.DataContext = null;
            
            columnBrush = null;
            lightBrush = null;
            triggerBrush = null;
        }

        private void RowChartControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once: the handler removes itself, so only the DataContext present at first load
            // is subscribed.
            this.Loaded -= RowChartControl_Loaded;

            if (this.DataContext is BaseColumnChartItemViewModel vm)
            {
                vm.PropertyChanged += VM_PropertyChanged;
            }

            this.InvalidateVisual();
        }

        private void RowThresholdChartControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Dispose sets DataContext to null and the Loaded handler is already gone, so the
            // control does not resubscribe if it is shown again.
            Dispose();
        }

        private void VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BaseColumnChartItemViewModel.Value) || e.PropertyName == nameof(BaseColumnChartItemViewModel.Max))
            {
                this.InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            DrawBar(drawingContext);
        }

        private void DrawBar(DrawingContext g)
        {
            // A zero-sized element has nothing to draw, so rendering stops before any brush is
            // created.
            if (this.ActualHeight == 0)
            {
                return;
            }

            if (this.ActualWidth == 0)
            {
                return;
            }

            if (this.DataContext is BaseColumnChartItemViewModel vm)
            {
                Initialize(vm);
                Draw(vm, g, this.ActualWidth, this.ActualHeight, columnBrush, lightBrush, triggerBrush);
            }
        }

        private void Initialize(BaseColumnChartItemViewModel vm)
        {
            // Each brush is created on the first render that has a view model, then reused for
            // every later render.
            if (columnBrush == null)
            {
                columnBrush = GetBrush(vm);
            }

            if (lightBrush == null)
            {
                lightBrush = GetLightBrush(vm);
            }

            if (triggerBrush == null)
            {
                triggerBrush = GetTriggerBrush(vm);
            }
         }

        private static void Draw(BaseColumnChartItemViewModel vm, DrawingContext g, double drawWidth, double drawHeight, SolidColorBrush columnBrush, SolidColorBrush lightBrush, SolidColorBrush triggerBrush)
        {
            // For a 104 by 24 element at Percent 0.5, the bar area is 100 by 20; the fill sits at
            // (2,2) with width 50, and the remainder at x 52 with width 104-50-4 = 50. At Percent
            // 1.3 the fill is capped at 100 in the trigger brush and no remainder is drawn.
            // Exactly 1.0 uses the column brush at full width.
            double barWidth = drawWidth - DOUBLE_MARGIN;
            double barHeight = drawHeight - DOUBLE_MARGIN;
            SolidColorBrush brush = vm.Percent > 1.0 ? triggerBrush : columnBrush;
            var startWidth = barWidth * Math.Min(vm.Percent, 1.0);

            g.DrawRectangle(brush, null, new Rect(MARGIN, MARGIN, startWidth, barHeight));

            if (vm.Percent < 1.0)
            {
                // Truncated to whole units and floored at zero.
                int remWidth = (int)Math.Max(0, drawWidth - startWidth - DOUBLE_MARGIN);
                double startX = MARGIN + startWidth;
                double startY = MARGIN;

                g.DrawRectangle(lightBrush, null, new Rect(startX, startY, remWidth, barHeight));
            }
        }

        public static SolidColorBrush GetBrush(BaseColumnChartItemViewModel vm)
        {
            return new SolidColorBrush(StringToColor(vm.Color));
        }
        
        public static SolidColorBrush GetLightBrush(BaseColumnChartItemViewModel vm)
        {
            return new SolidColorBrush(StringToColor(vm.ColorLight));
        }
        
        public static SolidColorBrush GetTriggerBrush(BaseColumnChartItemViewModel vm)
        {
            return new SolidColorBrush(StringToColor(vm.ColorTrigger));
        }

        /// <summary>
        /// Uses the WPF Color type converter, so hex forms such as #RRGGBB or #AARRGGBB and named
        /// colors are accepted; an unrecognised string throws.
        /// </summary>
        public static Color StringToColor(string value)
        {
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(System.Windows.Media.Color));
            return (System.Windows.Media.Color)converter.ConvertFromString(value);
        }

        /// <summary>
        /// Renders off-screen with no element or visual tree, building fresh brushes from vm on
        /// every call instead of using a control's cache.
        /// </summary>
        public static void DrawToPng(BaseColumnChartItemViewModel vm, string fileName, int width, int height)
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                Draw(vm, drawingContext, width, height, GetBrush(vm), GetLightBrush(vm), GetTriggerBrush(vm));
                drawingContext.Close();
            }

            // At 96 DPI one device-independent unit is one pixel, so width and height give the
            // image size in pixels. A failure to create or write the file is ignored.
            RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(drawingVisual);

            PngBitmapEncoder png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));

            try
            {
                using (var fs = File.Create(fileName))
                {
                    png.Save(fs);
                }
            }
            catch (Exception _)
            {
            }

            // Clears the bitmap and forces a full collection, waiting for finalizers, so each call
            // blocks until that completes.
            bmp.Clear();
            bmp = null;
            drawingVisual = null;
            png = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
