/*
 * Adds inspector rows for text, gradient and polygon layers: font and italic for text, size for
 * gradients and polygons, end colour and angle for gradients, and sides, star and inner radius for
 * polygons. Each field writes to the layer and redraws the preview. Text that fails to parse is
 * ignored, and numbers are clamped to their allowed range.
 */
using System.Windows;
using System.Windows.Controls;

namespace MotionStudio;

public partial class MainWindow
{
    /// <summary>Per-type rows that don't fit the shared transform group.</summary>
    void ExtraLayerRows(Layer l)
    {
        if (l.Type == LayerType.Text)
        {
            var fontRow = new DockPanel();
            var italic = new CheckBox { Content = "Italic", IsChecked = l.Italic,
                Margin = new Thickness(8, 0, 0, 0) };
            italic.Click += (_, _) => { l.Italic = italic.IsChecked == true; UpdatePreview(); Checkpoint(); };
            // The checkbox is docked right before the font box is added, so the box, as the last
            // child, fills the remaining width.
            DockPanel.SetDock(italic, Dock.Right);
            fontRow.Children.Add(italic);
            var font = Box(l.FontFamily, v => { l.FontFamily = v.Trim(); UpdatePreview(); });
            font.ToolTip = "Any installed font, e.g. Segoe UI, Arial, Impact, Georgia, Consolas, Bahnschrift";
            fontRow.Children.Add(font);
            Row("Font", fontRow);
        }
        if (l.Type is LayerType.Gradient or LayerType.Polygon)
        {
            var size = new StackPanel { Orientation = Orientation.Horizontal };
            // Sizes below 1 are raised to 1, so 0 or −5 becomes 1.
            size.Children.Add(Box(Fmt(l.Width), v =>
            { if (Num(v, out double d)) { l.Width = Math.Max(1, d); UpdatePreview(); } }, 74));
            size.Children.Add(new TextBlock { Text = "×", Foreground = Res("FgDim"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) });
            size.Children.Add(Box(Fmt(l.Height), v =>
            { if (Num(v, out double d)) { l.Height = Math.Max(1, d); UpdatePreview(); } }, 74));
            Row("Size", size);
        }
        if (l.Type == LayerType.Gradient)
        {
            Row("End color", ColorField(l.Color2Hex, v => { l.Color2Hex = v; UpdatePreview(); }));
            Row("Angle", Box(Fmt(l.GradientAngle), v =>
            { if (Num(v, out double d)) { l.GradientAngle = d; UpdatePreview(); } }, 74));
        }
        if (l.Type == LayerType.Polygon)
        {
            var sides = new StackPanel { Orientation = Orientation.Horizontal };
            // Sides are clamped to 3..64: typing 2 gives 3, and 100 gives 64.
            sides.Children.Add(Box(l.Sides.ToString(), v =>
            { if (int.TryParse(v, out int s)) { l.Sides = Math.Clamp(s, 3, 64); UpdatePreview(); } }, 74));
            var star = new CheckBox { Content = "Star", IsChecked = l.Star, Margin = new Thickness(6, 0, 0, 0) };
            star.Click += (_, _) => { l.Star = star.IsChecked == true; AfterEdit(); };
            sides.Children.Add(star);
            // The label and the inner radius row follow l.Star as it stands when the rows are
            // built.
            Row(l.Star ? "Points" : "Sides", sides);
            if (l.Star)
                Row("Inner radius %", Box(Fmt(l.InnerRadius), v =>
                { if (Num(v, out double d)) { l.InnerRadius = Math.Clamp(d, 1, 100); UpdatePreview(); } }, 74));
        }
    }
}
