using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MotionStudio;

/// <summary>The MEditor application window.</summary>
public partial class MainWindow : Window
{
	// ── editor state ──
	/// <summary>The whole open project.</summary>
	private Project proj = new();
	private readonly List<Layer> compPath = new();
	/// <summary>Extra timeline selection alongside <see cref="selected"/>.</summary>
	private readonly HashSet<Layer> multi = new();
	private double pps = 80;            // pixels per second on the timeline
	/// <summary>Playback clock.</summary>
	private readonly Stopwatch sw = new();

	private List<Cmd> cmds = new(); // command catalog
	// ---- undo / redo: whole-project snapshots of the model ----
	private readonly List<string> undoStack = new(), redoStack = new();
	/// <summary>Last committed state.</summary>
	private string lastSnap = "";
	/// <summary>Last saved state, for the unsaved-changes prompts.</summary>
	private string savedSnap = "";
	private Thickness rowMargin = new(14, 3, 12, 3); // row horizontal margin
	private readonly HashSet<string> collapsedCategories = new(); // sticky expand/collapse state
	private readonly HashSet<EffectInstance> collapsedEffects = new();
	private readonly HashSet<string> collapsedSections = new();
	private List<(Layer L, double X, double Y)> pvStartPos = new(); // preview drag start positions

	/// <summary>Timeline row under the mouse pointer.</summary>
	private int hoverRow = -1;

	public MainWindow(StartChoice? start = null, bool? ffmpeg = null)
	{
		ffmpegFound = ffmpeg;
		// Named controls such as PropPanel and ZoomSlider are unset until InitializeComponent
		// runs.
		InitializeComponent();
		Icon = Ui.AppIcon;
		DarkChrome.Apply(this);
		sectionTarget = PropPanel; rowTarget = PropPanel;
		InitGraphEditor();

		AppSettings.ScaleWindow(this);
		Init3D();


		// Render priority, 15 ms: about 66 ticks a second.
		timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
		timer.Tick += Timer_Tick;

		// Seeded before the handler is attached, so the first draw uses the slider's starting
		// zoom.
		pps = ZoomSlider.Value;
		ZoomSlider.ValueChanged += (_, e) => { pps = e.NewValue; RefreshTimeline(); };
		SmoothCheck.Checked += (_, _) => SmoothChanged();
		SmoothCheck.Unchecked += (_, _) => SmoothChanged();

		Tl.MouseLeftButtonDown += Tl_Down;
		Tl.MouseMove += Tl_Move;
		Tl.MouseLeftButtonUp += Tl_Up;
		Tl.PreviewMouseWheel += Tl_Wheel;
		Tl.MouseLeave += (_, _) => SetHoverRow(-1);

		TlScroll.SizeChanged += (_, _) => RefreshTimeline();
		FxSearch.TextChanged += (_, _) => BuildFxBrowser();

		FillEffectMenu(FxMenu, true);
		BuildCommands();
		FillAnimateMenu(AnimateMenu);
		ApplyCommandTips(this);
		UpdateBreadcrumbs();

		LoadCompFields();
		BuildFxBrowser();
		RefreshAll();
		// The baseline snapshot is taken once the model and panels are built, so the first edit
		// has a state to undo back to.
		lastSnap = Snap();
		UpdateUndoButtons();

		ApplyStartChoice(start ?? new StartChoice(), true);
		Closing += (_, e) => { if (!ConfirmDiscard("closing")) e.Cancel = true; };
		StartAutoSave();
	}

	// ════════════════════════════════ Utilities ════════════════════════════════

	private static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

	/// <summary>
	/// Invariant culture, so "1.5" parses on every system locale; "1,5" fails, as Float style does
	/// not allow thousands separators.
	/// </summary>
	private static bool Num(string s, out double d) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);

	/// <summary>Status bar line, also shown as a toast (except render/encode progress).</summary>
	private void Status(string s)
	{
		StatusText.Text = s;
		// Progress lines update often, so they go only to the status bar.
		if (!s.StartsWith("Rendering") && !s.StartsWith("Encoding")) ShowToast(s);
	}

	private Brush Res(string key) => (Brush)FindResource(key);

	private static Color Hex(string s) => Renderer.ParseColor(s);

	/// <summary>
	/// Keeps the colour and replaces its alpha: B(c, 128) is c at half opacity.
	/// </summary>
	private static SolidColorBrush B(Color c, byte alpha = 255) => new(Color.FromArgb(alpha, c.R, c.G, c.B));

	private static TextBlock Glyph(string glyph, double size = 12, Brush? fg = null)
	{
		var t = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = size,
			VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
		if (fg is not null) t.Foreground = fg;
		return t;
	}

	private Button IconBtn(string glyph, string tip, Action click, double size = 11)
	{
		var b = new Button { Style = (Style)FindResource("IconButton"), Content = Glyph(glyph, size), ToolTip = tip,
			Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(1, 0, 1, 0) };
		b.Click += (_, _) => click();
		return b;
	}

	// ════════════════════════════════ Graph editor ════════════════════════════════

	/// <summary>Draws the value graph: time and value rulers, the curve, the playhead, the selected key's bezier handles, the key diamonds and a readout.</summary>
	private void DrawGraph(bool fit = false)
	{
		if (!graphOn || graph is null) return;
		if (fit) gRangeValid = false;   // a fitted draw recomputes the value range
		BuildGraphList();
		graph.Children.Clear();
		var w = graph.ActualWidth; var h = graph.ActualHeight;
		// The canvas is cleared before this check, so a too small graph shows nothing rather than
		// a stale drawing.
		if (w < 40 || h < 40) return;
		var faint = Res("FgDim");
		var grid = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255));
		var curve = GraphCurrent(out var name, out var col);
		if (curve is null)
		{
			GPut(new TextBlock { Text = selected is null ? "Select a layer in the timeline." : "This layer has no keyframes yet.\nSet one in the Inspector (the ◆ button), or pick a property on the left and double-click here.",
				Foreground = faint, TextAlignment = TextAlignment.Center, Width = w }, 0, h / 2 - 18);
			return;
		}
		// The range is kept between draws, so a drag does not rescale the axes under the pointer.
		if (!gRangeValid) FitGraphRange(curve);

		// time rulers (vertical, faint) like the value rulers
		var stepT = NiceStep(CurDuration / Math.Max(2, GW / 90));
		// The 1e-9 keeps the ruler at exactly CurDuration despite accumulated rounding.
		for (double t = 0; t <= CurDuration + 1e-9; t += stepT)
		{
			var x = GX(t);
			graph.Children.Add(new Line { X1 = x, X2 = x, Y1 = GT, Y2 = h - GB, Stroke = grid, IsHitTestVisible = false });
			GPut(new TextBlock { Text = RulerLabel(t), FontSize = 10.5, Foreground = faint, IsHitTestVisible = false }, x + 3, 6);
		}
		// value rulers
		var stepV = NiceStep((gMax - gMin) / Math.Max(2, GH / 46));
		// Starts at the first multiple of the step at or above gMin: gMin -37 with step 20 starts
		// at -20.
		for (double v = Math.Ceiling(gMin / stepV) * stepV; v <= gMax; v += stepV)
		{
			var y = GY(v);
			graph.Children.Add(new Line { X1 = GL, X2 = w - GR, Y1 = y, Y2 = y,
				Stroke = Math.Abs(v) < stepV / 1000 ? new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)) : grid, IsHitTestVisible = false });
			GPut(new TextBlock { Text = Fmt(Math.Round(v, 3)), FontSize = 10.5, Foreground = faint, Width = 44, TextAlignment = TextAlignment.Right, IsHitTestVisible = false }, 0, y - 8);
		}
		// the curve, sampled every two pixels
		var pts = new PointCollection();
		double stepPx = 2;
		// A 900 px plot takes about 450 ValueAt calls.
		for (double x = GL; x <= w - GR; x += stepPx) pts.Add(new Point(x, GY(curve.ValueAt(GTime(x)))));
		var glow = new Polyline { Points = pts, Stroke = new SolidColorBrush(Color.FromArgb(60, col.R, col.G, col.B)), StrokeThickness = 6, IsHitTestVisible = false, StrokeLineJoin = PenLineJoin.Round };
		var curveLine = new Polyline { Points = pts, Stroke = new SolidColorBrush(col), StrokeThickness = 2, IsHitTestVisible = false, StrokeLineJoin = PenLineJoin.Round };
		graph.Children.Add(glow); graph.Children.Add(curveLine);
		// playhead
		var px = GX(time);
		graph.Children.Add(new Line { X1 = px, X2 = px, Y1 = GT - 6, Y2 = h, Stroke = Res("Playhead"), StrokeThickness = 1.5, IsHitTestVisible = false });
		var head = new Polygon { Points = new PointCollection { new Point(-6, 0), new Point(6, 0), new Point(0, 8) }, Fill = Res("Playhead"), IsHitTestVisible = false };
		GPut(head, px, GT - 8);

		// bezier handles for the selected key: a line from the key to its tangent, and a dot at the tip you drag
		if (gKey is not null && !curve.Keys.Contains(gKey)) gKey = null;
		if (gKey is not null)
		{
			int ki = curve.Keys.IndexOf(gKey);
			var hb = new SolidColorBrush(Color.FromRgb(0xE9, 0xEA, 0xF0));
			var p = new Point(GX(gKey.Time), GY(gKey.Value));
			if (ki + 1 < curve.Keys.Count && gKey.Interp != KeyInterp.Hold)
			{
				var nk = curve.Keys[ki + 1];
				var (ox, oy) = SegHandles(gKey, nk, out _);
				// Key at 1 s = 0, next at 4 s = 30, out handle (1/3, 1/3): the tip sits at 2 s =
				// 10.
				var tip = new Point(GX(gKey.Time + ox * (nk.Time - gKey.Time)), GY(gKey.Value + oy * (nk.Value - gKey.Value)));
				graph.Children.Add(new Line { X1 = p.X, Y1 = p.Y, X2 = tip.X, Y2 = tip.Y, Stroke = hb, StrokeThickness = 1, Opacity = 0.7, IsHitTestVisible = false });
				var dot = new Ellipse { Width = 9, Height = 9, Fill = hb, IsHitTestVisible = false };
				GPut(dot, tip.X - 4.5, tip.Y - 4.5);
			}
			// The in handle belongs to the previous key's segment, so it is hidden when that key
			// holds.
			if (ki > 0 && curve.Keys[ki - 1].Interp != KeyInterp.Hold)
			{
				var pk = curve.Keys[ki - 1];
				var (_, _, ix, iy) = SegHandlesFull(pk, gKey);
				var tip = new Point(GX(pk.Time + ix * (gKey.Time - pk.Time)), GY(pk.Value + iy * (gKey.Value - pk.Value)));
				graph.Children.Add(new Line { X1 = p.X, Y1 = p.Y, X2 = tip.X, Y2 = tip.Y, Stroke = hb, StrokeThickness = 1, Opacity = 0.7, IsHitTestVisible = false });
				var dot = new Ellipse { Width = 9, Height = 9, Fill = hb, IsHitTestVisible = false };
				GPut(dot, tip.X - 4.5, tip.Y - 4.5);
			}
		}
		// the keyframe dots
		foreach (var key in curve.Keys)
		{
			bool sel = key == gKey;
			var dot = new Rectangle { Width = 10, Height = 10, Fill = sel ? Res("Key") : Res("Bg"),
				Stroke = sel ? Brushes.White : Res("Key"), StrokeThickness = 1.6, IsHitTestVisible = false,
				RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45) }; // diamond
			// The 5 px offset centres the 10 px square on the key before it turns into a diamond.
			GPut(dot, GX(key.Time) - 5, GY(key.Value) - 5);
		}
		// readout line: the graphed curve and its value at the playhead (or the selected key)
		var vtxt = gKey is not null
			? $"{name}   ·   key at {Fmt(Math.Round(gKey.Time, 2))} s = {Fmt(Math.Round(gKey.Value, 2))}   ·   {InterpName(gKey.Interp)}"
			: $"{name}   ·   {Fmt(Math.Round(curve.ValueAt(time), 2))} at the playhead";
		var readout = new Border { Background = new SolidColorBrush(Color.FromArgb(150, 0x0A, 0x0B, 0x10)),
			CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4, 10, 4),
			BorderBrush = new SolidColorBrush(Color.FromArgb(60, col.R, col.G, col.B)), BorderThickness = new Thickness(1),
			Child = new TextBlock { Text = vtxt, FontSize = 11.5, Foreground = Res("Fg") }, IsHitTestVisible = false };
		GPut(readout, 64, 34);
	}

	/// <summary>Tangent handles of the segment a→b as fractions of the segment: out (x, y) on a, in (x, y) on b.</summary>
	private (double OutX, double OutY, double InX, double InY) SegHandlesFull(Keyframe a, Keyframe b)
	{
		var mode = a.Interp;
		// The mode of the segment's start key decides the shape; Ease, and Auto when smoothing is
		// on, give flat ends.
		if (mode == KeyInterp.Bezier) return (a.OutX, a.OutY, b.InX, b.InY);
		if (mode == KeyInterp.Ease || (mode == KeyInterp.Auto && AnimProp.Smooth)) return (1.0 / 3, 0, 2.0 / 3, 1);
		// Handles on thirds of the straight line make the cubic trace that line, so Linear, Hold
		// and unsmoothed Auto share this answer.
		return (1.0 / 3, 1.0 / 3, 2.0 / 3, 2.0 / 3);
	}

	private (double, double) SegHandles(Keyframe a, Keyframe b, out (double, double) inn)
	{
		var s = SegHandlesFull(a, b);
		inn = (s.InX, s.InY);
		return (s.OutX, s.OutY);
	}

	/// <summary>Turns the segment a→b into a Bezier one, keeping its current shape.</summary>
	private void MakeBezier(Keyframe a, Keyframe b)
	{
		// An existing Bezier keeps its handles; otherwise the implied handles are copied first, so
		// converting leaves the curve's shape unchanged.
		if (a.Interp == KeyInterp.Bezier) return;
		var s = SegHandlesFull(a, b);
		a.OutX = s.OutX; a.OutY = s.OutY;
		b.InX = s.InX; b.InY = s.InY;
		a.Interp = KeyInterp.Bezier;
	}

	/// <summary>
	/// Hit box is 8 px either way, a 17 px square.
	/// </summary>
	private static bool Near(Point m, double x, double y) => Math.Abs(m.X - x) <= 8 && Math.Abs(m.Y - y) <= 8;
	/// <summary>Drag in progress: key → time and value, bezier handle → out/in tangent, empty space → scrub.</summary>
	private void Graph_Move(object sender, MouseEventArgs e)
	{
		if (gDrag == GDrag.None) { graph!.Cursor = null; return; }
		var curv = GraphCurrent(out _, out _);
		if (curv is null) return;
		var m = e.GetPosition(graph);
		switch (gDrag)
		{
			case GDrag.Scrub:
				SetTime(GTime(m.X), false);
				return;
			case GDrag.Key:
				if (gKey is not null)
				{
					int ki = curv.Keys.IndexOf(gKey);
					double hf = 1.0 / proj.Fps;
					// At 30 fps a pointer at 1.27 s gives 38.1 frames, rounded to 38, so 1.2667 s.
					double newT = Math.Round(GTime(m.X) * proj.Fps) / proj.Fps; // snap drag to whole frames
					// Neighbours keep the key at least one frame away, so keys never swap order
					// and IndexOf stays valid; at 30 fps with neighbours at 1.0 and 2.0 s the key
					// moves within 1.033..1.967 s.
					double lo = ki > 0 ? curv.Keys[ki - 1].Time + hf : 0;
					double hi = ki + 1 < curv.Keys.Count ? curv.Keys[ki + 1].Time - hf : CurDuration;
					if (!(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))) // hold Shift while dragging to change only the value
						gKey.Time = Math.Clamp(newT, lo, Math.Max(lo, hi));
					gKey.Value = GVal(m.Y);
					time = gKey.Time; // the playhead follows what you're editing
				}
				break;
			case GDrag.OutHandle:
				if (gKey is not null && gDragNext is not null)
				{
					var k1 = gKey; var k2 = gDragNext;
					MakeBezier(k1, k2);
					// InX and OutX stay within 0..1 so a handle never passes either key in time;
					// the 1e-6 floor avoids dividing by zero when both keys share a time.
					k1.OutX = Math.Clamp((GTime(m.X) - k1.Time) / Math.Max(1e-6, k2.Time - k1.Time), 0, 1);
					double rise = k2.Value - k1.Value;
					// A flat segment has no rise to measure against, so OutY keeps its old value;
					// the clamp allows overshoot, e.g. values 0 to 10 with the pointer at 25 give
					// OutY 2.5.
					if (Math.Abs(rise) > 1e-9) k1.OutY = Math.Clamp((GVal(m.Y) - k1.Value) / rise, -4, 5);
				}
				break;
			case GDrag.InHandle:
				if (gKey is not null && gDragPrev is not null)
				{
					var k1 = gDragPrev; var k2 = gKey;
					MakeBezier(k1, k2);
					// The in handle is measured from the segment's start key k1, the same way
					// DrawGraph places it.
					k2.InX = Math.Clamp((GTime(m.X) - k1.Time) / Math.Max(1e-6, k2.Time - k1.Time), 0, 1);
					double rise = k2.Value - k1.Value;
					if (Math.Abs(rise) > 1e-9) k2.InY = Math.Clamp((GVal(m.Y) - k1.Value) / rise, -4, 5);
				}
				break;
		}
		UpdatePreview();
		UpdateTimeLabel();
		DrawGraph();
	}
	private void Graph_Up(object sender, MouseButtonEventArgs e)
	{
		if (gDrag == GDrag.None) return;
		// A scrub changes only the playhead, so it takes no AfterEdit and makes no undo step.
		bool changedKey = gDrag != GDrag.Scrub;
		gDrag = GDrag.None; gDragPrev = gDragNext = null;
		graph!.ReleaseMouseCapture();
		if (changedKey) AfterEdit();
	}

	private static string InterpName(KeyInterp k) => k switch
	{
		KeyInterp.Linear => "Linear",
		KeyInterp.Ease => "Easy Ease",
		KeyInterp.Hold => "Hold",
		KeyInterp.Bezier => "Bezier",
		_ => AnimProp.Smooth ? "Auto (eased)" : "Auto (linear)",
	};

	/// <summary>
	/// Half a frame, e.g. 1/60 s at 30 fps, the window within which KeyNear finds a key by time.
	/// </summary>
	private double Tol => 0.5 / proj.Fps;

	/// <summary>Press on the graph: double-click adds a key; otherwise grab a bezier handle, a key, or scrub on empty space.</summary>
	private void Graph_Down(object sender, MouseButtonEventArgs e)
	{
		FocusEditor(); // a click in the canvas hands keys to the curve editor
		var curv = GraphCurrent(out _, out _);
		var m = e.GetPosition(graph);
		if (curv is null) return;

		// double-click adds a keyframe at the clicked time
		if (e.ClickCount == 2)
		{
			double td = Math.Clamp(Math.Round(GTime(m.X) * proj.Fps) / proj.Fps, 0, CurDuration); // snap add to whole frames
			// On an empty curve the key takes the clicked height; otherwise it takes the curve's
			// current value, so adding a key leaves the shape at that time unchanged.
			double vd = curv.Keys.Count == 0 ? GVal(m.Y) : curv.ValueAt(td);
			curv.SetKey(td, vd, Tol);
			gKey = curv.KeyNear(td, Tol);
			AfterEdit();
			Status("Added a keyframe at " + Fmt(Math.Round(td, 2)) + " s");
			return;
		}
		// bezier handles of the selected key (checked before the key dots, so they grab first)
		if (gKey is not null)
		{
			int ki = curv.Keys.IndexOf(gKey);
			if (ki >= 0 && ki + 1 < curv.Keys.Count && gKey.Interp != KeyInterp.Hold)
			{
				var nk = curv.Keys[ki + 1];
				var (ox, oy) = SegHandles(gKey, nk, out _);
				if (Near(m, GX(gKey.Time + ox * (nk.Time - gKey.Time)), GY(gKey.Value + oy * (nk.Value - gKey.Value))))
				{ gDrag = GDrag.OutHandle; gDragNext = nk; graph!.CaptureMouse(); return; }
			}
			if (ki > 0 && curv.Keys[ki - 1].Interp != KeyInterp.Hold)
			{
				var pk = curv.Keys[ki - 1];
				var (_, _, ix, iy) = SegHandlesFull(pk, gKey);
				if (Near(m, GX(pk.Time + ix * (gKey.Time - pk.Time)), GY(pk.Value + iy * (gKey.Value - pk.Value))))
				{ gDrag = GDrag.InHandle; gDragPrev = pk; graph!.CaptureMouse(); return; }
			}
		}
		// a keyframe dot
		var hit = curv.Keys.LastOrDefault(k => Near(m, GX(k.Time), GY(k.Value)));
		if (hit is not null) {
			gKey = hit; gDrag = GDrag.Key;
			graph!.CaptureMouse();
			SetTime(hit.Time, false);
			return;
		}
		// empty space: deselect, and scrub
		gKey = null; gDrag = GDrag.Scrub; graph!.CaptureMouse();
		SetTime(GTime(m.X), false);
	}

	/// <summary>Right click a key to pick its interpolation.</summary>
	private void Graph_Right(object sender, MouseButtonEventArgs e)
	{
		var curv = GraphCurrent(out _, out _);
		if (curv is null) return;
		var m = e.GetPosition(graph);
		var key = curv.Keys.LastOrDefault(k => Near(m, GX(k.Time), GY(k.Value)));
		if (key is null) return;
		gKey = key; // it picks (pale fill) so you know what the menu acts on
		DrawGraph();
		var menu = new ContextMenu();
		void Item(string header, string gesture, Action act)
		{
			var mi = new MenuItem { Header = header, InputGestureText = gesture };
			mi.Click += (_, _) => act();
			menu.Items.Add(mi);
		}
		Item("Easy Ease", "F9", () => GraphEase(true, true));
		Item("Ease In", "", () => GraphEase(true, false));
		Item("Ease Out", "", () => GraphEase(false, true));
		Item("Linear", "Shift+F9", () => GraphInterp(KeyInterp.Linear));
		Item("Hold", "Ctrl+Alt+H", () => GraphInterp(KeyInterp.Hold));
		menu.Items.Add(new Separator());
		Item("Delete keyframe", "Delete", () => GraphDeleteKey());
		menu.IsOpen = true;
		e.Handled = true;
	}

	/// <summary>Delete the selected graph key; removing the last one keeps its value as the base value. Returns true if a key was removed.</summary>
	private bool GraphDeleteKey()
	{
		if (!graphOn || gKey is null) return false;
		var curv = GraphCurrent(out _, out _);
		if (curv is null || !curv.Keys.Contains(gKey)) return false;
		// Removing the only key keeps its value as Base, so the property holds what it showed.
		if (curv.Keys.Count == 1) curv.Base = gKey.Value;
		curv.Keys.Remove(gKey);
		gKey = null;
		AfterEdit();
		Status("Deleted the keyframe (Ctrl+Z to undo)");
		return true;
	}

	/// <summary>Easing on the selected key: flat handles with one-third influence.</summary>
	private void GraphEase(bool easeIn, bool easeOut)
	{
		var curv = GraphCurrent(out _, out _);
		if (curv is null || gKey is null) { Status("Click a keyframe in the graph first."); return; }
		int i = curv.Keys.IndexOf(gKey);
		if (easeIn && i > 0)
		{
			// InY 1 at two thirds gives a flat arrival with one-third influence.
			var pk = curv.Keys[i - 1]; MakeBezier(pk, gKey); gKey.InX = 2.0 / 3; gKey.InY = 1;
		}
		if (easeOut && i + 1 < curv.Keys.Count)
		{
			// OutY 0 at one third gives a flat departure.
			var nk = curv.Keys[i + 1]; MakeBezier(gKey, nk); gKey.OutX = 1.0 / 3; gKey.OutY = 0;
		}
		AfterEdit();
		Status(easeIn && easeOut ? "Easy Ease" : easeIn ? "Ease In" : "Ease Out");
	}

	/// <summary>Linear / Hold for the selected key (the mode governs the segment it starts).</summary>
	private void GraphInterp(KeyInterp mode)
	{
		var curv = GraphCurrent(out _, out _);
		if (curv is null || gKey is null) { Status("Click a keyframe in the graph first."); return; }
		gKey.Interp = mode;
		int i = curv.Keys.IndexOf(gKey);
		// Only the incoming handle of a Bezier segment ending here is reset to thirds; the out
		// handles stay stored but are ignored once the mode is Linear.
		if (mode != KeyInterp.Hold && i > 0 && curv.Keys[i - 1].Interp == KeyInterp.Bezier && mode == KeyInterp.Linear)
		{ gKey.InX = 2.0 / 3; gKey.InY = 2.0 / 3; }    // straighten the incoming tangent
		AfterEdit();
		Status(InterpName(mode) + " keyframe");
	}
}
