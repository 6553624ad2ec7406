/*
 * Covers releasing a composition layer into its parent, renaming a layer in place, and building
 * the Graph Editor panel that replaces the timeline when toggled on. The editor shows the selected
 * layer's properties and effect controls as a coloured list; `graphProp` names the chosen curve
 * and `gKey` the selected key. `GX`/`GY` and their inverses map time and value to canvas pixels
 * using the `gMin`/`gMax` range that `FitGraphRange` computes. Clearing `gRangeValid` makes the
 * next draw refit that range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MotionStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaces the composition layer in `Cur` with its children, placed at the composition's old
    /// index and shifted into the parent's time base.
    /// </summary>
    private void ReleaseComp()
    {
        if (selected?.Type != LayerType.Comp) { Status("Select a composition layer to release its layers."); return; }
        // The composition is removed first and each child inserted at `i++`, so order is kept: [A,
        // Comp(x, y), B] becomes [A, x, y, B].
        var comp = selected; var i = Cur.IndexOf(comp);
        Cur.RemoveAt(i);
        bool lostEditsToo = false;
        foreach (var c in comp.Children)
        {
            ShiftLayerTime(c, comp.InPoint);          // child time 0 = the composition's in-point
            Cur.Insert(i++, c);
        }
        // The first child becomes `selected` (null if there were none) and the rest go into
        // `multi`, so the whole released group stays selected.
        selected = comp.Children.FirstOrDefault();
        multi.Clear();
        foreach (var c in comp.Children.Skip(1)) multi.Add(c);   // keep them all selected after the release
        // Flags the composition's own edits that the children do not inherit: any effect, any
        // keyed property, or Scale, Opacity or Rotation at the current time differing from 100,
        // 100 or 0 by more than 0.01.
        if (comp.Effects.Count > 0 || comp.AllProps().Any(p => p.Keys.Count > 0)
            || Math.Abs(comp.V("Scale", time) - 100) > 0.01 || Math.Abs(comp.V("Rotation", time)) > 0.01
            || Math.Abs(comp.V("Opacity", time) - 100) > 0.01) lostEditsToo = true;   // transform does not bake
        RefreshAll();
        // Names the composition the layers landed in: the innermost entry of `compPath`, or the
        // main composition when the path is empty.
        Status(lostEditsToo
            ? $"Released \"{comp.Name}\". Its own transform/effects were dropped (Ctrl+Z to undo)."
            : $"Released \"{comp.Name}\" back into {(compPath.Count > 0 ? compPath[^1].Name : "the main composition")}.");
    }
    /// <summary>
    /// Moves the layer's in/out points and every key in `AllProps` by `d`, which may be negative.
    /// Only this layer is touched; `l.Children` is not visited.
    /// </summary>
    private static void ShiftLayerTime(Layer l, double d)
    {
        l.InPoint += d; l.OutPoint += d;
        foreach (var p in l.AllProps()) foreach (var k in p.Keys) k.Time += d;   // effect keys too
    }
    /// <summary>
    /// Flattens a layer tree depth-first, listing each layer before its descendants.
    /// </summary>
    private static IEnumerable<Layer> AllLayers(IEnumerable<Layer> layers) =>
        layers.SelectMany(l => new[] { l }.Concat(AllLayers(l.Children)));

    /// <summary>Opens an inline rename box on the selected layer's timeline row.</summary>
    private void RenameSelected() { if (selected == null) Status("Select a layer to rename."); else BeginRename(selected); }
    /// <summary>
    /// Only layers in the current list `Cur` have a timeline row, so other layers are ignored.
    /// Playback is stopped before the edit box opens.
    /// </summary>
    private void BeginRename(Layer l)
    {
        int i = Cur.IndexOf(l);
        if (i < 0) return;
        if (playing) TogglePlay();
        RefreshTimeline();               // make sure row i is the one shown
        var edit = new TextBox
        {
            Text = l.Name, Width = 152, Height = 24, MinHeight = 0,
            Padding = new Thickness(4, 0, 4, 0), FontWeight = FontWeights.SemiBold
        };
        // The box sits over row `i` just after the switches column, 3 px below the row top. The
        // scroll leaves the row 40 px below the viewport top, clamped at 0.
        Put(edit, SwitchesEnd, RulerH + i * RowH + 3);
        TlScroll.ScrollToVerticalOffset(Math.Max(0, RulerH + i * RowH - 40));
        // Enter or Escape is usually followed by a focus loss, which would call `Commit` a second
        // time; `done` lets only the first call act.
        bool done = false;
        void Commit(bool keep)
        {
            if (done) return; done = true;
            string t = edit.Text.Trim();
            // A blank or unchanged name keeps the old one and records no checkpoint. Escape passes
            // `keep == false`, which discards the text.
            if (keep && t.Length > 0 && t != l.Name) { l.Name = t; Checkpoint(); }
            RefreshTimeline(); RefreshProps(); UpdatePreview();
        }
        edit.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(true); else if (e.Key == Key.Escape) Commit(false); };
        // Clicking elsewhere counts as accepting the new name.
        edit.LostKeyboardFocus += (_, _) => Commit(true);
        // Focus and select-all wait for `Loaded`, because the box cannot take focus before it is
        // in the visual tree.
        edit.Loaded += (_, _) => { edit.Focus(); edit.SelectAll(); };
    }

    // ---- init / toolbar ------------------------------------------------
    private void InitGraphEditor()
    {
        // Toolbar button, first in the timeline tools.
        graphBtn = new Button { Style = (Style)FindResource("ToolButton"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 14, 0), Tag = "cmd:Graph Editor", Content = GraphBtnContent(false) };
        graphBtn.Click += (_, _) => ToggleGraph();
        // Inserting at index 0 puts the button first among the timeline tools.
        TlTools.Children.Insert(0, graphBtn);

        // Property list (left) ----------------------------------------------------
        graphList = new StackPanel { Margin = new Thickness(6, 4, 6, 6) };
        var left = new Border
        {
            Width = 230, BorderBrush = Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = graphList }
        };

        // Right side: easing bar + zoomed canvas -----------------------------------------
        var bar = new WrapPanel { Margin = new Thickness(10, 4, 8, 2) };
        // Local helper that adds one styled button running `run` to the easing bar.
        void EaseBtn(string label, string tip, Action run)
        {
            var b = new Button { Style = (Style)FindResource("ToolButton"), Content = label, ToolTip = tip, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 4, 0) };
            b.Click += (_, _) => run();
            bar.Children.Add(b);
        }
        // The two flags choose ease into and ease out of the key: (true, true) eases both sides,
        // (true, false) only the incoming side, and (false, true) only the outgoing side.
        EaseBtn("Easy Ease", "Smooth in and out of the selected keyframe (F9)", () => GraphEase(true, true));
        EaseBtn("Ease In", "Slow down into the selected keyframe", () => GraphEase(true, false));
        EaseBtn("Ease Out", "Start slowly out of the selected keyframe", () => GraphEase(false, true));
        EaseBtn("Linear", "Constant speed (Shift+F9)", () => GraphInterp(KeyInterp.Linear));
        EaseBtn("Hold", "Jump to the next value (Ctrl+Alt+H)", () => GraphInterp(KeyInterp.Hold));
        EaseBtn("Fit", "Fit the curve to the view", () => DrawGraph(fit: true));
        graphHint = new TextBlock { Foreground = Res("FgDim"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
            Text = "Drag keyframes and handles  ·  double-click the curve to add a key  ·  Delete removes the selected key" };
        bar.Children.Add(graphHint);

        // `ClipToBounds` keeps handles and curve segments dragged past the edges from drawing over
        // the neighbouring panels.
        graph = new Canvas { Background = Res("Bg"), ClipToBounds = true, Focusable = false };
        graph.MouseLeftButtonDown += Graph_Down;
        graph.MouseMove += Graph_Move;
        graph.MouseLeftButtonUp += Graph_Up;
        graph.MouseRightButtonUp += Graph_Right;
        // Each resize refits the value range and redraws the curve to the new pixel size.
        graph.SizeChanged += (_, _) => DrawGraph(fit: true);

        var right = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        right.Children.Add(bar);
        right.Children.Add(graph);

        // Starts hidden; `ToggleGraph` swaps it with the timeline scroller.
        graphPanel = new Grid { Visibility = Visibility.Collapsed, Margin = new Thickness(1, 0, 1, 8) };
        graphPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // property list
        graphPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0); Grid.SetColumn(right, 1);
        graphPanel.Children.Add(left); graphPanel.Children.Add(right);
        TlHost.Children.Add(graphPanel);
    }
    private object GraphBtnContent(bool on)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        p.Children.Add(Glyph("\uE9D2", 11, on ? Res("Accent") : null));
        p.Children.Add(new TextBlock { Text = "Graph Editor", Margin = new Thickness(7, 0, 0, 0), Foreground = on ? Res("Accent") : Res("Fg"), FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal });
        return p;
    }
    /// <summary>
    /// The graph panel and `TlScroll` are shown alternately. The range is invalidated and the
    /// selected key cleared, so reopening the editor refits the curve without a stale selection.
    /// </summary>
    private void ToggleGraph()
    {
        graphOn = !graphOn;
        graphPanel.Visibility = graphOn ? Visibility.Visible : Visibility.Collapsed;
        TlScroll.Visibility = graphOn ? Visibility.Collapsed : Visibility.Visible;
        graphBtn.Content = GraphBtnContent(graphOn);
        gRangeValid = false; gKey = null;
        RefreshTimeline();
        Status(graphOn ? "Graph Editor: pick a property on the left, then drag keyframes and handles." : "Timeline");
    }

    // ---- property list + curve model ----------------------------------
    private List<(string Name, AnimProp P)> GraphProps(Layer l)
    {
        // Layer properties come first and effect controls after, named "effect › property". The
        // list index also picks each curve's colour.
        var list = new List<(string, AnimProp)>();
        foreach (var kv in l.Props) list.Add((kv.Key, kv.Value));
        foreach (var e in l.Effects)                       // effect controls are curves too
            foreach (var kv in e.Props) list.Add((EffectCatalog.DisplayName(e.Type) + " › " + kv.Key, kv.Value));
        return list;
    }
    /// <summary>
    /// Keeps `graphProp` while the selected layer still has a property by that name; otherwise it
    /// falls back to the first keyed property, or to null when none is keyed. The colour uses the
    /// same index rule as the list, so curve and swatch match.
    /// </summary>
    private AnimProp? GraphCurrent(out string name, out Color color)
    {
        name = ""; color = GraphColors[0];
        if (selected == null) return null;
        var ps = GraphProps(selected);
        var withKeys = ps.Where(p => p.P.Keys.Count > 0).ToList();
        if (graphProp == null || !ps.Any(p => p.Name == graphProp))
            graphProp = withKeys.Count > 0 ? withKeys[0].Name : null;
        if (graphProp == null) return null;
        int i = ps.FindIndex(p => p.Name == graphProp);
        name = graphProp; color = GraphColors[i % GraphColors.Length];
        return ps[i].P;
    }
    private void BuildGraphList()
    {
        graphList.Children.Clear();
        if (selected == null) { graphList.Children.Add(new TextBlock { Text = "Select a layer to see its curves.", Foreground = Res("FgDim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 8, 6, 0) }); return; }
        graphList.Children.Add(new TextBlock { Text = selected.Name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 4, 6, 6), TextTrimming = TextTrimming.CharacterEllipsis });
        var ps = GraphProps(selected);
        for (int i = 0; i < ps.Count; i++)
        {
            var (name, p) = ps[i];
            var color = GraphColors[i % GraphColors.Length];
            bool cur = name == graphProp;
            var row = new DockPanel();
            // The label reads "1 key" or "3 keys", and stays empty when the property has no keys.
            var count = new TextBlock { Text = p.Keys.Count > 0 ? $"{p.Keys.Count} key{(p.Keys.Count == 1 ? "" : "s")}" : "", Foreground = Res("FgDim"), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(count, Dock.Right); row.Children.Add(count);
            row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(color), Opacity = p.Keys.Count > 0 ? 1 : 0.3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            row.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = p.Keys.Count > 0 ? Res("Fg") : Res("FgDim"), FontWeight = cur ? FontWeights.SemiBold : FontWeights.Normal });
            // The current row gets its curve colour as a light tint (alpha 46 of 255).
            var b = new Button { Style = (Style)FindResource("ListButton"), Content = row, Padding = new Thickness(8, 4, 8, 4),
                Background = cur ? new SolidColorBrush(Color.FromArgb(46, color.R, color.G, color.B)) : Brushes.Transparent,
                ToolTip = p.Keys.Count > 0 ? $"Show the {name} curve" : $"{name} has no keyframes yet. Add one in the Inspector, or double-click the curve." };
            // Picking a row clears the key selection and the range, so the new curve is drawn
            // refitted.
            b.Click += (_, _) => { graphProp = name; gKey = null; gRangeValid = false; DrawGraph(); FocusEditor(); };
            graphList.Children.Add(b);
        }
    }

    // ---- coordinate mapping -------------------------------------------
    private double GW => Math.Max(10, graph.ActualWidth - GL - GR);
    /// <summary>
    /// `GX` scales time across the plot width, with duration clamped to at least 0.01. For example,
    /// with `GL` 40, `GW` 500 and duration 10, t = 2.5 maps to x = 165. `GY` puts `gMax` at the
    /// top: with `GT` 10, `GH` 200 and range 0..100, v = 25 maps to y = 160.
    /// </summary>
    private double GH => Math.Max(10, graph.ActualHeight - GT - GB);
    private double GX(double t) => GL + t / Math.Max(0.01, CurDuration) * GW;
    private double GTime(double x) => (x - GL) / GW * CurDuration;
    private double GY(double v) => GT + (gMax - v) / Math.Max(1e-9, gMax - gMin) * GH;
    private double GVal(double y) => gMax - (y - GT) / GH * (gMax - gMin);
    /// <summary>
    /// Samples 301 evenly spaced times so that overshoot between keys is included, then adds every
    /// key value. With no keys the range collapses to `Base`.
    /// </summary>
    private void FitGraphRange(AnimProp p)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        const int n = 300;
        for (int i = 0; i <= n; i++) { double v = p.ValueAt(CurDuration * i / n); lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
        foreach (var k in p.Keys) { lo = Math.Min(lo, k.Value); hi = Math.Max(hi, k.Value); }   // every key value stays in view
        if (p.Keys.Count == 0) { lo = hi = p.Base; }
        double span = hi - lo;
        // A flat curve is padded by max(1, 25% of |value|), so a flat 200 shows 150..250. Any
        // other curve gets 14% of its span on each side, so 0..100 shows -14..114.
        if (span < 1e-6) { double pad = Math.Max(1, Math.Abs(hi) * 0.25); lo -= pad; hi += pad; }
        else { lo -= span * 0.14; hi += span * 0.14; }
        gMin = lo; gMax = hi; gRangeValid = true;
    }
    /// <summary>
    /// Rounds a raw step to 1, 2, 5 or 10 times a power of ten. For example, 0.037 has magnitude
    /// 0.01 and mantissa 3.7, giving 0.05, while 140 gives 100.
    /// </summary>
    private static double NiceStep(double raw)
    {
        double mag = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(raw, 1e-9))));
        double m = raw / mag;
        return (m < 1.5 ? 1 : m < 3 ? 2 : m < 7 ? 5 : 10) * mag;
    }
    /// <summary>
    /// Places the element's top-left corner at canvas coordinates (x, y) and adds it to the graph.
    /// </summary>
    private void GPut(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); graph.Children.Add(e); }
}
