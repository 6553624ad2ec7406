/*
 * Builds the property-panel rows for animatable values and effect cards, drives mouse work on the
 * timeline canvas, runs playback, dispatches keyboard shortcuts and exports frames. Window-level
 * state ties these together: `time` is the playhead, and `drag`, `dragLayer` and `dragOffset`
 * carry a timeline gesture from `Tl_Down` (which picks the mode and captures the mouse) through
 * `Tl_Move` (which applies it) to `Tl_Up` (which releases and checkpoints once). Playback derives
 * the playhead from a stopwatch and loops over the work area. Export renders every frame to
 * numbered PNGs and, for MP4, passes that sequence to an ffmpeg process, then deletes the
 * temporary folder on success.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MotionStudio;

public partial class MainWindow : Window
{
    // ---------- property rows ----------
    void AnimRow(string name, AnimProp p, ParamDef def = null)
    {
        // Without a ParamDef the step is 1 and the range is ±1e9, so the value is effectively
        // unclamped.
        double step = def?.Step ?? 1;
        double min = def?.Min ?? -1e9;
        double max = def?.Max ?? 1e9;
        // `keyed` (a key within Tol of the playhead) picks the diamond glyph and tooltip of the
        // toggle button, while `animated` (any keys at all) enables the previous, next and clear
        // buttons.
        bool keyed = p.KeyNear(time, Tol) != null;
        bool animated = p.Keys.Count > 0;
        TextBox box = Box(Fmt(p.ValueAt(time)), v => SetProp(p, v, min, max), 74);
        // Scrubbing the label writes the value directly and only refreshes the box text and the
        // preview, instead of going through `AfterEdit` as typed edits in `SetProp` do.
        FrameworkElement label = ScrubLabel(name, animated, () => p.ValueAt(time), v =>
        {
            v = Math.Clamp(v, min, max);
            // On an animated property the value becomes a key at the playhead, and otherwise it
            // replaces the static Base.
            if (p.Keys.Count > 0) p.SetKey(time, v, Tol);
            else p.Base = v;
            box.Text = Fmt(v);
            UpdatePreview();
        }, step);
        Button prev = IconBtn("\uE76B", "Previous keyframe", () =>
        {
            // The search starts before `time - Tol`, so a key sitting on the playhead is skipped.
            // Taking the last match in list order gives the nearest earlier key when Keys is kept
            // in time order.
            Keyframe k = p.Keys.LastOrDefault(x => x.Time < time - Tol);
            if (k != null) SetTime(k.Time, true);
        }, 9);
        Button next = IconBtn("\uE76C", "Next keyframe", () =>
        {
            Keyframe k = p.Keys.FirstOrDefault(x => x.Time > time + Tol);
            if (k != null) SetTime(k.Time, true);
        }, 9);
        prev.IsEnabled = next.IsEnabled = animated;
        Button toggle = new()
        {
            Style = (Style)FindResource("IconButton"),
            Padding = new Thickness(5, 1, 5, 2),
            Margin = new Thickness(0),
            ToolTip = keyed ? "Remove keyframe at the playhead" : "Add keyframe at the playhead",
            Content = new TextBlock { Text = keyed ? "◆" : "◇", FontSize = 14, Foreground = keyed ? Res("Key") : Res("FgDim") }
        };
        toggle.Click += (_, _) => { ToggleKey(p); AfterEdit(); };
        Button clear = IconBtn("\uE711", "Remove all keyframes", () =>
        {
            // The value shown at the playhead is frozen into Base first, so after the keys are
            // cleared the property keeps its current look rather than reverting to an older Base.
            p.Base = p.ValueAt(time);
            p.Keys.Clear();
            AfterEdit();
        }, 9);
        clear.IsEnabled = animated;
        StackPanel tools = new() { Orientation = Orientation.Horizontal };
        tools.Children.Add(box);
        tools.Children.Add(prev);
        tools.Children.Add(toggle);
        tools.Children.Add(next);
        tools.Children.Add(clear);
        Row(label, tools);
    }

    void SetProp(AnimProp p, string text, double min, double max)
    {
        // Unparseable text rebuilds the rows, which puts the stored value back into the box.
        if (!Num(text, out double v)) { RefreshProps(); return; }
        v = Math.Clamp(v, min, max);
        if (p.Keys.Count > 0) p.SetKey(time, v, Tol);
        else p.Base = v;
        AfterEdit();
    }

    void ToggleKey(AnimProp p)
    {
        Keyframe k = p.KeyNear(time, Tol);
        if (k != null)
        {
            p.Keys.Remove(k);
            // Removing the last key copies its value into Base. For example, if the only key is
            // 0.8 and Base is 0, the property stays at 0.8 instead of jumping to 0.
            if (p.Keys.Count == 0) p.Base = k.Value;
        }
        else p.SetKey(time, p.ValueAt(time), Tol);
    }

    void EffectBlock(Layer l, int index)
    {
        EffectInstance fx = l.Effects[index];
        EffectInfo info = EffectCatalog.Info(fx.Type);
        Color catColor = Hex(EffectCatalog.CategoryColor(info.Category));
        // Collapse state is kept per effect instance reference, not per index or type.
        bool collapsed = collapsedEffects.Contains(fx);
        StackPanel body = new();
        Border card = new()
        {
            Background = Res("Panel2"), BorderBrush = Res("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Margin = new Thickness(10, 4, 10, 4), Child = body
        };
        DockPanel head = new() { Margin = new Thickness(4, 4, 4, 4) };
        Button fold = IconBtn(collapsed ? "\uE76C" : "\uE70D", collapsed ? "Expand" : "Collapse", () =>
        {
            // `Remove` returns false when the effect is absent, so this one line toggles
            // membership.
            if (!collapsedEffects.Remove(fx)) collapsedEffects.Add(fx);
            RefreshProps();
        }, 8);
        DockPanel.SetDock(fold, Dock.Left);
        head.Children.Add(fold);
        CheckBox enabled = new() { IsChecked = fx.Enabled, ToolTip = "Enable / disable this effect", Margin = new Thickness(2, 0, 8, 0) };
        enabled.Click += (_, _) => { fx.Enabled = enabled.IsChecked.GetValueOrDefault(); AfterEdit(); };
        DockPanel.SetDock(enabled, Dock.Left);
        head.Children.Add(enabled);
        Button remove = IconBtn("\uE74D", "Remove effect", () =>
        {
            l.Effects.Remove(fx);
            // The effect is also dropped from `collapsedEffects` so that set does not keep a
            // reference to a removed instance.
            collapsedEffects.Remove(fx);
            AfterEdit();
        }, 11);
        Button down = IconBtn("\uE70D", "Move down (applied later)", () => MoveEffect(l, index, 1), 10);
        Button up = IconBtn("\uE70E", "Move up (applied earlier)", () => MoveEffect(l, index, -1), 10);
        // With a single effect, both `up` and `down` end up disabled.
        up.IsEnabled = index > 0;
        down.IsEnabled = index < l.Effects.Count - 1;
        // Each button is docked right in turn, so `remove` sits at the far right with `down` and
        // then `up` to its left. The title is added last and fills the remaining space.
        foreach (Button b in new[] { remove, down, up })
        {
            DockPanel.SetDock(b, Dock.Right);
            head.Children.Add(b);
        }
        StackPanel title = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock { Text = info.Name, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        title.Children.Add(Chip(info.Category, catColor));
        title.ToolTip = info.Description;
        if (!fx.Enabled) title.Opacity = 0.45;
        head.Children.Add(title);
        Border strip = new() { BorderBrush = B(catColor, 255), BorderThickness = new Thickness(3, 0, 0, 0) };
        // The strip's bottom-left corner is rounded only when collapsed, because the strip is then
        // the card's last visible part.
        strip.CornerRadius = new CornerRadius(5, 0, 0, collapsed ? 5 : 0);
        strip.Child = head;
        body.Children.Add(strip);
        if (!collapsed)
        {
            body.Children.Add(new Border { Height = 1, Background = Res("Line") });
            StackPanel rows = new() { Margin = new Thickness(0, 4, 0, 6) };
            body.Children.Add(rows);
            // `Row` writes into `rowTarget` with `rowMargin`, so these are swapped to route the
            // parameter rows into this card and restored afterwards for the rest of the panel.
            Panel oldTarget = rowTarget;
            Thickness oldMargin = rowMargin;
            rowTarget = rows;
            rowMargin = new Thickness(10, 2, 8, 2);
            if (EffectCatalog.HasColor(fx.Type))
                Row(EffectCatalog.HasColor2(fx.Type) ? "Color 1" : "Color", ColorField(fx.ColorHex, v => { fx.ColorHex = v; UpdatePreview(); }));
            if (EffectCatalog.HasColor2(fx.Type))
                Row("Color 2", ColorField(fx.Color2Hex, v => { fx.Color2Hex = v; UpdatePreview(); }));
            if (info.Category == "AI" && !AiModels.Installed)
                Row("AI model", new TextBlock
                {
                    Text = AiModels.Downloading ? "Downloading…" : "Not downloaded yet: re-add the effect to get it.",
                    Foreground = Res("Key"), TextWrapping = TextWrapping.Wrap
                });
            foreach (ParamDef pd in EffectCatalog.Params(fx.Type))
            {
                // Parameters missing from `fx.Props` are created at their default and stored, so
                // building the panel also fills in absent parameters.
                if (!fx.Props.TryGetValue(pd.Name, out AnimProp prop))
                {
                    prop = new AnimProp { Base = pd.Default };
                    fx.Props[pd.Name] = prop;
                }
                AnimRow(pd.Name, prop, pd);
            }
            rowTarget = oldTarget;
            rowMargin = oldMargin;
        }
        sectionTarget.Children.Add(card);
    }

    // ============================ timeline drawing ============================
    void Put(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); Tl.Children.Add(e); }

    /// <summary>
    /// At 60 s or more the label uses m:ss, for example 75.4 → "1:15". Below that it uses the
    /// formatted seconds plus "s".
    /// </summary>
    static string RulerLabel(double t) => t >= 60 ? $"{(int)t / 60}:{(int)t % 60:00}" : Fmt(t) + "s";

    void Tl_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Each wheel notch scales zoom by 1.15 or by its inverse within the slider's range.
        // Without Ctrl the event is left unhandled so normal scrolling still works.
        ZoomSlider.Value = Math.Clamp(ZoomSlider.Value * (e.Delta > 0 ? 1.15 : 1 / 1.15), ZoomSlider.Minimum, ZoomSlider.Maximum);
        e.Handled = true;
    }

    // ---------- timeline mouse ----------
    void Tl_Down(object sender, MouseButtonEventArgs e)
    {
        FocusEditor();
        Point p = e.GetPosition(Tl);
        // In the ruler, clicks over the label column are ignored and others start a scrub.
        // Capturing the mouse keeps move and up events arriving after the pointer leaves the
        // canvas.
        if (p.Y < RulerH)
        {
            if (p.X < LabelW) return;
            drag = DragMode.Scrub;
            Tl.CaptureMouse();
            // Canvas x maps to seconds as (x − LabelW) / pps. For example, pps 100 and x = LabelW
            // + 250 gives 2.5 s.
            SetTime((p.X - LabelW) / pps, true);
            return;
        }
        // A click below the last row, or above the first, clears all selection.
        int row = (int)((p.Y - RulerH) / RowH);
        if (row < 0 || row >= Cur.Count)
        {
            selected = null;
            multi.Clear();
            RefreshTimeline();
            RefreshProps();
            return;
        }
        Layer l = Cur[row];
        if (p.X < SwitchesEnd)
        {
            // Switch columns are chosen by x: below 26 toggles visibility, 26–48 solo, 48–70 lock,
            // and the rest up to `SwitchesEnd` cycles the label colour through 0–8.
            if (p.X < 26) ToggleVisible(l);
            else if (p.X < 48) { l.Solo = !l.Solo; UpdatePreview(); RefreshTimeline(); Checkpoint(); }
            else if (p.X < 70) { l.Locked = !l.Locked; RefreshTimeline(); Checkpoint(); }
            else { l.Label = (l.Label + 1) % 9; RefreshTimeline(); Checkpoint(); }
            if (l == selected) RefreshProps();
            return;
        }
        double x0 = LabelW + l.InPoint * pps;
        double x1 = LabelW + l.OutPoint * pps;
        // On a double-click, the name column renames the layer, the bar of a comp layer opens that
        // comp, and anything else renames.
        if (e.ClickCount == 2)
        {
            selected = l;
            multi.Clear();
            if (p.X < LabelW) { BeginRename(l); return; }
            if (l.Type == LayerType.Comp) { EnterComp(l); return; }
            BeginRename(l);
            return;
        }
        ClickSelect(l);
        // When `ClickSelect` leaves the layer unselected, no drag starts.
        if (!IsSelected(l))
        {
            RefreshTimeline();
            RefreshProps();
            return;
        }
        // A locked layer refuses drags on its bar and trim handle, but clicks beyond the bar still
        // fall through to scrubbing.
        if (l.Locked && p.X >= x0 && p.X <= x1 + 3)
        {
            RefreshTimeline();
            RefreshProps();
            Status("\"" + l.Name + "\" is locked. Click its lock switch (or press L) to edit timing.");
            return;
        }
        // The trim handle spans from 7 px inside the bar's end to 3 px past it. It is tested
        // before move, so the handle wins at the right edge.
        if (p.X >= x1 - 7 && p.X <= x1 + 3)
        {
            drag = DragMode.TrimOut;
            dragLayer = l;
            Tl.CaptureMouse();
        }
        else if (p.X >= x0 && p.X < x1 - 7)
        {
            drag = DragMode.Move;
            dragLayer = l;
            // `dragOffset` is the grab point relative to InPoint, so the layer keeps its position
            // under the cursor instead of jumping.
            dragOffset = (p.X - LabelW) / pps - l.InPoint;
            Tl.CaptureMouse();
        }
        else if (p.X > LabelW)
        {
            drag = DragMode.Scrub;
            Tl.CaptureMouse();
            SetTime((p.X - LabelW) / pps, true);
            return;
        }
        RefreshTimeline();
        RefreshProps();
    }

    void Tl_Move(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(Tl);
        if (drag == DragMode.None)
        {
            // Hover feedback repeats the hit-testing of `Tl_Down`, so the cursor predicts what a
            // click will do. Locked layers show the default cursor.
            int row = (int)((p.Y - RulerH) / RowH);
            SetHoverRow(p.Y >= RulerH ? row : -1);
            Cursor cursor = null;
            if (p.Y >= RulerH && row >= 0 && row < Cur.Count)
            {
                Layer l = Cur[row];
                double x0 = LabelW + l.InPoint * pps;
                double x1 = LabelW + l.OutPoint * pps;
                if (p.X < SwitchesEnd) cursor = Cursors.Hand;
                else if (l.Locked) cursor = null;
                else if (p.X >= x1 - 7 && p.X <= x1 + 3) cursor = Cursors.SizeWE;
                else if (p.X >= x0 && p.X < x1 - 7) cursor = Cursors.SizeAll;
            }
            Tl.Cursor = cursor;
            return;
        }
        double t = (p.X - LabelW) / pps;
        switch (drag)
        {
            case DragMode.Scrub:
                SetTime(t, false);
                return;
            case DragMode.Move:
                if (dragLayer != null)
                {
                    Layer grabbed = dragLayer;
                    List<Layer> moving = IsSelected(grabbed) ? SelectedLayers() : new List<Layer> { grabbed };
                    // The shift is measured against the grabbed layer's current InPoint, because
                    // earlier moves were already applied. It is clamped so no moving layer starts
                    // before 0: with InPoints 1.0 and 0.4, a requested −0.6 becomes −0.4.
                    double shift = t - dragOffset - grabbed.InPoint;
                    shift = Math.Max(shift, -moving.Min(g => g.InPoint));
                    foreach (Layer l in moving)
                    {
                        l.InPoint += shift;
                        l.OutPoint += shift;
                        // Keyframe times are absolute, so they are shifted along with the layer to
                        // keep its animation attached.
                        foreach (AnimProp prop in l.AllProps())
                            foreach (Keyframe k in prop.Keys)
                                k.Time += shift;
                    }
                    RefreshTimeline();
                    UpdatePreview();
                    return;
                }
                break;
            case DragMode.TrimOut:
                if (dragLayer != null)
                {
                    Layer l = dragLayer;
                    // Video layers cannot extend past their source length, InPoint + FrameCount /
                    // SourceFps (for example, 2 + 120/30 = 6 s), and other layers cannot extend
                    // past the comp duration. The minimum length is 0.1 s, and `Math.Max` keeps
                    // the upper bound at or above the lower one so `Clamp` gets a valid range.
                    double limit = l.Type == LayerType.Video ? l.InPoint + l.FrameCount / l.SourceFps : CurDuration;
                    l.OutPoint = Math.Clamp(t, l.InPoint + 0.1, Math.Max(limit, l.InPoint + 0.1));
                    RefreshTimeline();
                    UpdatePreview();
                }
                break;
        }
    }

    void Tl_Up(object sender, MouseButtonEventArgs e)
    {
        // Only a gesture started in `Tl_Down` reaches here, so one checkpoint is recorded per drag
        // rather than per move.
        if (drag == DragMode.None) return;
        drag = DragMode.None;
        dragLayer = null;
        Tl.ReleaseMouseCapture();
        RefreshProps();
        Checkpoint();
    }

    // ---------- transport ----------
    void Play_Click(object sender, RoutedEventArgs e) => TogglePlay();
    void Start_Click(object sender, RoutedEventArgs e) => SetTime(0, true);
    void End_Click(object sender, RoutedEventArgs e) => SetTime(CurDuration, true);
    /// <summary>
    /// One frame step is 1 / Fps, for example 0.0333 s at 30 fps.
    /// </summary>
    void PrevFrame_Click(object sender, RoutedEventArgs e) => SetTime(time - 1.0 / proj.Fps, true);
    void NextFrame_Click(object sender, RoutedEventArgs e) => SetTime(time + 1.0 / proj.Fps, true);

    void TogglePlay()
    {
        if (playing)
        {
            timer.Stop();
            playing = false;
            PlayIcon.Text = "\uE768";
            RefreshProps();
            return;
        }
        playing = true;
        PlayIcon.Text = "\uE769";
        // Playback restarts at WorkStart when the playhead is outside the work area or within 0.01
        // s of its end, and otherwise resumes at the playhead.
        playStart = time < WorkStart || time >= WorkEnd - 0.01 ? WorkStart : time;
        sw.Restart();
        timer.Start();
    }

    void Timer_Tick(object sender, EventArgs e)
    {
        // The playhead follows the stopwatch rather than counting ticks, so playback speed does
        // not depend on the timer interval. Reaching WorkEnd restarts both the stopwatch and the
        // playhead at WorkStart.
        double t = playStart + sw.Elapsed.TotalSeconds;
        if (t >= WorkEnd)
        {
            playStart = WorkStart;
            sw.Restart();
            t = WorkStart;
        }
        SetTime(t, false);
    }

    void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are ignored while a text box or menu item has focus, so typing is not taken
        // over.
        if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is MenuItem) return;
        // Alt combinations arrive as `Key.System` with the real key in `SystemKey`.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys mods = Keyboard.Modifiers;
        // Modifiers must match exactly, and the first matching command runs.
        foreach (Cmd cmd in cmds)
            foreach ((Key k, ModifierKeys m) in cmd.Keys)
                if (k == key && m == mods)
                {
                    cmd.Run();
                    e.Handled = true;
                    return;
                }
    }

    // ---------- export ----------
    void ExportMp4_Click(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dlg = new() { Filter = "MP4 video|*.mp4", FileName = "output.mp4" };
        if (dlg.ShowDialog(this) == true) Export(dlg.FileName, null);
    }

    void ExportPng_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new() { Title = "Choose a folder for the PNG frames" };
        if (dlg.ShowDialog(this) == true) Export(null, dlg.FolderName);
    }

    async Task Export(string mp4, string pngDir)
    {
        // The `busy` flag stops overlapping exports. Playback is stopped so the timer does not
        // move the playhead during the render.
        if (busy) return;
        busy = true;
        if (playing) TogglePlay();
        // An MP4 export renders into a fresh temporary folder, while a PNG export writes straight
        // into the chosen folder.
        string dir = pngDir ?? Path.Combine(Path.GetTempPath(), "MEditor", "render_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            double start = Math.Clamp(proj.WorkStart, 0, proj.Duration);
            // A WorkEnd of 0 or less means the full duration. For example, start 1 s, end 3 s at
            // 30 fps gives first = 30 and total = 60, and at least one frame is always rendered.
            double end = proj.WorkEnd > 0 ? Math.Clamp(proj.WorkEnd, start, proj.Duration) : proj.Duration;
            int first = (int)Math.Round(start * proj.Fps);
            int total = Math.Max(1, (int)Math.Round((end - start) * proj.Fps));
            int W = proj.Width, H = proj.Height;
            string title = mp4 != null ? "Rendering MP4" : "Rendering PNG sequence";
            ShowRenderPanel(title, $"{W} × {H} · {Fmt(proj.Fps)} fps · {start:0.00}s → {end:0.00}s{(start > 0 || end < proj.Duration ? " (work area)" : "")}");
            Stopwatch clock = Stopwatch.StartNew();
            for (int i = 0; i < total; i++)
            {
                if (cancelRender) break;
                // Each frame is built from the project at its own time and laid out at project
                // size. Rendering at 96 dpi makes the bitmap exactly W × H pixels.
                Canvas frame = Renderer.Build(proj, (first + i) / proj.Fps);
                frame.Measure(new Size(W, H));
                frame.Arrange(new Rect(0, 0, W, H));
                frame.UpdateLayout();
                RenderTargetBitmap bmp = new(W, H, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(frame);
                PngBitmapEncoder enc = new();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                // File names are one-based with five digits, which matches the frame_%05d pattern
                // later passed to ffmpeg.
                using (FileStream fs = File.Create(Path.Combine(dir, $"frame_{i + 1:00000}.png")))
                    enc.Save(fs);
                Status($"Rendering frame {i + 1} / {total}");
                // A preview bitmap is passed only on every fourth frame and on the last frame, to
                // limit UI work.
                UpdateRenderPanel(i + 1, total, clock.Elapsed, i % 4 == 0 || i == total - 1 ? bmp : null);
                // Yielding at Background priority lets the window repaint and handle a cancel
                // request between frames.
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
            if (cancelRender)
            {
                // On cancel only the temporary MP4 folder is removed. PNG frames already written
                // to the user's folder stay there.
                if (mp4 != null)
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
                Status("Render cancelled");
                return;
            }
            if (mp4 == null)
            {
                Status("Exported PNG sequence to " + dir);
                return;
            }
            Status("Encoding MP4 with ffmpeg...");
            RenderInfo.Text = "Encoding MP4 with ffmpeg…";
            // Invariant culture keeps a fractional rate such as 29.97 from being written with a
            // comma.
            string fps = proj.Fps.ToString(CultureInfo.InvariantCulture);
            string pattern = Path.Combine(dir, "frame_%05d.png");
            // The `-y` flag overwrites an existing output file. Exit code 0 counts as success and
            // deletes the frames, and any other code keeps them and reports the folder.
            if (await Ffmpeg($"-y -framerate {fps} -i \"{pattern}\" -c:v libx264 -pix_fmt yuv420p \"{mp4}\"") == 0)
            {
                try { Directory.Delete(dir, true); } catch { }
                Status("Exported " + mp4);
                return;
            }
            Dlg.Error(this, "Export failed", "ffmpeg couldn't encode the video. The rendered frames were kept in:\n" + dir);
        }
        catch (Exception ex)
        {
            // Any exception, including ffmpeg failing to start, is reported together with the
            // ffmpeg hint.
            Dlg.Error(this, "Export failed", NeedFfmpeg(ex) + (mp4 != null ? "\n\nRendered frames (if any) are in:\n" + dir : ""));
        }
        finally
        {
            // This cleanup also runs on the early returns for cancel and for PNG export.
            busy = false;
            HideRenderPanel();
            UpdatePreview();
        }
    }

    static string NeedFfmpeg(Exception ex) =>
        ex.Message + "\n\nVideo import and MP4 export need ffmpeg on your PATH (e.g. run: winget install Gyan.FFmpeg).";

    static async Task<int> Ffmpeg(string args)
    {
        ProcessStartInfo psi = new("ffmpeg", args)
        {
            CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
        };
        using Process p = Process.Start(psi);
        // Both pipes are drained concurrently before waiting for exit, so ffmpeg cannot stall on a
        // full output buffer. The captured text is discarded.
        Task<string> err = p.StandardError.ReadToEndAsync();
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        await Task.WhenAll(err, output);
        return p.ExitCode;
    }
}
