/*
 * Builds the main window's command table and the menus made from it, plus the Plugin Manager
 * dialog and the Ease & Flow curve picker. BuildCommands fills the shared cmds list with Cmd
 * records (menu name, header, action, key gestures), clears the six top-level menus, refills them
 * in list order, and then calls FillPluginsMenu. FillPluginsMenu counts the Plugins entries in
 * cmds, so it depends on BuildCommands having run first. Toggling a suite in the Plugin Manager
 * rebuilds the effect menu, the effect browser and the Plugins submenus. Ease & Flow keeps at most
 * one open window in easeFlowWin, and each curve button sends its handles to ApplyEase.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MotionStudio;

/// <summary>MEditor: an animation studio - layers, keyframes, easing</summary>
public partial class MainWindow : Window
{
    // register every command (all discoverable in the menu)
    void BuildCommands()
    {
        // A separator entry has a no-op action and no keys; its "-" header makes IsSeparator true,
        // so the menu loop adds a Separator instead of a MenuItem.
        Cmd Sep(string menu) => new(menu, "-", () => { }, []);
        // The order of this list is the order of the items in each menu. Only the first key pair
        // of an entry is shown as gesture text, so extra pairs such as Redo's Ctrl+Shift+Z or
        // zoom's keypad keys never appear in the menu.
        cmds = new List<Cmd>
        {
            // ---------------------------------------------------------- File
            new("File", "_Home screen", () => ShowHome(), (Key.H, ModifierKeys.Control | ModifierKeys.Shift)),
            Sep("File"),
            new("File", "_New project", () => New_Click(this, new RoutedEventArgs()), (Key.N, ModifierKeys.Control)),
            new("File", "_Open...", () => Open_Click(this, new RoutedEventArgs()), (Key.O, ModifierKeys.Control)),
            new("File", "_Save", () => Save(false), (Key.S, ModifierKeys.Control)),
            new("File", "Save _As...", () => Save(true), (Key.S, ModifierKeys.Control | ModifierKeys.Shift)),
            new("File", "Save a cop_y...", SaveCopy),
            new("File", "_Increment and save", IncrementAndSave, (Key.S, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)),
            new("File", "Show project in _folder", ShowInFolder),
            Sep("File"),
            new("File", "Export _MP4 (needs ffmpeg)...", () => ExportMp4_Click(this, new RoutedEventArgs()), (Key.E, ModifierKeys.Control)),
            new("File", "Export _PNG sequence...", () => ExportPng_Click(this, new RoutedEventArgs()), (Key.E, ModifierKeys.Control | ModifierKeys.Shift)),
            new("File", "Save _frame as PNG...", SaveFrame, (Key.S, ModifierKeys.Control | ModifierKeys.Alt)),
            Sep("File"),
            new("File", "E_xit", Close, (Key.Q, ModifierKeys.Control)),

            // ---------------------------------------------------------- Edit
            new("Edit", "_Undo", Undo, (Key.Z, ModifierKeys.Control)),
            new("Edit", "_Redo", Redo, (Key.Y, ModifierKeys.Control), (Key.Z, ModifierKeys.Control | ModifierKeys.Shift)),
            Sep("Edit"),
            new("Edit", "Cu_t layer", CutLayer, (Key.X, ModifierKeys.Control)),
            new("Edit", "_Copy layer", CopyLayer, (Key.C, ModifierKeys.Control)),
            new("Edit", "_Paste layer", PasteLayer, (Key.V, ModifierKeys.Control)),
            new("Edit", "_Duplicate layer", DuplicateLayer, (Key.D, ModifierKeys.Control)),
            new("Edit", "_Split layer at playhead", SplitLayer, (Key.D, ModifierKeys.Control | ModifierKeys.Shift)),
            new("Edit", "De_lete layer", () => { if (!GraphDeleteKey()) DeleteLayer(); }, (Key.Delete, ModifierKeys.None), (Key.Back, ModifierKeys.None)),
            Sep("Edit"),
            new("Edit", "Keyframes: _Easy Ease", () => SetInterp(KeyInterp.Ease, "Easy Ease"), (Key.F9, ModifierKeys.None)),
            new("Edit", "Keyframes: Linear", () => SetInterp(KeyInterp.Linear, "Linear"), (Key.F9, ModifierKeys.Shift)),
            new("Edit", "Keyframes: _Hold", () => SetInterp(KeyInterp.Hold, "Hold"), (Key.H, ModifierKeys.Control | ModifierKeys.Alt)),
            new("Edit", "Keyframes: Auto (follow Ease switch)", () => SetInterp(KeyInterp.Auto, "Auto"), (Key.F9, ModifierKeys.Control)),
            Sep("Edit"),
            new("Edit", "Trim layer _start to playhead", TrimInToPlayhead, (Key.OemOpenBrackets, ModifierKeys.Alt)),
            new("Edit", "Trim layer _end to playhead", TrimOutToPlayhead, (Key.OemCloseBrackets, ModifierKeys.Alt)),
            Sep("Edit"),
            new("Edit", "Select layer _above", () => SelectRelative(-1), (Key.Up, ModifierKeys.None)),
            new("Edit", "Select layer _below", () => SelectRelative(1), (Key.Down, ModifierKeys.None)),
            new("Edit", "Select _all layers", SelectAll, (Key.A, ModifierKeys.Control)),
            new("Edit", "Dese_lect", Deselect, (Key.Escape, ModifierKeys.None)),

            // --------------------------------------------------------- Layer
            new("Layer", "New _Solid", () => AddSolid_Click(this, new RoutedEventArgs()), (Key.L, ModifierKeys.Control)),
            new("Layer", "New _Ellipse", () => AddEllipse_Click(this, new RoutedEventArgs()), (Key.L, ModifierKeys.Control | ModifierKeys.Shift)),
            new("Layer", "New _Text", () => AddText_Click(this, new RoutedEventArgs()), (Key.T, ModifierKeys.Control)),
            new("Layer", "New _Gradient", AddGradient, (Key.G, ModifierKeys.Control)),
            new("Layer", "New Sta_r", AddStar, (Key.P, ModifierKeys.Control | ModifierKeys.Shift)),
            new("Layer", "Import _Picture...", () => AddImage_Click(this, new RoutedEventArgs()), (Key.P, ModifierKeys.Control)),
            new("Layer", "Import _Video... (needs ffmpeg)", () => AddVideo_Click(this, new RoutedEventArgs()), (Key.I, ModifierKeys.Control)),
            Sep("Layer"),
            new("Layer", "Bring _forward", () => Move(-1), (Key.OemCloseBrackets, ModifierKeys.Control)),
            new("Layer", "Send _backward", () => Move(1), (Key.OemOpenBrackets, ModifierKeys.Control)),
            new("Layer", "Bring to _front", () => MoveTo(0), (Key.OemCloseBrackets, ModifierKeys.Control | ModifierKeys.Shift)),
            new("Layer", "Send to bac_k", () => MoveTo(Cur.Count - 1), (Key.OemOpenBrackets, ModifierKeys.Control | ModifierKeys.Shift)),
            Sep("Layer"),
            new("Layer", "_Rename", RenameSelected, (Key.F2, ModifierKeys.None)),
            new("Layer", "Show / _hide", () => { ToggleVisible(selected); RefreshProps(); }, (Key.H, ModifierKeys.None)),
            new("Layer", "Solo", ToggleSolo, (Key.S, ModifierKeys.None)),
            new("Layer", "Lock", ToggleLock, (Key.L, ModifierKeys.None)),
            Sep("Layer"),
            new("Layer", "Pre-_compose", Precompose, (Key.C, ModifierKeys.Control | ModifierKeys.Shift)),
            new("Layer", "Open composition", OpenSelectedComp, (Key.Enter, ModifierKeys.None)),
            new("Layer", "Back to parent composition", () => ExitComp(1), (Key.Up, ModifierKeys.Alt)),
            new("Layer", "Release composition", ReleaseComp, (Key.U, ModifierKeys.Control | ModifierKeys.Shift)),
            Sep("Layer"),
            new("Layer", "Remove all effects", RemoveAllEffects, (Key.E, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)),
            new("Layer", "Save as _preset...", SaveUserPreset, (Key.P, ModifierKeys.Control | ModifierKeys.Alt)),
            Sep("Layer"),
            new("Layer", "_3D layer", Toggle3D, (Key.D3, ModifierKeys.Control | ModifierKeys.Alt)),
            new("Layer", "New _camera", NewCamera, (Key.C, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)),
            new("Layer", "New _light", () => NewLight(LightKind.Point), (Key.L, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)),

            // --------------------------------------------------------- View
            new("View", "_Play / pause", TogglePlay, (Key.Space, ModifierKeys.None)),
            Sep("View"),
            new("View", "Go to _start", () => SetTime(0, true), (Key.Home, ModifierKeys.None)),
            new("View", "Go to _end", () => SetTime(CurDuration, true), (Key.End, ModifierKeys.None)),
            new("View", "Previous frame", () => SetTime(time - 1.0 / proj.Fps, true), (Key.Left, ModifierKeys.None)),
            new("View", "Next frame", () => SetTime(time + 1.0 / proj.Fps, true), (Key.Right, ModifierKeys.None)),
            new("View", "Back 10 frames", () => SetTime(time - 10.0 / proj.Fps, true), (Key.Left, ModifierKeys.Shift)),
            new("View", "Forward 10 frames", () => SetTime(time + 10.0 / proj.Fps, true), (Key.Right, ModifierKeys.Shift)),
            Sep("View"),
            new("View", "Add / remove _marker", ToggleMarker, (Key.M, ModifierKeys.None)),
            new("View", "Set work area start", () => SetWorkArea(true), (Key.B, ModifierKeys.None)),
            new("View", "Set work area end", () => SetWorkArea(false), (Key.N, ModifierKeys.None)),
            new("View", "Reset work area", ResetWorkArea, (Key.B, ModifierKeys.Control | ModifierKeys.Alt)),
            Sep("View"),
            new("View", "Previous _keyframe", () => JumpKey(-1), (Key.J, ModifierKeys.None)),
            new("View", "Next k_eyframe", () => JumpKey(1), (Key.K, ModifierKeys.None)),
            new("View", "Go to layer _in point", () => { if (selected != null) SetTime(selected.InPoint, true); }, (Key.I, ModifierKeys.None)),
            new("View", "Go to layer _out point", () => { if (selected != null) SetTime(selected.OutPoint, true); }, (Key.O, ModifierKeys.None)),
            Sep("View"),
            new("View", "_Graph Editor", ToggleGraph, (Key.F3, ModifierKeys.Shift)),
            new("View", "Ca_mera tool", ToggleCameraTool, (Key.C, ModifierKeys.None)),
            new("View", "Timeline zoom _in", () => Zoom(1.25), (Key.OemPlus, ModifierKeys.Control), (Key.Add, ModifierKeys.Control)),
            new("View", "Timeline zoom _out", () => Zoom(0.8), (Key.OemMinus, ModifierKeys.Control), (Key.Subtract, ModifierKeys.Control)),
            Sep("View"),
            new("View", "Show _grid", () => ToggleOverlay("grid"), (Key.OemQuotes, ModifierKeys.Control)),
            new("View", "Show safe _areas", () => ToggleOverlay("safe"), (Key.OemQuotes, ModifierKeys.Control | ModifierKeys.Shift)),
            new("View", "Transparency _checkerboard", () => ToggleOverlay("checker"), (Key.B, ModifierKeys.Control | ModifierKeys.Shift)),
            new("View", "Toggle keyframe _easing", () => SmoothCheck.IsChecked = !SmoothCheck.IsChecked.GetValueOrDefault(), (Key.G, ModifierKeys.None)),

            // ------------------------------------------------------ Plugins
            new("Plugins", "Plugin _Manager...", ShowPluginManager, (Key.M, ModifierKeys.Control | ModifierKeys.Alt)),
            new("Plugins", "_Ease & Flow...", ShowEaseFlow, (Key.E, ModifierKeys.Control | ModifierKeys.Alt)),

            // ---------------------------------------------------------- Help
            new("Help", "_Keyboard shortcuts", ShowShortcuts, (Key.F1, ModifierKeys.None)),
            new("Help", "_Settings...", () => { new SettingsWindow(this).ShowDialog(); FocusEditor(); }, (Key.OemComma, ModifierKeys.Control)),
            new("Help", "Check for _updates...", async () =>
            {
                // A null result is treated as "could not reach the server"; a non-null result is
                // compared against the running version to choose between offering the update and
                // reporting up to date.
                var info = await Updates.CheckAsync();
                if (info == null)
                    Dlg.Info(this, "Couldn't check for updates", "MEditor couldn't reach updates.example. Check your internet connection.");
                else if (Updates.IsNewer(info.Version))
                    Updates.Offer(this, info);
                else
                    Dlg.Info(this, "You're up to date", $"{AppInfo.Name} {AppInfo.Version} is the latest version.");
            }),
            Sep("Help"),
            new("Help", "Customer Support: _Fix something...", () =>
                Support.ReportProblem(this, $"Project: {ProjectName}, {Cur.Count} layers at {Fmt(time)} s")),
            new("Help", "Customer Support: Send _feedback...", () => Support.SendFeedback(this)),
        };

        // build the WPF menus from this list
        var menus = new Dictionary<string, MenuItem>
        {
            ["File"] = FileMenu, ["Edit"] = EditMenu, ["Layer"] = LayerMenu,
            ["View"] = ViewMenu, ["Plugins"] = PluginsMenu, ["Help"] = HelpMenu
        };
        // Clearing first lets BuildCommands run again without adding a second copy of every item.
        foreach (var m in menus.Values) m.Items.Clear();
        foreach (var c in cmds)
        {
            // Every Cmd's Menu must be one of the six dictionary keys, because the indexer throws
            // KeyNotFoundException for any other name.
            var parent = menus[c.Menu];
            // Separators skip the MenuItem setup and the Click wiring entirely.
            if (c.IsSeparator) { parent.Items.Add(new Separator()); continue; }
            // The header keeps its underscore, which WPF uses as the access key. InputGestureText
            // is display text only and does not bind the shortcut.
            var mi = new MenuItem
            {
                Header = c.Header,
                InputGestureText = c.Keys.Length > 0 ? Gesture(c.Keys[0].Item1, c.Keys[0].Item2) : ""
            };
            // Each iteration has its own foreach variable, so each item runs its own command and
            // not the last one in the list.
            mi.Click += (_, _) => c.Run();
            parent.Items.Add(mi);
        }

        // This has to come after the loop, because FillPluginsMenu keeps exactly as many leading
        // items as the table has Plugins entries.
        FillPluginsMenu();
    }

    // ---------------------------------------------------------- Plugins
    /// <summary>After the Plugin Manager and Ease &amp; Flow entries: one submenu per enabled effect suite.</summary>
    void FillPluginsMenu()
    {
        // keep is the number of table entries under "Plugins", currently two. Everything after
        // them is removed, so repeated calls replace the suite submenus instead of stacking them.
        // For example, with two entries and a previous build of a separator plus three suites (six
        // items), index 2 is removed four times.
        int keep = cmds.Count(c => c.Menu == "Plugins");
        while (PluginsMenu.Items.Count > keep) PluginsMenu.Items.RemoveAt(keep);
        // A suite with no effects is left out even when it is enabled, because its submenu would
        // be empty.
        var suites = Plugins.All.Where(s => s.Effects.Length > 0 && Plugins.IsEnabled(s)).ToList();
        // The separator is added only when at least one suite follows it, so an all-off state
        // leaves no trailing separator.
        if (suites.Count > 0) PluginsMenu.Items.Add(new Separator());
        foreach (var suite in suites)
        {
            // The submenu shows the suite name, its tagline as a tooltip, and a 12-point glyph in
            // the suite's colour.
            var sub = new MenuItem { Header = suite.Name, ToolTip = suite.Tagline, Icon = Glyph(suite.Glyph, 12, B(Hex(suite.Color))) };
            foreach (var t in suite.Effects)
            {
                // The label and tooltip come from EffectCatalog for this effect type.
                var item = new MenuItem { Header = EffectCatalog.DisplayName(t), ToolTip = EffectCatalog.Info(t).Description };
                // t is captured per iteration, so each item adds its own effect type to the
                // current layer setup through AddEffect.
                item.Click += (_, _) => AddEffect(t);
                sub.Items.Add(item);
            }
            PluginsMenu.Items.Add(sub);
        }
    }

    /// <summary>Lists every suite with an on/off switch; a change rebuilds the effects menu, browser and Plugins menu.</summary>
    void ShowPluginManager()
    {
        // This panel collects one bordered card per suite and is scrolled by the window's
        // ScrollViewer.
        var list = new StackPanel { Margin = new Thickness(18, 14, 18, 18) };
        var win = new Window
        {
            Title = "Plugin Manager", Owner = this, Width = 620, Height = 700, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Res("Panel"), Foreground = Res("Fg"),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 12.5, Icon = Ui.AppIcon,
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list }
        };
        DarkChrome.Apply(win);
        // Every suite gets a card, including disabled suites and suites without effects, unlike
        // the Plugins menu, which filters both out.
        foreach (var s in Plugins.All)
        {
            var color = Hex(s.Color);
            var head = new DockPanel();
            var on = new CheckBox { Content = "On", IsChecked = Plugins.IsEnabled(s), VerticalAlignment = VerticalAlignment.Top, ToolTip = "Turn this suite on or off" };
            // Each toggle rebuilds all three effect listings at once, so a suite that was just
            // switched off disappears from the menus and the browser while the dialog is still
            // open.
            on.Click += (_, _) =>
            {
                Plugins.SetEnabled(s, on.IsChecked == true);
                FillEffectMenu(FxMenu, true);
                BuildFxBrowser();
                FillPluginsMenu();
                Status($"{s.Name} {(on.IsChecked == true ? "on" : "off")}");
            };
            // DockPanel lays out children in the order they are added. The checkbox docks right
            // first, the optional Open button docks to its left, the icon docks left, and the text
            // panel, added last, fills the remaining space.
            DockPanel.SetDock(on, Dock.Right);
            head.Children.Add(on);
            // Only the suite whose Tool is "flow" gets an Open button, and that button opens the
            // Ease & Flow window.
            if (s.Tool == "flow")
            {
                var open = new Button { Content = "Open", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                open.Click += (_, _) => ShowEaseFlow();
                DockPanel.SetDock(open, Dock.Right);
                head.Children.Add(open);
            }
            var icon = Glyph(s.Glyph, 20, B(color));
            icon.Width = 34; icon.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(icon, Dock.Left);
            head.Children.Add(icon);
            var text = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
            text.Children.Add(new TextBlock { Text = s.Name, FontSize = 14, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = s.Tagline, Foreground = B(color) });
            text.Children.Add(new TextBlock { Text = s.Description, Foreground = Res("FgDim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            // The effect names are joined into one dimmed line, and that line is added only when
            // the suite has effects.
            if (s.Effects.Length > 0)
                text.Children.Add(new TextBlock { Text = string.Join("  ·  ", s.Effects.Select(EffectCatalog.DisplayName)), FontSize = 11, Foreground = Res("FgDim"), Opacity = 0.8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            head.Children.Add(text);
            list.Children.Add(new Border
            {
                Background = Res("Panel2"), BorderBrush = Res("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), Child = head
            });
        }
        // ShowDialog blocks until the dialog closes; keyboard focus is then handed back to the
        // editor.
        win.ShowDialog();
        FocusEditor();
    }

    /// <summary>The Ease &amp; Flow tool window (one at a time): a click applies that curve to the keyframes.</summary>
    void ShowEaseFlow()
    {
        // First throws InvalidOperationException if no suite has Tool "flow", so Plugins.All must
        // contain that suite. When the suite is disabled, only a status hint is shown and no
        // window is created.
        if (!Plugins.IsEnabled(Plugins.All.First(s => s.Tool == "flow")))
        { Status("Ease & Flow is off. Turn it on in Plugins › Plugin Manager."); return; }
        // A window that is already open is brought forward instead of being duplicated; the Closed
        // handler below clears the field again.
        if (easeFlowWin != null) { easeFlowWin.Activate(); return; }
        var grid = new WrapPanel { Margin = new Thickness(10) };
        foreach (var e in EaseCurves)
        {
            var pts = new System.Windows.Media.PointCollection();
            // The curve is sampled at 41 points, with u running from 0 to 1 in steps of 0.025.
            for (int i = 0; i <= 40; i++)
            {
                // This is a cubic Bézier with P0 at (0,0) and P3 at (1,1). a, b2 and c are the
                // Bernstein weights of P1, P2 and P3, and the P0 term is always zero. At u = 0.5
                // the weights are a = 0.375, b2 = 0.375 and c = 0.125. With X1 = 0.25 and X2 =
                // 0.75, x = 0.094 + 0.281 + 0.125 = 0.5.
                double u = i / 40.0, a = 3 * (1 - u) * (1 - u) * u, b2 = 3 * (1 - u) * u * u, c = u * u * u;
                // The unit square is mapped into a 64×44 box at (8,18) on the canvas, and y is
                // flipped because screen y grows downward. For example, (0.5, 0.5) lands at (40,
                // 40). The margins above and below the box leave room for curves whose Y
                // overshoots 0..1.
                pts.Add(new Point(8 + 64 * (a * e.X1 + b2 * e.X2 + c), 18 + 44 * (1 - (a * e.Y1 + b2 * e.Y2 + c))));
            }
            var canvas = new Canvas { Width = 80, Height = 80 };
            // The rectangle outlines the unit square so that overshoot is visible against it. It
            // is Children[0], which the next line positions.
            canvas.Children.Add(new System.Windows.Shapes.Rectangle { Width = 64, Height = 44, Stroke = Res("Line"), StrokeThickness = 1 });
            Canvas.SetLeft(canvas.Children[0], 8); Canvas.SetTop(canvas.Children[0], 18);
            canvas.Children.Add(new System.Windows.Shapes.Polyline { Points = pts, Stroke = Res("Accent"), StrokeThickness = 2 });
            var content = new StackPanel();
            content.Children.Add(canvas);
            content.Children.Add(new TextBlock { Text = e.Name, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11 });
            // FindResource throws if the "ListButton" style is missing. The tooltip lists the four
            // handle values in CSS cubic-bezier order (X1, Y1, X2, Y2).
            var b = new Button { Content = content, Style = (Style)FindResource("ListButton"), Margin = new Thickness(3), Width = 96,
                ToolTip = $"cubic-bezier({Fmt(e.X1)}, {Fmt(e.Y1)}, {Fmt(e.X2)}, {Fmt(e.Y2)})" };
            b.Click += (_, _) => ApplyEase(e);
            grid.Children.Add(b);
        }
        // The window is opened with Show, not ShowDialog, so it is modeless: the editor stays
        // usable and the user can pick several curves in turn.
        easeFlowWin = new Window
        {
            Title = "Ease & Flow", Owner = this, Width = 460, SizeToContent = SizeToContent.Height, ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize, Background = Res("Panel"), Foreground = Res("Fg"), Icon = Ui.AppIcon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), Content = grid
        };
        DarkChrome.Apply(easeFlowWin);
        // Clearing the field on close lets the next ShowEaseFlow call build a fresh window instead
        // of activating a closed one.
        easeFlowWin.Closed += (_, _) => easeFlowWin = null;
        easeFlowWin.Show();
    }

    /// <summary>Makes the picked keys Bezier with the curve's handles, choosing keys the way SetInterp does:
    /// the Graph Editor's key, else the selected layers' keys at the playhead, else all their keys.</summary>
    void ApplyEase((string Name, double X1, double Y1, double X2, double Y2) e)
    {
        var targets = new List<(AnimProp P, Keyframe K)>();
        // The Graph Editor path is used only when the graph is shown, a key is picked there and
        // GraphCurrent yields an AnimProp. Its out values are discarded. Otherwise the selection
        // path below runs.
        if (graphOn && gKey != null && GraphCurrent(out _, out _) is AnimProp gp) targets.Add((gp, gKey));
        else
        {
            // The selected layers are flattened into (property, keyframe) pairs covering every key
            // of every property.
            var all = SelectedLayers().SelectMany(l => l.AllProps()).SelectMany(p => p.Keys.Select(k => (p, k))).ToList();
            // Tol absorbs floating-point drift when the playhead time and a key's time are
            // compared.
            var atPlayhead = all.Where(x => Math.Abs(x.k.Time - time) <= Tol).ToList();
            // With keys at 0, 1.0 and 2.0 s and the playhead at 1.0 s, only the middle key is
            // targeted. At 1.5 s no key matches, so all three are targeted.
            targets = atPlayhead.Count > 0 ? atPlayhead : all;
        }
        // An empty target list leaves the keys untouched, and the status message tells "no layer
        // selected" apart from "layer has no keys".
        if (targets.Count == 0) { Status(selected == null ? "Select a layer first." : "That layer has no keyframes yet."); return; }
        foreach (var (p, k) in targets)
        {
            // Every target becomes Bezier whatever its previous interpolation was.
            k.Interp = KeyInterp.Bezier;
            // The curve's first handle goes on this key's outgoing side. The second handle goes on
            // the incoming side of the following key, so the pair is split across the two ends of
            // the segment.
            k.OutX = e.X1; k.OutY = e.Y1;
            int i = p.Keys.IndexOf(k);
            // The last key of a property has no successor, so only its outgoing handle is set.
            if (i + 1 < p.Keys.Count) { p.Keys[i + 1].InX = e.X2; p.Keys[i + 1].InY = e.Y2; }
        }
        // AfterEdit is called once after all targets have changed, not once per key.
        AfterEdit();
        // One key reads "1 keyframe" and any other count gets an "s", for example "3 keyframes".
        Status($"{e.Name}: {targets.Count} keyframe{(targets.Count == 1 ? "" : "s")}");
    }
}


/// <summary>One entry of the command table: its menu, header (with access key), action and shortcuts.
/// A header of "-" is a separator.</summary>
public record Cmd(string Menu, string Header, Action Run, params (Key, ModifierKeys)[] Keys)
{
    /// <summary>
    /// Sep and the menu loop both depend on this exact "-" header to tell separators apart from
    /// real commands.
    /// </summary>
    public bool IsSeparator => Header == "-";
}
