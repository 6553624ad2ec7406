// MainWindow.Timeline - the timeline panel: ruler, layer rows, clips, markers, keyframe rows and the playhead
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MotionStudio;

public partial class MainWindow
{
	// Rebuilds the timeline canvas, sized to at least fill the visible viewport
	private void RefreshTimeline()
	{
		NormalizeSelection();
		// Graph mode draws the canvas itself and returns before the clear, so none of the layer
		// rows are built.
		if (graphOn) { DrawGraph(); return; }
		Tl.Children.Clear();
		// Layers that run past the composition's end widen the field. DefaultIfEmpty keeps Max
		// from throwing when there are no layers.
		double maxEnd = Math.Max(CurDuration, Cur.Select(l => l.OutPoint).DefaultIfEmpty(0).Max());
		// Size the scrollable field to the viewport so the left bar area (work area tint,
		// markers, layer clips) always spans the whole pane, even with few layers.
		double width  = Math.Max(LabelW + maxEnd * pps + 80, Math.Max(TlScroll.ViewportWidth, TlScroll.ActualWidth - 12));
		// One spare row below the last layer, and never shorter than 150 px.
		double height = Math.Max(RulerH + Cur.Count * RowH + RowH, Math.Max(150, Math.Max(TlScroll.ViewportHeight, TlScroll.ActualHeight - 12)));
		Tl.Width = width; Tl.Height = height;
		var fg = Res("Fg"); var dim = Res("FgDim"); var line = Res("Line");
		// Everything past the composition's end reads as a step darker
		double outX = LabelW + CurDuration * pps;

		// Zebra striping and the selected-rows tint go down first, so they sit behind the rulers and edges
		for (int i = 0; i < Cur.Count; i++)
		{
			double y = RulerH + i * RowH;
			if (i % 2 == 1)
				Put(new Rectangle { Width = width, Height = RowH, Fill = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)), IsHitTestVisible = false }, 0, y);
			if (IsSelected(Cur[i]))
				Put(new Rectangle { Width = width, Height = RowH, Fill = new SolidColorBrush(Color.FromArgb(38, 0x5B, 0x8C, 0xFF)), IsHitTestVisible = false }, 0, y);
		}
		// Under-cursor row feedback: one rectangle per refresh, repositioned by SetHoverRow()
		// instead of allocating a brush per move
		hoverRect = new Rectangle { Width = width, Height = RowH, Fill = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255)),
			IsHitTestVisible = false, Visibility = Visibility.Collapsed };
		Put(hoverRect, 0, RulerH);
		// The old hover rectangle was cleared with the canvas. Setting hoverRow to -2 first makes
		// the call see a change, so the previous row is applied to the new rectangle.
		int prevHover = hoverRow; hoverRow = -2; SetHoverRow(prevHover);
		// End-of-work shading over the area past the composition's last frame
		if (outX < width) Put(new Rectangle { Width = width - outX, Height = height, Fill = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)), IsHitTestVisible = false }, outX, 0);

		// --- Work area: the span outside it is tinted darker
		if (HasWorkArea)
		{
			// Both tints start at RulerH so the ruler band itself is never darkened.
			double wax = LabelW + WorkStart * pps, wbx = LabelW + WorkEnd * pps;
			var wt = new SolidColorBrush(Color.FromArgb(55, 0, 0, 0));
			if (wax > LabelW) Put(new Rectangle { Width = wax - LabelW, Height = height - RulerH, Fill = wt, IsHitTestVisible = false }, LabelW, RulerH);
			// The tint after the work area stops at outX, where the end-of-work shading already
			// takes over.
			if (wbx < outX) Put(new Rectangle { Width = outX - wbx, Height = height - RulerH, Fill = wt, IsHitTestVisible = false }, wbx, RulerH);
		}
		// --- Markers: fine full-height dashed guides behind everything, shown at the top level only
		if (compPath.Count == 0) foreach (var mk in proj.Markers)
		{
			// The line is drawn at x = 0 and placed by Put, so only its left offset carries the
			// marker time.
			Put(new Line { X1 = 0, X2 = 0, Y1 = RulerH, Y2 = height, Stroke = new SolidColorBrush(Color.FromArgb(70, 0x22, 0xD3, 0xEE)),
				StrokeDashArray = new DoubleCollection { 3, 3 }, IsHitTestVisible = false }, LabelW + mk.Time * pps, 0);
		}

		for (int i = 0; i < Cur.Count; i++)
		{
			var l = Cur[i]; bool sel = IsSelected(l);
			double y = RulerH + i * RowH;
			var col = LayerColor(l);

			// A layer with a matte renders with the one above as its mask, so the layer above
			// paints nothing itself - dim its name and mark its header
			bool used = i + 1 < Cur.Count && Cur[i + 1].Matte != MatteMode.None;

			// Header: a fixed, opaque track head with active state and color at its edge
			var head = new Rectangle { Width = LabelW, Height = RowH, Fill = sel ? new SolidColorBrush(Color.FromRgb(0x2A, 0x34, 0x4B)) : Res("Panel") };
			Put(head, 0, y);
			if (sel) Put(new Rectangle { Width = 3, Height = RowH, Fill = Res("Accent") }, 0, y);
			// Quick switches right in the track header: eye, solo ring, and a lock
			var eye = Glyph("\uE890", 12, fg); eye.Opacity = l.Visible ? .8 : .18;
			eye.ToolTip = CmdTip("Show / hide", l.Visible ? "Visible. Click to hide." : "Hidden. Click to show."); Put(eye, 9, y + 8);
			var soloSw = new Ellipse { Width = 10, Height = 10, Fill = l.Solo ? Res("Key") : Brushes.Transparent, Stroke = l.Solo ? Res("Key") : dim, StrokeThickness = 1.4, Opacity = l.Solo ? 1 : .55,
				ToolTip = CmdTip("Solo", l.Solo ? "Solo on: only solo layers render." : "Show only this layer (and other solo layers).") };
			Put(soloSw, 32, y + 10);
			var lockSw = Glyph(l.Locked ? "\uE72E" : "\uE785", 11, l.Locked ? Res("Fg") : dim); lockSw.Opacity = l.Locked ? .95 : .35;
			lockSw.ToolTip = CmdTip("Lock", l.Locked ? "Locked. Click to unlock." : "Lock so it can't be moved by accident."); Put(lockSw, 53, y + 8);
			// A little swatch of the label colour, right by the name
			var swatch = new Rectangle { Width = 11, Height = 11, RadiusX = 3, RadiusY = 3, Fill = B(col, 255), ToolTip = "Label: " + LabelNames[Math.Clamp(l.Label, 0, 8)] + " (click to change)" };
			Put(swatch, 73, y + 10);
			// Width right of the name reserves space for the fx and matte pills
			double nameW = 156 - (l.Effects.Count > 0 ? 26 : 0) - (l.Matte != MatteMode.None ? 24 : 0);
			Put(new TextBlock { Text = (used ? "◧ " : "") + l.Name, Width = Math.Max(20, nameW), TextTrimming = TextTrimming.CharacterEllipsis,
				Foreground = l.Visible && !used ? fg : dim, FontStyle = used ? FontStyles.Italic : FontStyles.Normal,
				FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal,
				ToolTip = used ? "Used as the track matte of \"" + Cur[i + 1].Name + "\" (not drawn itself)" : null }, 90, y + 7);

			// Right-side badges (3D, FX, Track Matte) built right-to-left off a running cursor, so
			// any combination lays out cleanly instead of overlapping
			double bx = LabelW - 28;
			if (l.Is3D || l.Type == LayerType.Camera || l.Type == LayerType.Light)
			{
				string tag = l.Type == LayerType.Camera ? "CAM" : l.Type == LayerType.Light ? "LT" : "3D";
				var pill = new Border { Background = new SolidColorBrush(Color.FromArgb(50, 0x81, 0x8C, 0xF8)), CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 1),
					ToolTip = l.Type == LayerType.Camera ? "Camera layer" : l.Type == LayerType.Light ? $"{l.Light} light" : "3D layer (Ctrl+Alt+3)",
					Child = new TextBlock { Text = tag, FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0xA5, 0xB4, 0xFC)) } };
				// The 3D pill is put first but placed left of the fx and matte slots. With both
				// present it lands at LabelW - 76, keeping the right-to-left order the cursor
				// gives the others.
				Put(pill, bx - (l.Effects.Count > 0 ? 24 : 0) - (l.Matte != MatteMode.None ? 24 : 0), y + 8);
			}
			if (l.Effects.Count > 0)
			{
				var fxPill = new Border { Background = new SolidColorBrush(Color.FromArgb(45, 0xFB, 0xBF, 0x24)), CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 1),
					ToolTip = string.Join(", ", l.Effects.Select(f => EffectCatalog.DisplayName(f.Type))),
					Child = new TextBlock { Text = "fx", FontSize = 10.5, FontStyle = FontStyles.Italic, Foreground = Res("Key") } };
				// The cursor moves left only after fx, so the matte pill takes the next slot.
				Put(fxPill, bx, y + 7); bx -= 24;
			}
			if (l.Matte != MatteMode.None)
			{
				var tmPill = new Border { Background = new SolidColorBrush(Color.FromArgb(45, 0x22, 0xD3, 0xEE)), CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 1),
					ToolTip = "Track matte: " + MatteLabel(l.Matte) + " (uses the layer above)",
					Child = new TextBlock { Text = "TM", FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE)) } };
				Put(tmPill, bx, y + 8);
			}

			// Clip: strong color for the selected layer, clearly visible for unselected, greyed for hidden
			// The body carries the layer color (not one global accent). Selected layers get a
			// white outline, locked layers a dashed border
			double cx = LabelW + l.InPoint * pps, cw = Math.Max(3, (l.OutPoint - l.InPoint) * pps);
			// Gradient alphas run top to bottom: selected 230→170, unselected 165→105, hidden
			// 50→35.
			byte a1 = l.Visible ? (sel ? (byte)230 : (byte)165) : (byte)50; byte a2 = l.Visible ? (sel ? (byte)170 : (byte)105) : (byte)35;
			var clip = new Rectangle { Width = cw, Height = 20, RadiusX = 5, RadiusY = 5,
				Fill = new LinearGradientBrush(Color.FromArgb(a1, col.R, col.G, col.B), Color.FromArgb(a2, col.R, col.G, col.B), 90),
				Stroke = sel ? Brushes.White : B(col, 220), StrokeThickness = sel ? 1.5 : 1,
				StrokeDashArray = l.Locked ? new DoubleCollection { 3, 2 } : null };
			// The glow marks only the primary selection, not every selected layer.
			if (sel && l == selected) clip.Effect = new DropShadowEffect { Color = col, BlurRadius = 12, ShadowDepth = 0, Opacity = .8 };
			Put(clip, cx, y + 5);
			// The name appears only when the clip is wider than 40 px, leaving 20 px of the clip's
			// width clear of text.
			if (cw > 40) Put(new TextBlock { Text = (l.Type == LayerType.Comp ? "▣ " : "") + l.Name, Width = cw - 20, FontSize = 11, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false }, cx + 8, y + 8);
			// Right trim handle: a small light gray tab at the clip's end edge
			var handle = new Rectangle { Width = 2, Height = 12, Fill = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)), IsHitTestVisible = false };
			Put(handle, cx + cw - 5, y + 9);

			// Keyframes of every animated property, drawn on the layer's row
			foreach (var prop in l.AllProps()) foreach (var k in prop.Keys)
				{
					// The 4.5 px offsets centre each key mark on its time and on the row's middle.
					Put(KeyShape(k), LabelW + k.Time * pps - 4.5, y + RowH / 2 - 4.5);
				}

			Put(new Rectangle { Width = width, Height = 1, Fill = line, IsHitTestVisible = false }, 0, y + RowH - 1);
		}

		if (Cur.Count == 0)
			Put(new TextBlock { Text = "No layers yet. Use the Add buttons in the toolbar.", Foreground = dim }, 266, 40);

		// Ruler band: the only opaque header in the strip
		Put(new Rectangle { Width = width, Height = RulerH, Fill = Res("Panel2") }, 0, 0);
		Put(new Rectangle { Width = width, Height = 1, Fill = line }, 0, RulerH - 1);
		// The property-column header says what the switches are
		foreach (var (glyph, left, tip) in new[] { ("\uE890", 9.0, "Visible"), ("\uE91F", 31.0, "Solo"), ("\uE72E", 53.0, "Lock") })
		{
			var hg = Glyph(glyph, 10, dim); hg.Opacity = .6; hg.ToolTip = tip; Put(hg, left, 7);
		}
		var hName = new TextBlock { Text = "LAYER NAME", Style = (Style)FindResource("Caption") };
		Put(hName, 90, 6);
		// Tick ruler over the bar field: pick the smallest major step that leaves at least 70px
		// between labels, with four minor ticks in between
		double each = new[] { .1, .25, .5, 1, 2, 5, 10, 30, 60 }.FirstOrDefault(s => s * pps >= 70);
		if (each == 0) each = 60; double minor = each / 5;
		// The epsilon and the inclusive loop carry the ticks to at least maxEnd. An exact
		// multiple, such as 10 s at 0.2 s, still gets one extra tick at 10.2 s.
		int nTicks = (int)Math.Ceiling(maxEnd / minor + .000001);
		for (int i = 0; i <= nTicks; i++)
		{
			// Every fifth minor tick falls on a multiple of the major step, so labels sit on round
			// times.
			double st = i * minor, sx = LabelW + st * pps; bool major = i % 5 == 0;
			Put(new Line { X1 = 0, X2 = 0, Y1 = major ? 11 : 19, Y2 = 27, Stroke = major ? dim : line, IsHitTestVisible = false }, sx, 0);
			if (major) Put(new TextBlock { Text = RulerLabel(st), FontSize = 10.5, Foreground = dim, IsHitTestVisible = false }, sx + 4, 6);
		}
		// Work area bar along the top of the ruler; bright when a work area is set
		if (compPath.Count == 0)
		{
			// The bar is drawn even without a work area, just dimmer, and is never narrower than 2
			// px.
			double axA = LabelW + WorkStart * pps, axB = LabelW + WorkEnd * pps;
			Put(new Border { Width = Math.Max(2, axB - axA), Height = 5, CornerRadius = new CornerRadius(2),
				Background = new SolidColorBrush(HasWorkArea ? Color.FromArgb(200, 0x5B, 0x8C, 0xFF) : Color.FromArgb(60, 255, 255, 255)),
				ToolTip = $"Work area {WorkStart:0.00}s → {WorkEnd:0.00}s  (B / N set start / end, Ctrl+Alt+B resets)" }, axA, 1);
		}
		// Composition markers: little cyan flags on the ruler with their names
		if (compPath.Count == 0) foreach (var mk in proj.Markers)
		{
			double mX = LabelW + mk.Time * pps;
			Put(new Polygon { Points = new PointCollection { new Point(-5, 0), new Point(5, 0), new Point(5, 7), new Point(0, 11), new Point(-5, 7) },
				Fill = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE)), ToolTip = $"Marker {mk.Name} at {mk.Time:0.00}s (M at this time removes it)" }, mX, 16);
			Put(new TextBlock { Text = mk.Name, FontSize = 8.5, Foreground = new SolidColorBrush(Color.FromRgb(0x0E, 0x2A, 0x33)), FontWeight = FontWeights.Bold,
				IsHitTestVisible = false }, mX - (mk.Name.Length > 1 ? 4.5 : 2.5), 15.5);
		}

		// Divider between the property column and the bar field
		var divider = new Rectangle { Width = 1, Height = height, Fill = line, IsHitTestVisible = false };
		Put(divider, LabelW, 0);

		// Crisp warm playhead with a small top caret
		double x = LabelW + time * pps;
		var warm = Res("Playhead");
		var playheadGlow = new DropShadowEffect { Color = Color.FromRgb(0xF4, 0x3F, 0x5E), BlurRadius = 8, ShadowDepth = 0, Opacity = .9 };
		var playheadLine = new Rectangle { Width = 1.5, Height = height - RulerH + 8, Fill = warm, IsHitTestVisible = false, Effect = playheadGlow };
		// The 0.75 px shift centres the 1.5 px line on the playhead time.
		Put(playheadLine, x - .75, 20);
		var caret = new Polygon { Points = new PointCollection { new Point(-6, 0), new Point(6, 0), new Point(6, 9), new Point(0, 15), new Point(-6, 9) },
			Fill = warm, IsHitTestVisible = false };
		Put(caret, x, 6);

		// Outlines for the chosen keys, kept live across timeline refreshes
		DrawSelection();
	}

	/// <summary>
	/// Any value not listed reads as "None".
	/// </summary>
	private static string MatteLabel(MatteMode m) => m switch { MatteMode.Alpha => "Alpha", MatteMode.AlphaInverted => "Alpha inverted", MatteMode.Luma => "Luma", MatteMode.LumaInverted => "Luma inverted", _ => "None" };

	// Property rows for a layer's switches, label colour and track matte
	private void SwitchRows(Layer l)
	{
		var main = new WrapPanel();
		main.Children.Add(Toggle("Visible", l.Visible, on => l.Visible = on, "H"));
		main.Children.Add(Toggle("Solo", l.Solo, on => l.Solo = on, "S: only solo layers render"));
		main.Children.Add(Toggle("Locked", l.Locked, on => l.Locked = on, "L: can't be dragged"));
		// Cameras and lights get no 3D switch.
		if (l.Type is not LayerType.Camera and not LayerType.Light)
			main.Children.Add(Toggle("3D Layer", l.Is3D, on => l.Is3D = on, "Ctrl+Alt+3: Position Z, X/Y rotation, camera and lights"));
		Row("Switches", main);

		var swatches = new WrapPanel();
		// Nine swatches, one per LabelColors entry.
		for (int i = 0; i < 9; i++)
		{
			// The handler needs its own copy of the index; capturing the loop variable would leave
			// every swatch setting 9.
			int idx = i;
			// Entry 0 has no colour in the table, so it shows the layer type's colour instead.
			var c = i == 0 ? TypeColor(l.Type) : Hex(LabelColors[idx]);
			var swatch = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(c),
				BorderBrush = l.Label == idx ? Brushes.White : Brushes.Transparent, BorderThickness = new Thickness(2),
				Margin = new Thickness(0, 2, 5, 2), Cursor = Cursors.Hand, ToolTip = idx == 0 ? "By layer type" : LabelNames[idx] };
			swatch.MouseLeftButtonUp += (s, e) => SetLabel(idx);
			swatches.Children.Add(swatch);
		}
		Row("Label", swatches);

		// Track matte: this layer takes its mask from the layer right above (the masking layer)
		int index = Cur.IndexOf(l);
		var matteRow = new WrapPanel();
		foreach (var m in Enum.GetValues<MatteMode>())
		{
			// The topmost layer has no layer above to use as a matte, so only None is enabled for
			// it.
			var b = new Button { Content = m == MatteMode.None ? "None" : MatteLabel(m).Replace("inverted", "inv."),
				Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 1, 3, 1), FontSize = 11.5,
				Style = l.Matte == m ? (Style)FindResource("AccentButton") : (Style)FindResource(typeof(Button)),
				IsEnabled = index > 0 || m == MatteMode.None,
				ToolTip = m switch
				{
					MatteMode.None => "No matte",
					MatteMode.Alpha => "Show this layer only where the layer above is opaque",
					MatteMode.AlphaInverted => "Show this layer only where the layer above is transparent",
					MatteMode.Luma => "Use the brightness of the layer above as the mask",
					_ => "Use the inverted brightness of the layer above as the mask",
				} };
			b.Click += (_, _) => { l.Matte = m; AfterEdit(); };
			matteRow.Children.Add(b);
		}
		Row("Track matte", matteRow);
	}

	// Shape layers (rect / ellipse / star / polygon): a stroke for the outline, and rounded
	// corners for rect shapes and gradient panels
	private void ShapeRows(Layer l)
	{
		if (l.Type is not (LayerType.Solid or LayerType.Gradient or LayerType.Ellipse or LayerType.Polygon)) return;
		var sp = new DockPanel();
		// Unparsable text is ignored and leaves the width unchanged. Valid input is clamped to
		// 0..500.
		var sb = Box(Fmt(l.StrokeWidth), v => { if (Num(v, out var n)) { l.StrokeWidth = Math.Clamp(n, 0, 500); UpdatePreview(); } }, 52);
		sb.ToolTip = "Outline width in pixels (0 = no outline)";
		DockPanel.SetDock(sb, Dock.Right);
		sp.Children.Add(sb);
		sp.Children.Add(ColorField(l.StrokeHex, v => { l.StrokeHex = v; UpdatePreview(); }));
		Row("Stroke", sp);
		if (l.Type is LayerType.Solid or LayerType.Gradient)
			Row("Corner radius", Box(Fmt(l.CornerRadius), v => { if (Num(v, out var n)) { l.CornerRadius = Math.Clamp(n, 0, 5000); UpdatePreview(); } }, 74));
	}

	// Cancel the in-flight render
	private bool cancelRender;
	/// <summary>
	/// This only raises the flag; the render stops wherever its loop checks it.
	/// </summary>
	private void RenderCancel_Click(object sender, RoutedEventArgs e) { cancelRender = true; RenderInfo.Text = "Cancelling…"; }
	private void ShowRenderPanel(string title, string sub)
	{
		// The flag is reset so a cancel from an earlier render doesn't stop this one.
		cancelRender = false;
		RenderTitle.Text = title; RenderSub.Text = sub; RenderInfo.Text = "Starting…";
		RenderFill.Width = 0; RenderThumb.Source = null; RenderPanel.Visibility = Visibility.Visible;
		// The panel fades in from fully transparent every time it opens.
		RenderPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
	}

	// A small on/off switch for the Switches row
	private Button Toggle(string label, bool on, Action<bool> set, string tip)
	{
		var b = new Button { Content = label, Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 1, 3, 1), FontSize = 11.5,
			Style = on ? (Style)FindResource("AccentButton") : (Style)FindResource(typeof(Button)), ToolTip = tip };
		// The click flips the state captured when the button was built. A second click before the
		// rows are rebuilt sets the same value again.
		b.Click += (_, _) => { set(!on); AfterEdit(); };
		return b;
	}

	// The label colour of every selected layer
	private void SetLabel(int index)
	{
		// The colour goes to every selected layer, not only the one whose rows are shown.
		foreach (var l in SelectedLayers()) l.Label = index;
		RefreshTimeline();
		RefreshProps();
		Checkpoint();
	}
}
