/*
 * Edit commands for the main window: snapshot undo and redo, layer clipboard, split and trim,
 * reordering, selection, keyframe jumping, composition navigation with breadcrumbs, and
 * pre-composing. Undo holds whole-project JSON strings; Checkpoint compares the live project with
 * lastSnap and pushes the old string, while Restore swaps in a deserialized project and sets the
 * restoring flag so refreshes record nothing. Everything edits Cur, the layer list of the deepest
 * open composition in compPath. Selection is split between the primary layer selected and the
 * extra layers in multi. Tooltip and shortcut-sheet helpers turn the cmds list's key gestures into
 * keycap labels.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MotionStudio;

public partial class MainWindow : Window
{
    // ---------------- Undo / redo ----------------
    // Whole-project snapshots. A snapshot is taken just before each discrete edit.
    private void UpdateUndoButtons()
    {
        // The buttons follow stack sizes alone; UpdateTitle is called here too, so every change to
        // the stacks also updates the window title.
        UndoBtn.IsEnabled = undoStack.Count > 0;
        RedoBtn.IsEnabled = redoStack.Count > 0;
        UpdateTitle();
    }

    // ---------------- Keyboard shortcut dialog ----------------
    private static string KeyName(Key k) => k switch
    {
        Key.OemPlus or Key.Add => "=",
        Key.OemMinus or Key.Subtract => "-",
        Key.OemOpenBrackets => "[",
        Key.OemCloseBrackets => "]",
        Key.Left => "←", Key.Right => "→", Key.Up => "↑", Key.Down => "↓",
        Key.Delete => "Del", Key.Back => "Backspace", Key.Escape => "Esc",
        Key.Return => "Enter", Key.OemQuotes => "'", Key.F9 => "F9",
        _ => k.ToString()
    };

    /// <summary>
    /// Modifiers always come out in the order Ctrl, Alt, Shift, then the key; for example Key.Z
    /// with Control|Shift gives "Ctrl+Shift+Z".
    /// </summary>
    private static string Gesture(Key k, ModifierKeys m)
    {
        var parts = new List<string>();
        if (m.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (m.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (m.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        parts.Add(KeyName(k));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Reduces a menu header to the plain name that Tag strings use. For example "_Open..." becomes
    /// "Open", and " (needs ffmpeg)" is dropped so the same name matches either way.
    /// </summary>
    private static string CleanHeader(string header) =>
        header.Replace("_", "").Replace(" (needs ffmpeg)", "").Replace("...", "").Trim();

    /// <summary>A little keycap-styled label.</summary>
    private Border KeyChip(string text) => new()
    {
        Background = Res("Control"), BorderBrush = Res("Line"), BorderThickness = new Thickness(1, 1, 1, 2),
        CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 0, 6, 1),
        Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 11.5 }
    };

    /// <summary>Builds a tooltip with the command name and its key gesture(s).</summary>
    private object Tip(string title, IEnumerable<string> keys, string? note = null)
    {
        // One horizontal row holds the title and one keycap per gesture. An optional wrapped note
        // goes under it and is skipped when it is null or whitespace.
        var sp = new StackPanel();
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        });
        foreach (var k in keys) row.Children.Add(KeyChip(k));
        sp.Children.Add(row);
        if (!string.IsNullOrWhiteSpace(note))
            sp.Children.Add(new TextBlock
            {
                Text = note, Foreground = Res("FgDim"), FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 280
            });
        return sp;
    }

    /// <summary>Walks the logical tree and gives every element tagged "cmd:Name" (a menu command)
    /// or "tip:Title|key|key|note" a tooltip with its key gesture(s).</summary>
    private void ApplyCommandTips(DependencyObject root)
    {
        // Recursion goes into every child, tagged or not, so tags anywhere under root are found.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is FrameworkElement fe && fe.Tag is string t)
            {
                if (t.StartsWith("cmd:"))
                {
                    var name = t[4..];
                    var cmd = cmds.FirstOrDefault(x => !x.IsSeparator && CleanHeader(x.Header) == name);
                    // Any plain-string tooltip already set on the element becomes the note under
                    // the command's name and keys. When no command matches, the element is left
                    // unchanged.
                    if (cmd != null) fe.ToolTip = Tip(CleanHeader(cmd.Header), cmd.Keys.Select(k => Gesture(k.Item1, k.Item2)), fe.ToolTip as string);
                }
                else if (t.StartsWith("tip:"))
                {
                    // Once there is more than one segment, the last one is always the note and the
                    // middle ones are keys. "Title|Ctrl+S|Esc|note" gives two keys and a note.
                    // "Title|note" gives no keys. "Title" alone gives Take(Math.Max(0, -1)) = 0
                    // keys and a null note. A key-only tip needs a trailing empty segment, which
                    // Tip then ignores.
                    var parts = t[4..].Split('|');
                    fe.ToolTip = Tip(parts[0], parts.Skip(1).Take(Math.Max(0, parts.Length - 2)),
                                     parts.Length > 1 ? parts[^1] : null);
                }
            }
            ApplyCommandTips(child);
        }
    }

    /// <summary>A tooltip object for a command button's ToolTip — <c>title</c> plus
    /// the command's current key gesture(s).</summary>
    private object CmdTip(string name, string? note = null)
    {
        // With no matching command the tooltip is just the name as plain text.
        var cmd = cmds.FirstOrDefault(x => !x.IsSeparator && CleanHeader(x.Header) == name);
        return cmd == null ? name : Tip(CleanHeader(cmd.Header), cmd.Keys.Select(k => Gesture(k.Item1, k.Item2)), note);
    }

    /// <summary>
    /// The whole project is serialized, so two snapshots are equal exactly when their serialized
    /// JSON text is equal.
    /// </summary>
    private string Snap() => JsonSerializer.Serialize(proj);

    /// <summary>Call just before a discrete edit to make it undoable. No-op while restoring
    /// and for no-op changes.</summary>
    private void Checkpoint()
    {
        // Nothing is recorded until lastSnap holds a baseline, and nothing while Restore is
        // refreshing the UI.
        if (lastSnap.Length == 0 || restoring) return;
        var cur = Snap();
        // When the project serializes the same as the last snapshot, nothing changed, so no empty
        // undo step is added.
        if (cur == lastSnap) return;
        // The pushed entry is the state from before the edit. The current state becomes the new
        // baseline.
        undoStack.Add(lastSnap);
        // The history is capped at MaxUndo by dropping the oldest entry at index 0.
        if (undoStack.Count > MaxUndo) undoStack.RemoveAt(0);
        // A new edit branches the history, so redo states no longer apply.
        redoStack.Clear();
        lastSnap = cur;
        UpdateUndoButtons();
    }

    private void Undo()
    {
        // Edits made since the last checkpoint are recorded first. Undo then returns to that
        // checkpoint instead of skipping past those edits.
        Checkpoint();
        if (undoStack.Count == 0) { Status("Nothing to undo"); return; }
        // The state being left goes on the redo stack before the older state is restored.
        redoStack.Add(lastSnap);
        Restore(Pop(undoStack));
        Status($"Undo  ({undoStack.Count} more)");
    }

    private void Redo()
    {
        if (redoStack.Count == 0) { Status("Nothing to redo"); return; }
        // This mirrors Undo: the current baseline goes back on the undo stack, then the newest
        // redo state is restored.
        undoStack.Add(lastSnap);
        Restore(Pop(redoStack));
        Status($"Redo  ({redoStack.Count} more)");
    }

    /// <summary>
    /// Takes the newest entry off the end of the list. Callers check that the list is not empty
    /// first.
    /// </summary>
    private static string Pop(List<string> list)
    {
        var v = list[^1];
        list.RemoveAt(list.Count - 1);
        return v;
    }

    private void Restore(string snap)
    {
        // When deserialization returns null, the project, stacks and selection are left exactly as
        // they were.
        var p = JsonSerializer.Deserialize<Project>(snap);
        if (p == null) return;
        // Keep the user on the same composition and selection (both as indices, so they follow the restored project).
        var path = PathIndexes();
        var selIdx = SelectedLayers().Select(l => Cur.IndexOf(l)).ToList();
        int selPrimaryIdx = selected != null ? Cur.IndexOf(selected) : -1;
        // lastSnap is set to the restored string, so the next Checkpoint compares against the
        // restored state.
        proj = p; lastSnap = snap;
        RestorePath(path);
        // When an index falls out of range in the restored list, that part of the selection is
        // dropped; the primary becomes null.
        selected = selPrimaryIdx >= 0 && selPrimaryIdx < Cur.Count ? Cur[selPrimaryIdx] : null;
        multi.Clear();
        foreach (var i in selIdx)
            if (i >= 0 && i < Cur.Count && Cur[i] != selected) multi.Add(Cur[i]);
        collapsedEffects.Clear();
        UpdateBreadcrumbs();
        // The playhead is clamped so it cannot sit past the end of a shorter restored composition.
        time = Math.Min(time, CurDuration);
        LoadCompFields();
        // The flag stays set only during RefreshAll, and finally resets it even if the refresh
        // throws, so checkpoints resume afterwards.
        restoring = true;
        try { RefreshAll(); } finally { restoring = false; }
        UpdateUndoButtons();
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();

    private void CopyLayer()
    {
        if (selected == null) { Status("Select a layer to copy."); return; }
        // The layer is stored as JSON text, so later edits to the layer do not change the
        // clipboard. Each paste also deserializes a fresh, independent copy.
        layerClipboard = JsonSerializer.Serialize(selected);
        Status("Copied " + selected.Name);
    }

    private void CutLayer()
    {
        if (selected == null) { Status("Select a layer to cut."); return; }
        // Copying comes first so the clipboard holds the layer before it is deleted.
        CopyLayer();
        DeleteLayer();
    }

    private void PasteLayer()
    {
        if (layerClipboard == null) { Status("Nothing to paste. Copy a layer first (Ctrl+C)."); return; }
        var l = JsonSerializer.Deserialize<Layer>(layerClipboard);
        if (l == null) return;
        // The paste goes at the selected layer's index, ahead of it in the list. With no
        // selection, or a selection outside Cur (IndexOf returns -1), Math.Max turns the index
        // into 0.
        int idx = selected != null ? Cur.IndexOf(selected) : 0;
        Cur.Insert(Math.Max(0, idx), l);
        selected = l; multi.Clear(); RefreshAll();
        Status("Pasted " + l.Name);
    }

    // ---------------- Split / trim ----------------
    /// <summary>Cut the selected layer in two at the playhead.</summary>
    private void SplitLayer()
    {
        var l = selected;
        if (l == null) { Status("Select a layer to split."); return; }
        // The playhead must be more than 0.01 s inside the layer. With In 1 and Out 5, a playhead
        // at 1.005 or 4.995 is refused, so neither half is near-empty.
        if (time <= l.InPoint + 0.01 || time >= l.OutPoint - 0.01)
        { Status("Put the playhead inside the layer to split it."); return; }
        if (l.Type == LayerType.Video) { Status("Splitting video layers isn't supported yet."); return; }

        // A full clone (a JSON round-trip) is the base, so both halves keep the whole look.
        var tailClone = JsonSerializer.Deserialize<Layer>(JsonSerializer.Serialize(l));
        // If the round-trip yields null, nothing has been changed yet, so the split is simply
        // abandoned.
        if (tailClone == null) return;
        tailClone.Name = l.Name + " (2)";
        // The original keeps [In, time] and the clone takes [time, Out]. With In 1, Out 5 and time
        // 3, they become 1–3 and 3–5.
        tailClone.InPoint = time;
        l.OutPoint = time;

        // The tail is inserted at the original's index, so it comes before the original in the
        // list.
        Cur.Insert(Cur.IndexOf(l), tailClone);
        selected = tailClone;
        multi.Clear();
        RefreshAll();
        Status($"Split {l.Name} at {time:0.00}s");
    }

    /// <summary>Move the selected layer's In to the playhead (cut off the start).</summary>
    private void TrimInToPlayhead()
    {
        var l = selected;
        if (l == null) return;
        if (l.Type == LayerType.Video) { Status("Trimming the start of video layers isn't supported yet."); return; }
        // At least 0.05 s must remain between the new In and the Out.
        if (time >= l.OutPoint - 0.05) { Status("The playhead is after the layer's end."); return; }
        // The new In is clamped at 0, so a negative playhead cannot move the start before zero.
        l.InPoint = Math.Max(0, time);
        AfterEdit();
    }

    /// <summary>Move the selected layer's Out to the playhead (cut off the end).</summary>
    private void TrimOutToPlayhead()
    {
        var l = selected;
        if (l == null) return;
        if (time <= l.InPoint + 0.05) { Status("The playhead is before the layer's start."); return; }
        // A video layer's Out is capped at the end of its source frames. With In 2, 120 frames and
        // 30 fps, Out can be at most 2 + 120/30 = 6. Other layer types have no cap.
        double srcMax = l.Type == LayerType.Video ? l.InPoint + l.FrameCount / l.SourceFps : double.MaxValue;
        l.OutPoint = Math.Min(time, srcMax);
        AfterEdit();
    }

    private void MoveTo(int index)
    {
        if (selected == null) return;
        // The target index is clamped to the list. With 5 layers, index 9 becomes 4. Removing
        // first and then inserting puts the layer exactly at the clamped index.
        int i = Cur.IndexOf(selected); index = Math.Clamp(index, 0, Cur.Count - 1);
        if (i == index) return;
        Cur.RemoveAt(i); Cur.Insert(index, selected);
        RefreshAll();
    }

    // ---------------- Effects ----------------
    private void RemoveAllEffects()
    {
        if (selected == null || selected.Effects.Count == 0) return;
        selected.Effects.Clear();
        AfterEdit();
        Status("Removed all effects (Ctrl+Z to undo)");
    }

    // ---------------- Selection ----------------
    private void SelectRelative(int delta)
    {
        if (Cur.Count == 0) return;
        // With no selection, a forward step picks the first layer and a backward step picks the
        // last. Otherwise the step is clamped, so with 3 layers and the selection at index 2, +1
        // stays at index 2.
        int i = selected == null ? (delta > 0 ? 0 : Cur.Count - 1) : Cur.IndexOf(selected) + delta;
        selected = Cur[Math.Clamp(i, 0, Cur.Count - 1)];
        multi.Clear();
        RefreshTimeline(); RefreshProps();
    }

    private void Deselect()
    {
        selected = null;
        multi.Clear();
        RefreshTimeline(); RefreshProps();
    }

    private void JumpKey(int dir)
    {
        var layers = new List<Layer>();
        // With no selection, keys from every layer at the current level count. Otherwise only the
        // selected layer's keys count.
        if (selected == null) { layers = Cur; } else { layers.Add(selected); }
        // Project markers are added only at the top level, since only there does playhead time
        // match the project's timeline.
        var keys = layers.SelectMany(l => l.AllProps()).SelectMany(p => p.Keys).Select(k => k.Time)
            .Concat(compPath.Count == 0 ? proj.Markers.Select(m => m.Time) : Enumerable.Empty<double>())
            .Distinct().OrderBy(t => t).ToList();
        // Tol keeps a key sitting on the playhead from being chosen again. NaN marks "no key in
        // this direction".
        var target = dir < 0 ? keys.LastOrDefault(x => x < time - Tol, double.NaN)
                             : keys.FirstOrDefault(x => x > time + Tol, double.NaN);
        if (!double.IsNaN(target)) SetTime(target, true);
        else Status("No more keyframes in that direction.");
    }

    private void Zoom(double factor)
    {
        // Zoom is multiplicative, so factors of 2 and 0.5 undo each other unless the slider's
        // limits clamp one of them.
        ZoomSlider.Value = Math.Clamp(ZoomSlider.Value * factor, ZoomSlider.Minimum, ZoomSlider.Maximum);
    }

    private void Preview_MouseDown(object sender, MouseButtonEventArgs e) => FocusEditor();

    // ---------------- Shortcut reference panel ----------------
    private void ShowShortcuts()
    {
        var panel = new StackPanel { Margin = new Thickness(20, 8, 20, 20) };
        // Only commands with at least one gesture are listed. GroupBy keeps the menus in the order
        // they first appear in cmds.
        foreach (var group in cmds.Where(c => !c.IsSeparator && c.Keys.Length > 0).GroupBy(c => c.Menu))
        {
            panel.Children.Add(new TextBlock
            {
                Text = group.Key.ToUpperInvariant(), Style = (Style)FindResource("Caption"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 6)
            });
            foreach (var c in group)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var keys = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var (k, m) in c.Keys) keys.Children.Add(KeyChip(Gesture(k, m)));
                // The keycaps are docked right and added before the label, so the label fills the
                // rest of the row.
                DockPanel.SetDock(keys, Dock.Right);
                row.Children.Add(keys);
                row.Children.Add(new TextBlock { Text = c.Header.Replace("_", ""), VerticalAlignment = VerticalAlignment.Center });
                panel.Children.Add(row);
            }
        }
        var win = new Window
        {
            Title = "Keyboard shortcuts", Owner = this, Width = 480, Height = 680,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize,
            ShowInTaskbar = false, Background = Res("Panel"), Foreground = Res("Fg"),
            FontFamily = new FontFamily("Segoe UI"), FontSize = 12.5,
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel }
        };
        DarkChrome.Apply(win);
        // Esc or F1 closes the modal sheet.
        win.KeyDown += (_, k) => { if (k.Key == Key.Escape || k.Key == Key.F1) win.Close(); };
        win.ShowDialog();
    }

    // ---- composition navigation ----
    private Layer? OpenComp => compPath.Count > 0 ? compPath[^1] : null;
    /// <summary>
    /// Edits always go to this list: the open composition's children, or the project's top-level
    /// layers when none is open.
    /// </summary>
    private List<Layer> Cur => OpenComp?.Children ?? proj.Layers;
    /// <summary>
    /// A composition's duration is its In–Out span, with a floor of 0.1 s. Its size has a floor of
    /// 1 pixel.
    /// </summary>
    private double CurDuration => OpenComp == null ? proj.Duration : Math.Max(0.1, OpenComp.OutPoint - OpenComp.InPoint);
    private int CurW => OpenComp == null ? proj.Width : (int)Math.Max(1, OpenComp.Width);
    private int CurH => OpenComp == null ? proj.Height : (int)Math.Max(1, OpenComp.Height);

    /// <summary>Renders the composition currently open in the editor into a full-resolution canvas.</summary>
    private Canvas BuildCurrentPreview()
        => Renderer.BuildCanvas(Cur, CurW, CurH, time, proj.Fps, PreviewBackground, 0);

    /// <summary>
    /// Converts compPath into one list index per nesting level. Conversion stops at the first
    /// composition that is not found in its parent's list.
    /// </summary>
    private List<int> PathIndexes()
    {
        var idx = new List<int>();
        var list = proj.Layers;
        foreach (var c in compPath)
        {
            int i = list.IndexOf(c);
            if (i < 0) break;
            idx.Add(i);
            list = c.Children;
        }
        return idx;
    }

    /// <summary>
    /// Rebuilds compPath from indices. It stops at the first index that is out of range or points
    /// to a non-composition, so a changed project gives a shallower path rather than an error.
    /// </summary>
    private void RestorePath(List<int> idx)
    {
        compPath.Clear();
        var list = proj.Layers;
        foreach (var i in idx)
        {
            if (i < 0 || i >= list.Count || list[i].Type != LayerType.Comp) break;
            compPath.Add(list[i]);
            list = list[i].Children;
        }
    }

    private void EnterComp(Layer comp)
    {
        // Only a composition layer at the current level can be entered.
        if (comp.Type != LayerType.Comp || !Cur.Contains(comp)) return;
        if (playing) TogglePlay();
        compPath.Add(comp);
        // The playhead becomes composition-local time. With time 5 and the composition's In at 3
        // it becomes 2, clamped to the composition's duration.
        time = Math.Clamp(time - comp.InPoint, 0, CurDuration);
        selected = Cur.FirstOrDefault();
        multi.Clear();
        AfterNavigate();
        Status($"Editing \"{comp.Name}\". Alt+↑ or the breadcrumb goes back.");
    }

    /// <summary>Go back <paramref name="levels"/> compositions.</summary>
    private void ExitComp(int levels = 1)
    {
        if (compPath.Count == 0) return;
        if (playing) TogglePlay();
        // Each level adds back the exited composition's In and selects it. Leaving [A (In 2), B
        // (In 1)] at time 0.5 with levels 2 gives 1.5, then 3.5, and ends with A selected in the
        // top-level list.
        for (int i = 0; i < levels && compPath.Count > 0; i++)
        {
            var c = compPath[^1];
            compPath.RemoveAt(compPath.Count - 1);
            time += c.InPoint;
            selected = c;
        }
        time = Math.Clamp(time, 0, CurDuration);
        multi.Clear();
        AfterNavigate();
    }

    private void AfterNavigate()
    {
        // Collapsed-effect state is cleared on every navigation, as Restore also does.
        collapsedEffects.Clear();
        UpdateBreadcrumbs();
        RefreshAll();
    }

    private void OpenSelectedComp()
    {
        if (selected?.Type == LayerType.Comp) EnterComp(selected);
        else Status("Select a composition layer to open it (or pre-compose layers with Ctrl+Shift+C).");
    }

    private void UpdateBreadcrumbs()
    {
        Breadcrumbs.Children.Clear();
        // Each crumb's levelsUp is how many compositions to exit to reach it. At depth 2, "Main"
        // gets 2, the first composition 1, and the second is the current, unclickable one.
        int depth = compPath.Count;
        Crumb("Main", depth, depth == 0);
        for (int i = 0; i < depth; i++)
        {
            Breadcrumbs.Children.Add(Glyph("\uE76C", 8, Res("FgDim")));
            Crumb(compPath[i].Name, depth - 1 - i, i == depth - 1);
        }
    }

    private void Crumb(string text, int levelsUp, bool current)
    {
        if (current)
        {
            Breadcrumbs.Children.Add(new TextBlock
            {
                Text = text, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            });
        }
        else
        {
            var b = new Button
            {
                Style = (Style)FindResource("IconButton"), Content = text, Foreground = Res("Accent"),
                Padding = new Thickness(6, 1, 6, 1),
                ToolTip = levelsUp == 1 ? CmdTip("Back to parent composition") : $"Back to {text}"
            };
            b.Click += (_, _) => ExitComp(levelsUp);
            Breadcrumbs.Children.Add(b);
        }
    }

    // ---------------- Multi-select ----------------
    /// <summary>The selected layers, in timeline order.</summary>
    private List<Layer> SelectedLayers()
    {
        // The primary and the extras are merged, then filtered through Cur. The result is in
        // timeline order and leaves out layers that are no longer at this level.
        var set = new HashSet<Layer>(multi);
        if (selected != null) set.Add(selected);
        return Cur.Where(set.Contains).ToList();
    }

    private bool IsSelected(Layer l) => l == selected || multi.Contains(l);

    /// <summary>
    /// Restores the selection rules: selected is in Cur or null, multi is empty without a primary,
    /// and multi holds neither the primary nor layers outside Cur.
    /// </summary>
    private void NormalizeSelection()
    {
        if (selected != null && !Cur.Contains(selected)) selected = null;
        if (selected == null) multi.Clear();
        multi.RemoveWhere(l => l == selected || !Cur.Contains(l));
    }

    /// <summary>Plain click selects one layer; Ctrl/Cmd+click toggles; Shift+click ranges.</summary>
    private void ClickSelect(Layer l)
    {
        var mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+click on a selected layer removes it. If it was the primary, some other layer
            // from multi is promoted to primary.
            if (IsSelected(l))
            {
                multi.Remove(l);
                if (selected == l) { selected = multi.FirstOrDefault(); if (selected != null) multi.Remove(selected); }
            }
            else { if (selected != null) multi.Add(selected); selected = l; }
        }
        else if (mods.HasFlag(ModifierKeys.Shift) && selected != null)
        {
            int a = Cur.IndexOf(selected), b = Cur.IndexOf(l);
            multi.Clear();
            // Shift+click selects the inclusive range between the primary and the clicked layer,
            // in either direction, and then makes the clicked layer the primary.
            for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) multi.Add(Cur[i]);
            selected = l; multi.Remove(l);
        }
        else
        {
            // A plain click on a layer that is already selected keeps the group and only changes
            // which layer is primary.
            if (!IsSelected(l)) multi.Clear();
            selected = l; multi.Remove(l);
        }
    }

    private void SelectAll()
    {
        if (Cur.Count == 0) return;
        // The first layer becomes the primary and every other layer goes into multi.
        selected = Cur[0]; multi.Clear();
        foreach (var l in Cur.Skip(1)) multi.Add(l);
        RefreshTimeline(); RefreshProps();
        Status($"Selected {Cur.Count} layers");
    }

    private void Precompose()
    {
        var layers = SelectedLayers();
        if (layers.Count == 0) { Status("Select one or more layers (Ctrl+click / Shift+click), then pre-compose."); return; }
        // The new composition spans from the earliest In to the latest Out. For layers at 2–4 and
        // 3–6, it covers 2–6.
        double start = layers.Min(l => l.InPoint), end = layers.Max(l => l.OutPoint);
        // Taken from the topmost selected layer before any removal, this index is where the
        // composition will be inserted.
        int idx = Cur.IndexOf(layers[0]);

        var comp = new Layer
        {
            Type = LayerType.Comp, Name = $"Comp {AllLayers(proj.Layers).Count(x => x.Type == LayerType.Comp) + 1}",
            Width = CurW, Height = CurH, InPoint = start, OutPoint = end
        };
        // The composition is centered in the current frame, using the current level's size.
        comp.Props["Position X"].Base = CurW / 2.0;
        comp.Props["Position Y"].Base = CurH / 2.0;

        foreach (var l in layers)
        {
            Cur.Remove(l);
            // Each child is shifted by -start into composition-local time, so the example layers
            // become 0–2 and 1–4.
            ShiftLayerTime(l, -start);
            comp.Children.Add(l);
        }
        // Math.Min keeps the insert index within the list after the removals have shortened it.
        Cur.Insert(Math.Min(idx, Cur.Count), comp);
        selected = comp; multi.Clear();
        RefreshAll();
        Status($"Pre-composed {layers.Count} layer{(layers.Count == 1 ? "" : "s")} into \"{comp.Name}\". Double-click it (or Enter) to open, F2 to rename.");
    }
}
