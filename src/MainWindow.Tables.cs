/*
 * Holds the fixed lookup tables the window draws from (graph colours, animation names, ease curves
 * and label colours with their names) and the render progress panel. UpdateRenderPanel turns a
 * frame count and elapsed time into a fill width, a percentage and a time-left estimate;
 * HideRenderPanel collapses the panel.
 */
using System.Windows;
using System.Windows.Media;

namespace MotionStudio;

public partial class MainWindow {

    // ------------------------------------------------------------------ palettes and tables
    private static readonly Color[] GraphColors = {
        Color.FromRgb(244, 114, 182), Color.FromRgb(91, 140, 255), Color.FromRgb(52, 211, 153),
        Color.FromRgb(251, 191, 36), Color.FromRgb(167, 139, 250), Color.FromRgb(34, 211, 238),
        Color.FromRgb(251, 113, 133), Color.FromRgb(163, 230, 53),
    };

    /// <summary>
    /// Display names for the animated layer properties.
    /// </summary>
    private static readonly string[] AnimNames = { "Position X", "Position Y", "Scale", "Rotation", "Opacity" };

    private static readonly FontFamily IconFont = new("Segoe MDL2 Assets");

    /// <summary>
    /// Each entry holds the two inner control points of a cubic Bézier ease. "Linear" puts both
    /// points on the diagonal at thirds, which gives a straight line, and Y values outside 0 to 1
    /// (the Back and Overshoot entries) make the motion overshoot.
    /// </summary>
    private static readonly (string Name, double X1, double Y1, double X2, double Y2)[] EaseCurves = {
        ("Linear", 1 / 3d, 1 / 3d, 2 / 3d, 2 / 3d),
        ("Ease", 0.25, 0.1, 0.25, 1),
        ("Ease In", 0.42, 0, 1, 1),
        ("Ease Out", 0, 0, 0.58, 1),
        ("Quad In Out", 0.455, 0.03, 0.515, 0.955),
        ("Cubic In", 0.55, 0.055, 0.675, 0.19),
        ("Cubic Out", 0.215, 0.61, 0.355, 1),
        ("Cubic In Out", 0.645, 0.045, 0.355, 1),
        ("Expo In", 0.95, 0.05, 0.795, 0.035),
        ("Expo Out", 0.19, 1, 0.22, 1),
        ("Expo In Out", 1, 0, 0, 1),
        ("Snappy", 0.7, 0, 0.1, 1),
        ("Back In", 0.6, -0.28, 0.735, 0.045),
        ("Back Out", 0.175, 0.885, 0.32, 1.275),
        ("Back In Out", 0.68, -0.55, 0.265, 1.55),
        ("Overshoot", 0.3, 1.6, 0.5, 1),
    };

    /// <summary>
    /// Matched to LabelNames by index, so the two arrays must keep the same order and length (nine
    /// each).
    /// </summary>
    private static readonly string[] LabelColors = { "", "#FFF87171", "#FFFB923C", "#FFFACC15", "#FF4ADE80", "#FF22D3EE", "#FF60A5FA", "#FFA78BFA", "#FFF472B6" };
    private static readonly string[] LabelNames  = { "None", "Red", "Orange", "Yellow", "Green", "Aqua", "Blue", "Violet", "Pink" };

    private sealed record AnimPreset(string Name, string Kind, string Description, Action<Layer> Apply, bool TextOnly = false);

    // ----------------------------------------------------------- render progress panel
    private void UpdateRenderPanel(int done, int total, TimeSpan elapsed, ImageSource? thumb) {
        // A total of zero gives an empty bar instead of a division by zero.
        double frac = total > 0 ? (double)done / total : 0;
        RenderFill.Width = 376 * frac;
        if (thumb != null) RenderThumb.Source = thumb;
        string eta = "";
        // No estimate until three frames are done. Time left is elapsed divided by fraction done,
        // times the remaining fraction: 10 s at 25% gives 10 / 0.25 × 0.75 = 30 s, shown as "about
        // 30s left", while 90 s would show "1m 30s".
        if (done > 2 && frac > 0) {
            var left = TimeSpan.FromSeconds(elapsed.TotalSeconds / frac * (1 - frac));
            eta = "  ·  about " + (left.TotalMinutes >= 1
                ? $"{(int)left.TotalMinutes}m {left.Seconds}s"
                : $"{left.Seconds}s") + " left";
        }
        // P0 formats the fraction as a whole percentage, so 0.25 reads 25%.
        RenderInfo.Text = $"Frame {done} / {total}  ·  {frac:P0}{eta}";
    }

    private void HideRenderPanel() => RenderPanel.Visibility = Visibility.Collapsed;
}
