/*
 * Draws the preview's helper overlays and exports single frames. A lazily built, frozen checker
 * brush can replace the black preview background. Three buttons flip the grid, safe-area and
 * checker flags and trigger a redraw. DrawOverlay rebuilds the Overlay canvas from scratch at comp
 * size, with line thickness scaled to the comp width. SaveFrame renders the layers at the current
 * time into a fresh canvas and writes a PNG with alpha.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Media = System.Windows.Media;

namespace MotionStudio;

public partial class MainWindow
{
    static Media.Brush? checker;
    static Media.Brush Checker => checker ??= MakeChecker();
    /// <summary>
    /// One 32 px tile holds a dark square with 16 px light squares in two opposite corners, which
    /// tiles into a 16 px checkerboard. Freezing makes the single static brush read-only, so it can
    /// be shared.
    /// </summary>
    static Media.Brush MakeChecker()
    {
        var light = new Media.SolidColorBrush(Media.Color.FromRgb(58, 59, 64));
        var dark = new Media.SolidColorBrush(Media.Color.FromRgb(42, 43, 47));
        var g = new Media.DrawingGroup();
        g.Children.Add(new Media.GeometryDrawing(dark, null,
            new Media.RectangleGeometry(new Rect(0, 0, 32, 32))));
        g.Children.Add(new Media.GeometryDrawing(light, null,
            new Media.RectangleGeometry(new Rect(0, 0, 16, 16))));
        g.Children.Add(new Media.GeometryDrawing(light, null,
            new Media.RectangleGeometry(new Rect(16, 16, 16, 16))));
        var b = new Media.DrawingBrush(g)
        {
            TileMode = Media.TileMode.Tile,
            Viewport = new Rect(0, 0, 32, 32),
            ViewportUnits = Media.BrushMappingMode.Absolute
        };
        b.Freeze();
        return b;
    }
    Media.Brush PreviewBackground => showChecker ? Checker : Media.Brushes.Black;

    void ToggleOverlay(string which)
    {
        // An unknown name changes no flag, but the buttons are still recoloured and the preview
        // redrawn.
        switch (which)
        {
            case "grid": showGrid = !showGrid; break;
            case "safe": showSafe = !showSafe; break;
            case "checker": showChecker = !showChecker; break;
        }
        GridBtn.Foreground = showGrid ? Res("Accent") : Res("FgDim");
        SafeBtn.Foreground = showSafe ? Res("Accent") : Res("FgDim");
        CheckerBtn.Foreground = showChecker ? Res("Accent") : Res("FgDim");
        UpdatePreview();
    }
    void GridBtn_Click(object sender, RoutedEventArgs e) => ToggleOverlay("grid");
    void SafeBtn_Click(object sender, RoutedEventArgs e) => ToggleOverlay("safe");
    void CheckerBtn_Click(object sender, RoutedEventArgs e) => ToggleOverlay("checker");

    void DrawOverlay()
    {
        Overlay.Children.Clear();
        int w = CurW, h = CurH;
        Overlay.Width = w;
        Overlay.Height = h;
        // A comp 1920 wide gives a thickness of about 2.13; any width up to 900 gives 1.
        double th = Math.Max(1, w / 900.0);

        if (showGrid)
        {
            var thirds = Media.Color.FromArgb(110, 255, 255, 255);
            for (int i = 1; i < 3; i++)
            {
                GuideLine(w * i / 3.0, 0, w * i / 3.0, h, thirds, th);
                GuideLine(0, h * i / 3.0, w, h * i / 3.0, thirds, th);
            }
            var fine = Media.Color.FromArgb(40, 255, 255, 255);
            // Fine spacing is w/16 rounded, with a minimum of 20. At 1920×1080 it is 120, giving
            // 15 vertical and 8 horizontal lines, since the edges are excluded.
            double u = Math.Max(20, Math.Round(w / 16.0));
            for (double x = u; x < w; x += u) GuideLine(x, 0, x, h, fine, th * 0.6);
            for (double y = u; y < h; y += u) GuideLine(0, y, w, y, fine, th * 0.6);
        }
        if (showSafe)
        {
            void Safe(double frac, Media.Color c, string label)
            {
                // frac is the share of each dimension kept. 0.90 leaves a 5% margin per side, so
                // at 1920 wide the box starts 96 px in and is 1728 px wide.
                double mx = w * (1 - frac) / 2, my = h * (1 - frac) / 2;
                GuideRect(mx, my, w - 2 * mx, h - 2 * my, c, th * 1.5);
                var t = new TextBlock { Text = label, FontSize = Math.Max(11, w / 70.0),
                    Foreground = new Media.SolidColorBrush(c) };
                Canvas.SetLeft(t, mx + 6);
                Canvas.SetTop(t, my + 4);
                Overlay.Children.Add(t);
            }
            Safe(0.90, Media.Color.FromArgb(200, 91, 140, 255), "Action safe");
            Safe(0.80, Media.Color.FromArgb(200, 251, 191, 36), "Title safe");
            var c = Media.Color.FromArgb(200, 244, 63, 94);
            // The centre cross has arms of w/60, with a minimum of 10, so 32 px at 1920.
            double s = Math.Max(10, w / 60.0);
            GuideLine(w / 2 - s, h / 2, w / 2 + s, h / 2, c, th);
            GuideLine(w / 2, h / 2 - s, w / 2, h / 2 + s, c, th);
        }
    }

    void SaveFrame()
    {
        // Playback stops first so time stays on the frame being saved.
        if (playing) TogglePlay();
        // The default name is round(time × fps) padded to five digits: 2.5 s at 30 fps gives
        // frame_00075.png.
        var d = new SaveFileDialog
        {
            Filter = "PNG image|*.png",
            FileName = $"frame_{(int)Math.Round(time * proj.Fps):00000}.png"
        };
        if (d.ShowDialog(this) != true) return;
        try
        {
            int w = CurW, h = CurH;
            var canvas = compPath.Count == 0
                ? Renderer.BuildCanvas(proj.Layers, w, h, time, proj.Fps, null)
                : Renderer.BuildCanvas(Cur, w, h, time, proj.Fps, null);
            // The canvas is not hosted in a window, so it is measured, arranged and laid out by
            // hand before rendering. At 96 DPI the bitmap is exactly w×h pixels, and Pbgra32 keeps
            // the alpha channel.
            canvas.Measure(new Size(w, h));
            canvas.Arrange(new Rect(0, 0, w, h));
            canvas.UpdateLayout();
            var rtb = new Media.Imaging.RenderTargetBitmap(w, h, 96, 96, Media.PixelFormats.Pbgra32);
            rtb.Render(canvas);
            var enc = new Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(Media.Imaging.BitmapFrame.Create(rtb));
            using (var f = File.Create(d.FileName)) enc.Save(f);
            Status("Saved frame to " + d.FileName + " (transparent where nothing is drawn)");
        }
        catch (Exception e) { Dlg.Error(this, "Couldn't save the frame", e.Message); }
    }

    /// <summary>A guide line on the overlay.</summary>
    void GuideLine(double x1, double y1, double x2, double y2, Media.Color c, double thickness) =>
        Overlay.Children.Add(new System.Windows.Shapes.Line
            { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = new Media.SolidColorBrush(c), StrokeThickness = thickness });

    /// <summary>A rectangle outline on the overlay.</summary>
    void GuideRect(double x, double y, double w, double h, Media.Color c, double thickness)
    {
        // Negative sizes are clamped to 0 because WPF rejects a negative Width or Height.
        var r = new System.Windows.Shapes.Rectangle
            { Width = Math.Max(0, w), Height = Math.Max(0, h), Stroke = new Media.SolidColorBrush(c), StrokeThickness = thickness };
        Canvas.SetLeft(r, x);
        Canvas.SetTop(r, y);
        Overlay.Children.Add(r);
    }
}
