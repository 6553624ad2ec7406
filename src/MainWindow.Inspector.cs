/*
 * Builds, in code, the right-hand properties panel for the selected layer and the clickable
 * entries of the effects-and-presets list, and applies their edits to the layer's effect list.
 * RefreshProps empties PropPanel and resets the shared fields rowTarget, sectionTarget and
 * rowMargin. It then writes a header and calls Section before each group, which points rowTarget
 * at a fresh body so that later Row calls land inside that section. Text fields commit through Box
 * when Enter is pressed or focus is lost, then call UpdatePreview or AfterEdit. Collapsed sections
 * are kept in collapsedSections, so they stay collapsed when the panel is rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MotionStudio;

public partial class MainWindow
{
    // ================================================================
    // EFFECTS & PRESETS
    // ================================================================

    Button BrowserItem(string name, string? badge, string tip, Action click)
    {
        // The badge is docked right before the name is added, so the name, as the DockPanel's last
        // child, fills the remaining width and trims with an ellipsis instead of pushing the badge
        // out.
        var p = new DockPanel { Margin = new Thickness(24, 0, 0, 0) };
        // A null badge adds no badge element; only the name is shown.
        if (badge != null)
        {
            var b = new TextBlock { Text = badge, FontSize = 9, Foreground = Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 };
            DockPanel.SetDock(b, Dock.Right);
            p.Children.Add(b);
        }
        p.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var btn = new Button
        {
            Style = (Style)FindResource("ListButton"), Content = p, ToolTip = tip,
            Padding = new Thickness(8, 4, 8, 4)
        };
        btn.Click += (_, _) => click();
        return btn;
    }

    void AddEffect(EffectType type)
    {
        if (selected == null) { Status("Select a layer first, then add an effect."); return; }
        // Each call appends a new instance to the end of the stack, so adding the same effect type
        // twice gives two separate effects.
        selected.Effects.Add(EffectInstance.Create(type));
        Status("Added " + EffectCatalog.DisplayName(type) + " to " + selected.Name);
        AfterEdit();
        // The model check runs after the effect is already added and AfterEdit has run, so the
        // effect exists even before the model is ready.
        if (EffectCatalog.Info(type).Category == "AI") EnsureAiModel();
    }

    void ApplyPreset(FxPreset preset)
    {
        if (selected == null) { Status("Select a layer first, then apply a preset."); return; }
        // The effects from Build are appended in their own order after any effects the layer
        // already has.
        selected.Effects.AddRange(preset.Build());
        Status($"Applied preset \"{preset.Name}\" to {selected.Name}");
        AfterEdit();
    }

    void MoveEffect(Layer l, int index, int delta)
    {
        // Delta is the offset, e.g. index 2 and delta -1 give to = 1, and the two effects swap.
        // Moving the first effect up gives -1 and returns without calling AfterEdit.
        int to = index + delta;
        if (to < 0 || to >= l.Effects.Count) return;
        (l.Effects[index], l.Effects[to]) = (l.Effects[to], l.Effects[index]);
        AfterEdit();
    }

    // ================================================================
    // PROPERTIES — widgets
    // ================================================================

    // A cell that only commits when you press Enter or leave it, and always reverts on Esc.
    TextBox Box(string val, Action<string> commit, double width = 90)
    {
        // A width of double.NaN, as callers pass, lets the box stretch to its column.
        var tb = new TextBox { Text = val, Width = width, Margin = new Thickness(0, 1, 4, 1) };
        // This runs on every focus loss, even when the text is unchanged, so commit handlers must
        // cope with getting the same value again.
        tb.LostKeyboardFocus += (_, _) => commit(tb.Text);
        tb.KeyDown += (_, e) =>
        {
            // Enter does not call commit itself; clearing focus raises LostKeyboardFocus, which
            // commits.
            if (e.Key == Key.Return) { Keyboard.ClearFocus(); e.Handled = true; }
            // The text is restored before focus is cleared, so the commit that follows receives
            // the original value.
            if (e.Key == Key.Escape) { tb.Text = val; Keyboard.ClearFocus(); e.Handled = true; }
        };
        return tb;
    }

    // A section header that collapses its rows when clicked.
    void Section(string title, UIElement? right = null)
    {
        // Only the part before " (" is used as the key, e.g. "Effects (3)" gives "Effects", so a
        // section stays collapsed when its count changes.
        string key = title.Split(" (")[0];
        bool collapsed = collapsedSections.Contains(key);
        var header = new DockPanel { Margin = new Thickness(8, 14, 10, 4) };
        if (right != null) { DockPanel.SetDock(right, Dock.Right); header.Children.Add(right); }
        var hp = new StackPanel { Orientation = Orientation.Horizontal };
        var chev = Glyph(collapsed ? "\uE76C" : "\uE70D", 8, Res("FgDim"));
        chev.Width = 14;
        hp.Children.Add(chev);
        hp.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Style = (Style)FindResource("Caption"), Margin = new Thickness(4, 0, 0, 0) });
        var hb = new Button
        {
            Style = (Style)FindResource("IconButton"), Content = hp, HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4, 3, 8, 3), ToolTip = collapsed ? "Expand" : "Collapse"
        };
        hb.Click += (_, _) =>
        {
            // Remove returns false when the key is absent, so one call toggles the state either
            // way.
            if (!collapsedSections.Remove(key)) collapsedSections.Add(key);
            // The whole panel is rebuilt rather than the body being shown or hidden, so the
            // chevron and tooltip are recreated for the new state.
            RefreshProps();
        };
        header.Children.Add(hb);
        PropPanel.Children.Add(header);
        PropPanel.Children.Add(new Border { Height = 1, Background = Res("Line"), Margin = new Thickness(14, 0, 12, 4), Opacity = 0.6 });
        var body = new StackPanel();
        // A collapsed section still gets a body and makes it the row target, so its rows are built
        // into a panel that is never attached and so never shown.
        if (!collapsed) PropPanel.Children.Add(body);
        rowTarget = sectionTarget = body;
    }

    TextBlock Label(string text) =>
        new()
        {
            Text = text, Foreground = Res("FgDim"), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

    void Row(string label, UIElement el) => Row(Label(label), el);

    void Row(FrameworkElement label, UIElement el)
    {
        // rowMargin is the field set by RefreshProps, so every row in one rebuild shares the same
        // margin.
        var g = new Grid { Margin = rowMargin };
        // The label column is a fixed 96 px wide; the second column takes the rest of the width.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(el, 1);
        g.Children.Add(label);
        g.Children.Add(el);
        // The row goes wherever rowTarget points, which is PropPanel itself until Section is
        // called.
        rowTarget.Children.Add(g);
    }

    // A colour shown as a swatch you can open, next to a hex field. Also accepts names.
    UIElement ColorField(string hex, Action<string> commit)
    {
        var p = new DockPanel();
        var swatch = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(4),
            BorderBrush = Res("Line"), BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Hex(hex)), Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Colors are #AARRGGBB or #RRGGBB, or a name like Red"
        };
        DockPanel.SetDock(swatch, Dock.Left);
        p.Children.Add(swatch);
        p.Children.Add(Box(hex, v =>
        {
            try
            {
                // ColorConverter accepts #RRGGBB, #AARRGGBB or a colour name and throws on
                // anything else. In that case only the status message is shown, commit is not
                // called, and the swatch keeps its old colour while the box keeps the bad text.
                var c = (Color)ColorConverter.ConvertFromString(v);
                swatch.Background = new SolidColorBrush(c);
                commit(v);
            }
            catch { Status("Not a valid color: " + v); }
        }, double.NaN));
        return p;
    }

    // A label you can drag left or right to change the number behind it.
    // Hold Shift for speed, Ctrl for fine control.
    FrameworkElement ScrubLabel(string text, bool animated, Func<double> get, Action<double> live, double step)
    {
        // Animated values draw their label in the "Key" brush; the press colour is restored to
        // this brush on release.
        var normal = animated ? Res("Key") : Res("FgDim");
        var tb = new TextBlock
        {
            Text = text, Foreground = normal, VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.SizeWE, Background = Brushes.Transparent,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = (animated ? "Animated. " : "") + "Drag left/right to change · Shift = faster · Ctrl = finer"
        };
        // This drag state lives in locals captured by the handlers, so each label keeps its own.
        bool down = false, moved = false;
        double startX = 0, startV = 0;
        tb.MouseLeftButtonDown += (_, e) =>
        {
            down = true; moved = false;
            // The start value is read once at press, so each move sets startV plus the whole
            // distance dragged, and rounding does not build up over many moves.
            startX = e.GetPosition(this).X; startV = get();
            // Capturing the mouse keeps move and release events coming while the pointer is off
            // the label.
            tb.CaptureMouse(); tb.Foreground = Res("Accent");
            e.Handled = true;
        };
        tb.MouseMove += (_, e) =>
        {
            if (!down) return;
            double dx = e.GetPosition(this).X - startX;
            // Moves of under one pixel are ignored, so a plain click leaves moved false and
            // records no edit.
            if (Math.Abs(dx) < 1) return;
            moved = true;
            // Shift wins over Ctrl. With step 0.5 and a drag of 23 px, the change is 115 with
            // Shift, 11.5 with no key and 1.15 with Ctrl.
            double mult = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10
                        : Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1 : 1;
            // live gets the absolute new value on every move, not an increment.
            live(startV + Math.Round(dx) * step * mult);
        };
        tb.MouseLeftButtonUp += (_, _) =>
        {
            if (!down) return;
            down = false;
            tb.ReleaseMouseCapture();
            tb.Foreground = normal;
            if (moved) AfterEdit();            // one history step, not one per pixel
        };
        return tb;
    }

    // ================================================================
    // PROPERTIES — panel
    // ================================================================

    // Rebuilds the right-hand properties panel for the selected layer.
    void RefreshProps()
    {
        // Both targets point at PropPanel until the first Section, so the header and the
        // multi-select note are added straight to the panel.
        PropPanel.Children.Clear();
        rowTarget = sectionTarget = PropPanel;
        rowMargin = new Thickness(14, 3, 12, 3);

        var l = selected;
        // With no layer, only a placeholder is shown and no sections are built.
        if (l == null)
        {
            var ph = new StackPanel { Margin = new Thickness(20, 60, 20, 0), HorizontalAlignment = HorizontalAlignment.Center };
            ph.Children.Add(Glyph("\uE8B3", 30, Res("FgDim")));
            ph.Children.Add(new TextBlock { Text = "No layer selected", FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 4) });
            ph.Children.Add(new TextBlock { Text = "Click a layer in the timeline to edit its properties and effects.", Foreground = Res("FgDim"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            PropPanel.Children.Add(ph);
            return;
        }

        // ---- type pill + identity ----
        var col = TypeColor(l.Type);
        var head = new DockPanel { Margin = new Thickness(14, 14, 12, 2) };
        var pill = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(6), Background = B(col, 50), Margin = new Thickness(0, 0, 10, 0) };
        // The pill shows the first letter of the layer type's enum name, e.g. Text gives "T".
        pill.Child = new TextBlock { Text = l.Type.ToString().Substring(0, 1), Foreground = B(col, 255), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(pill, Dock.Left);
        head.Children.Add(pill);
        // The panel is rebuilt after the toggle so the eye icon and tooltip show the new state.
        var vis = IconBtn(l.Visible ? "\uE890" : "\uED1A", "", () => { ToggleVisible(l); RefreshProps(); }, 13);
        vis.ToolTip = CmdTip("Show / hide", l.Visible ? "The layer is visible. Click to hide it." : "The layer is hidden. Click to show it.");
        DockPanel.SetDock(vis, Dock.Right);
        head.Children.Add(vis);
        var idp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        idp.Children.Add(new TextBlock { Text = l.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        idp.Children.Add(new TextBlock { Text = $"{l.Type} layer · {l.Effects.Count} effect{(l.Effects.Count == 1 ? "" : "s")}", Foreground = Res("FgDim"), FontSize = 11 });
        head.Children.Add(idp);
        PropPanel.Children.Add(head);

        // The note appears only when more than one layer is selected; every field below still
        // edits only the primary selection, l.
        var sel = SelectedLayers();
        if (sel.Count > 1)
        {
            var multiNote = new Border
            {
                Margin = new Thickness(14, 10, 12, 0), Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(40, 91, 140, 255)), BorderBrush = Res("Accent"), BorderThickness = new Thickness(1)
            };
            var mp = new DockPanel();
            var precompose = new Button
            {
                Content = "Pre-compose", Style = (Style)FindResource("AccentButton"),
                Padding = new Thickness(8, 2, 8, 2), ToolTip = CmdTip("Pre-compose", null)
            };
            precompose.Click += (_, _) => Precompose();
            DockPanel.SetDock(precompose, Dock.Right);
            mp.Children.Add(precompose);
            mp.Children.Add(new TextBlock { Text = $"{sel.Count} layers selected. Editing below applies to \"{l.Name}\".", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5 });
            multiNote.Child = mp;
            PropPanel.Children.Add(multiNote);
        }

        // ---- layer ----
        Section("Layer", null);
        SwitchRows(l);
        // Blank or whitespace-only names are ignored; other names are trimmed before they are
        // stored.
        Row("Name", Box(l.Name, v => { if (!string.IsNullOrWhiteSpace(v)) { l.Name = v.Trim(); RefreshTimeline(); UpdateBreadcrumbs(); } }, double.NaN));
        // Camera and light layers stop here, so they get no timing, transform or effects sections.
        if (l.Type is LayerType.Camera or LayerType.Light)
        {
            CameraLightRows(l);
            return;
        }
        if (l.Type == LayerType.Comp)
        {
            // Open the composition to work inside it; "Release" puts its layers back where it sits.
            var compRow = new StackPanel { Orientation = Orientation.Horizontal };
            compRow.Children.Add(new TextBlock { Text = $"{l.Children.Count} layer{(l.Children.Count == 1 ? "" : "s")}", Foreground = Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            var openBtn = new Button { Content = "Open", Padding = new Thickness(10, 2, 10, 2), ToolTip = CmdTip("Open composition", "Edit the layers inside. Or double-click its bar.") };
            openBtn.Click += (_, _) => EnterComp(l);
            var releaseBtn = new Button { Content = "Release", Padding = new Thickness(10, 2, 10, 2), ToolTip = CmdTip("Release composition", "Put the layers back where the composition is.") };
            releaseBtn.Click += (_, _) => ReleaseComp();
            compRow.Children.Add(openBtn);
            compRow.Children.Add(releaseBtn);
            Row("Contents", compRow);
        }
        if (l.Type == LayerType.Text)
        {
            // Several lines of copy want the width of the panel, not a 90px box.
            Row("Text", Box(l.Text, v => { l.Text = v; UpdatePreview(); }, double.NaN));
            // Text font size is stored in Height and is never set below 1.
            Row("Font size", Box(Fmt(l.Height), v => { if (Num(v, out double x)) { l.Height = Math.Max(1, x); UpdatePreview(); } }, 74));
        }
        ExtraLayerRows(l);
        ShapeRows(l);
        if (l.Type is LayerType.Solid or LayerType.Ellipse)
        {
            var size = new StackPanel { Orientation = Orientation.Horizontal };
            // Text that does not parse is ignored. Width and height both have a floor of 1.
            size.Children.Add(Box(Fmt(l.Width), v => { if (Num(v, out double x)) { l.Width = Math.Max(1, x); UpdatePreview(); } }, 74));
            size.Children.Add(new TextBlock { Text = "×", Foreground = Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) });
            size.Children.Add(Box(Fmt(l.Height), v => { if (Num(v, out double x)) { l.Height = Math.Max(1, x); UpdatePreview(); } }, 74));
            Row("Size", size);
        }
        // Every type except video, image and composition gets a colour field; gradients label it
        // as their start colour.
        if (l.Type is not LayerType.Video and not LayerType.Image and not LayerType.Comp)
            Row(l.Type == LayerType.Gradient ? "Start color" : "Color", ColorField(l.ColorHex, v => { l.ColorHex = v; UpdatePreview(); }));

        // ---- timing ----
        Section("Timing");
        var timing = new StackPanel { Orientation = Orientation.Horizontal };
        timing.Children.Add(Box(Fmt(l.InPoint), v =>
        {
            if (!Num(v, out double x)) return;
            // The in point stays between 0 and 0.05 s before the out point, e.g. with Out = 4,
            // typing 5 gives 3.95 and typing -1 gives 0.
            l.InPoint = Math.Clamp(x, 0, l.OutPoint - 0.05);
            AfterEdit();
        }, 74));
        timing.Children.Add(new TextBlock { Text = "→", Foreground = Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) });
        // A video can't run past the end of its own footage.
        timing.Children.Add(Box(Fmt(l.OutPoint), v =>
        {
            if (!Num(v, out double x)) return;
            // For video, the end of the footage is the in point plus frames divided by source fps,
            // e.g. In 2, 120 frames at 30 fps gives 6. Other types use 1e9, which sets no real
            // limit.
            double assetOut = l.Type == LayerType.Video ? l.InPoint + l.FrameCount / l.SourceFps : 1e9;
            // Math.Max keeps the upper bound at least at the lower one, so Clamp never gets min
            // above max. With a limit of 6, typing 10 gives 6 and typing 1 gives 2.05.
            l.OutPoint = Math.Clamp(x, l.InPoint + 0.05, Math.Max(assetOut, l.InPoint + 0.05));
            AfterEdit();
        }, 74));
        timing.Children.Add(new TextBlock { Text = "sec", Foreground = Res("FgDim"), VerticalAlignment = VerticalAlignment.Center });
        Row("In → Out", timing);

        // ---- transform ----
        Section("Transform");
        foreach (var anim in AnimNames)
            AnimRow(anim, l.Props[anim], anim == "Opacity" ? new ParamDef(anim, 100, 1, 0, 100) : null);
        ThreeDRows(l);
        // The reveal row appears only when the text layer's Props already contain a "Text Reveal"
        // entry.
        if (l.Type == LayerType.Text && l.Props.TryGetValue("Text Reveal", out var reveal))
            AnimRow("Text Reveal", reveal, new ParamDef("Text Reveal", 100, 1, 0, 100));

        // ---- effects ----
        var addBtn = new Button { Style = (Style)FindResource("IconButton"), Foreground = Res("Accent"), Padding = new Thickness(6, 2, 6, 2) };
        var addContent = new StackPanel { Orientation = Orientation.Horizontal };
        addContent.Children.Add(Glyph("\uE710", 10, null));
        addContent.Children.Add(new TextBlock { Text = "Add effect", Margin = new Thickness(6, 0, 0, 0) });
        addBtn.Content = addContent;
        addBtn.ToolTip = Tip("Add effect", [], "Pick an effect or preset by category.");
        addBtn.Click += (_, _) =>
        {
            // A new menu is built on each click, so its entries come from the current state of
            // FillEffectMenu.
            var m = new ContextMenu { PlacementTarget = addBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            FillEffectMenu(m, false);
            m.IsOpen = true;
        };
        // The count in the title does not affect collapsing, because Section keys on the text
        // before " (".
        Section($"Effects ({l.Effects.Count})", addBtn);

        if (l.Effects.Count == 0)
        {
            var hint = new Border
            {
                Margin = new Thickness(14, 2, 12, 0), Padding = new Thickness(12), CornerRadius = new CornerRadius(6),
                BorderBrush = Res("Line"), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = "No effects yet. Pick one from Effects & Presets on the left, or use Add effect.", Foreground = Res("FgDim"), TextWrapping = TextWrapping.Wrap }
            };
            // After Section, sectionTarget is the same body as rowTarget, so in a collapsed
            // section the hint is not shown either.
            sectionTarget.Children.Add(hint);
        }
        // Blocks are built by index in stack order; each block gets the layer and its position.
        for (int i = 0; i < l.Effects.Count; i++)
            EffectBlock(l, i);
    }
}
