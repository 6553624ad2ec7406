using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MotionStudio;

/// <summary>Theme lookups and the small pieces every window builds: glyphs, the logo and the app icon.</summary>
public static class Ui
{
    /// <summary>A brush of the application's theme by key.</summary>
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>A style of the application's theme by key.</summary>
    public static Style St(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>The icon font (Segoe MDL2 Assets).</summary>
    public static readonly FontFamily IconFont = new("Segoe MDL2 Assets");

    /// <summary>An icon-font glyph, centred.</summary>
    public static TextBlock Glyph(string glyph, double size = 12, Brush? fg = null)
    {
        var t = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = size,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        if (fg is not null) t.Foreground = fg;
        return t;
    }

    /// <summary>The brand mark at the given size.</summary>
    public static FrameworkElement Logo(double size) => new Image { Source = Mark, Width = size, Height = size };

    /// <summary>The window icon: the brand mark rendered to a bitmap.</summary>
    public static ImageSource AppIcon => appIcon ??= Render(Mark, 64);
    static ImageSource? appIcon;

    // A rounded tile in the accent gradient with a white play triangle and a keyframe diamond.
    static readonly DrawingImage Mark = MakeMark();

    static DrawingImage MakeMark()
    {
        var g = new DrawingGroup();
        var tile = new LinearGradientBrush(Color.FromRgb(0x7C, 0x83, 0xFF), Color.FromRgb(0xEC, 0x48, 0x99), 45);
        g.Children.Add(new GeometryDrawing(tile, null, new RectangleGeometry(new Rect(0, 0, 64, 64), 16, 16)));
        g.Children.Add(new GeometryDrawing(Brushes.White, null, Geometry.Parse("M 22,17 L 46,32 L 22,47 Z")));
        g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)), null,
            Geometry.Parse("M 48,44 L 54,50 L 48,56 L 42,50 Z")));
        var img = new DrawingImage(g);
        img.Freeze();
        return img;
    }

    static ImageSource Render(ImageSource source, int size)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen()) dc.DrawImage(source, new Rect(0, 0, size, size));
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }
}
