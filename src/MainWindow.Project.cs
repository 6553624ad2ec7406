/*
 * Drives the main window's project lifecycle: composition settings, the refresh of preview,
 * timeline and properties, unsaved-change tracking through snapshot strings, the start, open, new
 * and home flows, adding and rearranging layers, and the effects menu and browser. These methods
 * share window state: proj, time, selected, multi, lastSnap, savedSnap, currentPath and
 * autosavePath. ApplyStartChoice resets that state, rebuilds the panels, clears undo history and
 * then marks the fresh snapshot as saved, in that order, so a newly opened project never starts
 * out dirty. Edit paths end in Checkpoint, and ConfirmDiscard reads Dirty only after calling it.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace MotionStudio;

public partial class MainWindow : Window
{
    // ---------------- Effects menu ----------------

    /// <summary>A small tinted label pill.</summary>
    private static Border Chip(string text, Color color) => new()
    {
        Background = B(color, 40),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(5, 1, 5, 1),
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10, Foreground = B(color) },
    };

    /// <summary>
    /// Every layer type without its own arm falls to the default colour, including Video, which is
    /// created further down.
    /// </summary>
    private static Color TypeColor(LayerType t) => t switch
    {
        LayerType.Solid => Hex("#FF5B8CFF"),
        LayerType.Ellipse => Hex("#FFF59E0B"),
        LayerType.Text => Hex("#FF34D399"),
        LayerType.Image => Hex("#FFC084FC"),
        LayerType.Comp => Hex("#FF22D3EE"),
        LayerType.Gradient => Hex("#FF818CF8"),
        LayerType.Polygon => Hex("#FFA3E635"),
        LayerType.Camera => Hex("#FFE2E8F0"),
        LayerType.Light => Hex("#FFFDE68A"),
        _ => Hex("#FFFB7185"),
    };

    // ---------------- UI refresh ----------------

    private void RefreshAll()
    {
        // Full refresh: it also rewrites the time label and both composition captions, and it
        // calls Checkpoint last, after every panel has been rebuilt.
        UpdatePreview();
        RefreshTimeline();
        RefreshProps();
        UpdateTimeLabel();
        // CompSummary always shows the root project settings, while CompInfo uses CurW, CurH and
        // CurDuration and names OpenComp when one is set.
        CompSummary.Text = $"{proj.Width}×{proj.Height} · {Fmt(proj.Fps)} fps · {Fmt(proj.Duration)}s";
        CompInfo.Text = (OpenComp != null ? $"Inside \"{OpenComp.Name}\"   ·   " : "")
            + $"{CurW} × {CurH}   ·   {Fmt(proj.Fps)} fps   ·   {Fmt(CurDuration)} s";
        Checkpoint();
    }

    /// <summary>Redraw the preview after a property change, without rebuilding panels.</summary>
    private void AfterEdit()
    {
        // Lighter than RefreshAll: it skips the time label and the composition captions, which a
        // property edit does not change.
        UpdatePreview();
        RefreshTimeline();
        RefreshProps();
        Checkpoint();
    }

    private void UpdatePreview()
    {
        // Draft rendering is on only while playing with the setting enabled, and the finally block
        // switches it off even if building the preview throws, so later renders are not left in
        // draft mode.
        Renderer.Draft = playing && AppSettings.Current.DraftPlayback;
        try { PreviewHost.Child = BuildCurrentPreview(); }
        finally { Renderer.Draft = false; }
        // The overlay and selection are drawn after the new preview child is set, so they sit on
        // the current frame.
        DrawOverlay();
        DrawSelection();
    }

    private void UpdateTimeLabel()
    {
        // Example: time 2.5 s at 30 fps gives frame 75 and s = 2, so the label reads 00:02:15. For
        // 29.97 fps fpsi rounds to 30, and Math.Max keeps it at least 1 so the divisions below
        // never divide by zero.
        var frame = (int)Math.Round(time * proj.Fps);
        int fpsi = Math.Max(1, (int)Math.Round(proj.Fps));
        int s = frame / fpsi;
        TimeText.Text = $"{s / 60:00}:{s % 60:00}:{frame % fpsi:00}";
        // The total frame count uses CurDuration, so inside an open composition it counts that
        // composition's length.
        FrameText.Text = $"frame {frame} / {(int)Math.Round(CurDuration * proj.Fps)}   ·   {time:0.00} s";
    }

    private void SmoothChanged()
    {
        // Smooth is set through the type name, so the flag applies to every AnimProp at once; only
        // the preview is redrawn.
        AnimProp.Smooth = SmoothCheck.IsChecked == true;
        UpdatePreview();
    }

    private void SetTime(double t, bool props = true)
    {
        // The playhead is clamped to 0..CurDuration. Passing props false skips rebuilding the
        // properties panel.
        time = Math.Clamp(t, 0, CurDuration);
        UpdatePreview();
        RefreshTimeline();
        UpdateTimeLabel();
        if (props) RefreshProps();
    }

    /// <summary>The sample project so the app is not empty on first launch.</summary>
    private void SeedDemo()
    {
        // Builds three layers and adds them in order title, ball, background; index 0 is the front
        // (Forward moves toward it), so the background ends up at the back.
        proj = new Project();
        var title = NewLayer(LayerType.Text, "Title");
        title.Text = "MEditor";
        title.Height = 96;
        title.Props["Opacity"].Base = 0;
        // Opacity keys run from 0 at 0 s to 100 at 1.5 s, fading the title in; Base is also set to
        // 0.
        title.Props["Opacity"].SetKey(0, 0, 0.01);
        title.Props["Opacity"].SetKey(1.5, 100, 0.01);
        title.Props["Position Y"].Base = 560;
        // Each path in this code that creates or loads a text layer passes it through
        // EnsureReveal.
        EnsureReveal(title);
        var ball = NewLayer(LayerType.Ellipse, "Circle");
        ball.Width = ball.Height = 220;
        ball.ColorHex = "#FFF59E0B";
        // The circle travels from x 200 to 1080 over six seconds, while its scale goes 50, then
        // 120 at 3 s, then back to 60.
        ball.Props["Position X"].SetKey(0, 200, 0.01);
        ball.Props["Position X"].SetKey(6, 1080, 0.01);
        ball.Props["Position Y"].Base = 300;
        ball.Props["Scale"].SetKey(0, 50, 0.01);
        ball.Props["Scale"].SetKey(3, 120, 0.01);
        ball.Props["Scale"].SetKey(6, 60, 0.01);
        ball.Effects.Add(EffectInstance.Create(EffectType.Glow));
        var bg = NewLayer(LayerType.Solid, "Background");
        // The background covers the whole current composition.
        bg.Width = CurW;
        bg.Height = CurH;
        bg.ColorHex = "#FF1E293B";
        Cur.Add(title);
        Cur.Add(ball);
        Cur.Add(bg);
        // ApplyStartChoice sets selected to null before calling this, so the demo opens with the
        // circle selected.
        selected = ball;
    }

    private void LoadCompFields()
    {
        // Fps and duration are written with the invariant culture, so the decimal separator is '.'
        // in every locale.
        tbW.Text = proj.Width.ToString();
        tbH.Text = proj.Height.ToString();
        tbFps.Text = proj.Fps.ToString(CultureInfo.InvariantCulture);
        tbDur.Text = proj.Duration.ToString(CultureInfo.InvariantCulture);
    }

    private void CompHeader_Click(object sender, MouseButtonEventArgs e)
    {
        // Toggles the composition settings body between visible and collapsed and flips the
        // chevron glyph to match.
        var open = CompBody.Visibility != Visibility.Visible;
        CompBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        CompChevron.Text = open ? "\uE70E" : "\uE70D"; // ChevronUp : ChevronDown
    }

    private void ApplyComp_Click(object sender, RoutedEventArgs e)
    {
        // All four fields must parse and pass range checks together; if any fails, nothing changes
        // and only the warning appears.
        if (int.TryParse(tbW.Text, out var w) && int.TryParse(tbH.Text, out var h)
            && Num(tbFps.Text, out var fps) && Num(tbDur.Text, out var dur)
            && w >= 16 && h >= 16 && fps >= 1 && fps <= 120 && dur > 0)
        {
            // Odd sizes are rounded down to even, so 1921 becomes 1920; the minimum of 16 is even,
            // so 17 becomes 16 and the minimum still holds.
            w -= w % 2;
            h -= h % 2;
            proj.Width = w;
            proj.Height = h;
            proj.Fps = fps;
            proj.Duration = dur;
            // Pulls the playhead back when the new duration is shorter than the current time.
            time = Math.Min(time, dur);
            // Rewrites the text boxes so they show the rounded values that were actually applied.
            LoadCompFields();
            RefreshAll();
            Status("Composition updated");
        }
        else Dlg.Warning(this, "Check the composition settings",
                "Width and height must be at least 16, frame rate 1–120 and duration more than 0.");
    }

    // ---------------- Unsaved changes ----------------

    private void UpdateTitle()
    {
        // A leading dot in the window title marks unsaved changes.
        Title = $"{(Dirty ? "● " : "")}{ProjectName} — {AppInfo.Name}";
        UpdateSaveIndicator();
    }

    /// <summary>True when the project differs from the last save (or never has been saved).</summary>
    private bool Dirty => lastSnap.Length > 0 && lastSnap != savedSnap;
    /// <summary>
    /// Untitled is used until the project has a path; otherwise the title is the file name without
    /// its extension.
    /// </summary>
    private string ProjectName => currentPath == null ? "Untitled" : System.IO.Path.GetFileNameWithoutExtension(currentPath);

    private void MarkSaved()
    {
        // Treats the latest snapshot as the saved one, which makes Dirty false until the next
        // differing checkpoint.
        savedSnap = lastSnap;
        UpdateTitle();
    }

    /// <summary>Ask what to do with unsaved changes. Returns false to cancel the action.</summary>
    private bool ConfirmDiscard(string action)
    {
        // Checkpoint runs first so edits not yet recorded are counted before Dirty is read.
        Checkpoint();
        if (!Dirty)
        {
            // With nothing to lose, the autosave is cleared and the action proceeds without
            // asking.
            ClearAutoSave();
            return true;
        }
        // Cancel is the default result. The hint shows the last save time (and path) when one is
        // known, a never-saved notice for an untitled project, and nothing otherwise.
        var r = Dlg.Show(this, DlgKind.Save,
            $"Save changes to “{ProjectName}”?",
            $"You have unsaved changes. They'll be lost if you don't save them before {action}.",
            new[]
            {
                new DlgButton("discard", "Don't save", false, true, false),
                new DlgButton("cancel", "Cancel", false, false, false),
                new DlgButton("save", "Save", true, false, false),
            }, "cancel",
            preview: PreviewImage(420),
            hint: lastSavedAt is DateTime t
                ? $"Last saved at {t:HH:mm}" + (currentPath != null ? "  ·  " + currentPath : "")
                : currentPath == null ? "This project has never been saved." : null);
        if (r == "cancel") return false;
        if (r == "discard")
        {
            ClearAutoSave();
            return true;
        }
        // Any result other than cancel or discard reaches this save.
        Save(false);
        return !Dirty; // Save can cancel; then keep the edits
    }

    // ---------------- Start ----------------

    /// <summary>Load a project file; null (with a message) when it cannot be read.</summary>
    private Project? ReadProject(string path)
    {
        try
        {
            // A JSON literal null deserializes to null, so it is turned into an exception and
            // reported by the same catch as read and parse errors.
            var p = System.Text.Json.JsonSerializer.Deserialize<Project>(File.ReadAllText(path))
                ?? throw new InvalidDataException("The file is empty.");
            // AllLayers also reaches text layers inside nested compositions, so they all get
            // EnsureReveal.
            foreach (var l in AllLayers(p.Layers).Where(x => x.Type == LayerType.Text)) EnsureReveal(l);
            // Missing media does not fail the load; the project still opens, with a warning giving
            // the count, for example "2 imported picture/video files are missing".
            var missing = ResolveMedia(p, path);
            if (missing > 0)
                Dlg.Warning(this, "Some media is missing",
                    $"{missing} imported picture/video file{(missing == 1 ? " is" : "s are")} missing, so " +
                    $"{(missing == 1 ? "that layer" : "those layers")} will be empty.\n\n" +
                    "Save the project once with the media available and MEditor copies it into the project's Media folder.");
            return p;
        }
        catch (Exception ex)
        {
            // Every failure ends here: the message is shown and null tells the caller not to
            // switch projects.
            Dlg.Error(this, "Couldn't open the project", ex.Message);
            return null;
        }
    }

    private void ApplyStartChoice(StartChoice c, bool startup = false)
    {
        Project? loaded = null;
        // Open and recover both read the file at c.Path; only the later naming and saved-state
        // handling differ.
        var recovering = c.Kind == "recover";
        if ((c.Kind == "open" || recovering) && c.Path != null)
        {
            loaded = ReadProject(c.Path);
            if (loaded == null)
            {
                // Outside startup the method returns before any state is reset, so a failed open
                // leaves the current project untouched.
                if (startup) c = new StartChoice(); // fall back to the demo
                else return;
            }
        }
        // Playback stops and the navigation path, selections, collapsed effects, playhead and file
        // bookkeeping are reset before the new project is installed.
        if (playing) TogglePlay();
        compPath.Clear();
        multi.Clear();
        collapsedEffects.Clear();
        selected = null;
        time = 0;
        currentPath = null;
        autosavePath = null;
        lastSavedAt = null;
        if (loaded != null)
        {
            proj = loaded;
            if (recovering)
            {
                // Edits live in the autosave; the human name comes from the record
                var name = ProjectFiles.ListAutoSaves().FirstOrDefault(a => a.File == c.Path).Origin;
                currentPath = name;
                autosavePath = c.Path;
            }
            else
            {
                currentPath = c.Path;
                RecentProjects.Add(c.Path!);
                // The file's modification time becomes the "Last saved at" hint shown by
                // ConfirmDiscard.
                lastSavedAt = File.GetLastWriteTime(c.Path!);
            }
        }
        else if (c.Kind == "blank")
        {
            // A blank project normalises the choice the same way ApplyComp_Click does: width 15
            // becomes 14 and is then lifted to 16, fps is clamped to 1–120, and duration is at
            // least 0.1 s.
            proj = new Project
            {
                Width = Math.Max(16, c.Width - c.Width % 2),
                Height = Math.Max(16, c.Height - c.Height % 2),
                Fps = Math.Clamp(c.Fps, 1, 120),
                Duration = Math.Max(0.1, c.Duration),
            };
        }
        else SeedDemo();
        LoadCompFields();
        UpdateBreadcrumbs();
        RefreshAll();
        // Undo history is cleared after the refresh, then lastSnap is taken from the new state and
        // MarkSaved copies it to savedSnap, so the new project starts clean with nothing to undo.
        undoStack.Clear();
        redoStack.Clear();
        lastSnap = Snap();
        UpdateUndoButtons();
        MarkSaved();
        if (recovering && loaded != null)
        {
            savedSnap = ""; // unsaved work still open → Ctrl+S asks where to save
            UpdateTitle();
            Status("Recovered your unsaved work. Press Ctrl+S to keep it.");
        }
        else Status(loaded != null ? "Opened " + currentPath
            : c.Kind == "blank" ? $"New project · {proj.Width} × {proj.Height} · {Fmt(proj.Fps)} fps · {Fmt(proj.Duration)} s. Add a layer from the toolbar to begin."
            : "Demo project loaded. Press Space to play.");
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // A new blank project reuses the current composition's size, frame rate and duration.
        if (!ConfirmDiscard("starting a new project")) return;
        ApplyStartChoice(new StartChoice { Kind = "blank", Width = proj.Width, Height = proj.Height,
            Fps = proj.Fps, Duration = proj.Duration });
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard("opening another project")) return;
        var dlg = new OpenFileDialog { Filter = "MEditor project|*.msproj" };
        if (dlg.ShowDialog(this) != true) return;
        ApplyStartChoice(new StartChoice { Kind = "open", Path = dlg.FileName });
    }

    private void ShowHome()
    {
        if (playing) TogglePlay();
        // The home window is modal, and ConfirmDiscard runs only after the user picks something,
        // so closing it without a choice changes nothing.
        var win = new HomeWindow(ffmpegFound, canCancel: true) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        win.ShowDialog();
        if (win.Result == null) return;
        if (!ConfirmDiscard("leaving this project")) return;
        ApplyStartChoice(win.Result);
    }

    private void Logo_Click(object sender, MouseButtonEventArgs e) => ShowHome();

    private void Save_Click(object sender, RoutedEventArgs e) => Save(false);

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    // ---------------- Layers ----------------

    /// <summary>Create a layer in the open composition and centre it there.</summary>
    private Layer NewLayer(LayerType type, string baseName)
    {
        // The number counts existing layers of the same type in the open composition, so with two
        // solids present the next is "Solid 3". The layer spans the whole composition and is
        // centred.
        var layer = new Layer
        {
            Type = type,
            Name = $"{baseName} {Cur.Count(x => x.Type == type) + 1}",
            InPoint = 0,
            OutPoint = CurDuration,
        };
        layer.Props["Position X"].Base = CurW / 2.0;
        layer.Props["Position Y"].Base = CurH / 2.0;
        return layer;
    }

    private void Insert(Layer l)
    {
        // Index 0 is the front of the stack, so new layers appear on top and become the only
        // selection.
        Cur.Insert(0, l);
        selected = l;
        multi.Clear();
        RefreshAll();
    }

    private void AddSolid_Click(object sender, RoutedEventArgs e)
    {
        var l = NewLayer(LayerType.Solid, "Solid");
        l.Width = CurW;
        l.Height = CurH;
        l.ColorHex = "#FF3B82F6";
        Insert(l);
    }

    private void AddEllipse_Click(object sender, RoutedEventArgs e)
    {
        var l = NewLayer(LayerType.Ellipse, "Ellipse");
        l.Width = 300;
        l.Height = 300;
        l.ColorHex = "#FFF59E0B";
        Insert(l);
    }

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        var l = NewLayer(LayerType.Text, "Text");
        l.Text = "Hello";
        l.Height = 120;
        l.ColorHex = "#FFFFFFFF";
        EnsureReveal(l);
        Insert(l);
    }

    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // If the picture loads as null, the import stops without a message.
            var img = Renderer.Load(dlg.FileName);
            if (img == null) return;
            var l = NewLayer(LayerType.Image, "Image");
            l.Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
            l.SourcePath = dlg.FileName;
            l.Width = img.PixelWidth;
            l.Height = img.PixelHeight;
            // Large images are scaled down to fit: a 3840×2160 image in a 1920×1080 composition
            // gives fit 0.5 and Scale 50. Images that already fit keep their default scale.
            double fit = Math.Min((double)CurW / img.PixelWidth, (double)CurH / img.PixelHeight);
            if (fit < 1) l.Props["Scale"].Base = Math.Round(fit * 100, 1);
            Insert(l);
        }
        catch (Exception ex) { Dlg.Error(this, "Couldn't import the picture", ex.Message); }
    }

    private async void AddVideo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Video|*.mp4;*.mov;*.mkv;*.avi;*.webm|All files|*.*" };
        // The busy flag blocks a second import while ffmpeg runs; it is set only after the file
        // dialog and is cleared in finally.
        if (dlg.ShowDialog(this) != true || busy) return;
        busy = true;
        try
        {
            // Each import extracts into its own temp folder, so frames from different videos never
            // mix.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MEditor", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var pattern = System.IO.Path.Combine(folder, "f_%05d.png");
            var fps = proj.Fps.ToString(CultureInfo.InvariantCulture);
            Status("Extracting frames with ffmpeg...");
            // ffmpeg resamples to the project frame rate and scales to the project height, with -2
            // keeping the aspect ratio and an even width. Numbering starts at 1, which is why the
            // first frame loaded below is f_00001.png.
            var r = await Ffmpeg($"-y -i \"{dlg.FileName}\" -vf \"fps={fps},scale=-2:{proj.Height}\" \"{pattern}\"");
            var files = Directory.GetFiles(folder, "f_*.png");
            // A non-zero exit code, or no frames written, counts as failure.
            if (r != 0 || files.Length == 0)
            {
                Dlg.Error(this, "Couldn't import the video", "ffmpeg could not read that video file.");
                return;
            }
            var first = Renderer.Load(System.IO.Path.Combine(folder, "f_00001.png"));
            var l = NewLayer(LayerType.Video, "Video");
            l.Name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
            l.SourcePath = folder;
            l.SourceFps = proj.Fps;
            l.FrameCount = files.Length;
            // If the first frame cannot be loaded, the layer falls back to the project size.
            l.Width = first?.PixelWidth ?? proj.Width;
            l.Height = first?.PixelHeight ?? proj.Height;
            // Example: 150 frames at 30 fps give an out point of 5 s. At the root composition
            // only, a longer clip stretches the duration up to the next whole second, so 7.2 s
            // becomes 8 s.
            l.OutPoint = files.Length / proj.Fps;
            if (compPath.Count == 0 && l.OutPoint > proj.Duration)
            {
                proj.Duration = Math.Ceiling(l.OutPoint);
                LoadCompFields();
            }
            Insert(l);
            Status($"Imported {files.Length} frames (audio is not imported)");
        }
        catch (Exception ex) { Dlg.Error(this, "Couldn't import the video", NeedFfmpeg(ex)); }
        finally { busy = false; }
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e) => DuplicateLayer();

    private void DuplicateLayer()
    {
        if (selected == null) return;
        // One serializer forever: anything not copied here would silently lose its value
        var json = System.Text.Json.JsonSerializer.Serialize(selected);
        var copy = System.Text.Json.JsonSerializer.Deserialize<Layer>(json);
        if (copy == null) return;
        copy.Name += " copy";
        Cur.Insert(Cur.IndexOf(selected), copy);
        selected = copy;
        multi.Clear();
        RefreshAll();
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteLayer();

    private void DeleteLayer()
    {
        // Deletes every selected layer, not only the primary one. The status message appears only
        // when more than one layer was removed.
        var del = SelectedLayers();
        if (del.Count == 0) return;
        foreach (var l in del) Cur.Remove(l);
        selected = null;
        multi.Clear();
        RefreshAll();
        if (del.Count > 1) Status($"Deleted {del.Count} layers (Ctrl+Z to undo)");
    }

    private void ToggleVisible_Click(object sender, RoutedEventArgs e) => ToggleVisible(selected);

    private void ToggleVisible(Layer? l)
    {
        if (l == null) return;
        // Visibility changes do not rebuild the properties panel, only the preview and the
        // timeline.
        l.Visible = !l.Visible;
        UpdatePreview();
        RefreshTimeline();
        Checkpoint();
    }

    private void Forward_Click(object sender, RoutedEventArgs e) => Move(-1);

    private void Backward_Click(object sender, RoutedEventArgs e) => Move(1);

    /// <summary>
    /// Swaps the selected layer with its neighbour; -1 moves it toward the front at index 0. A move
    /// past either end does nothing.
    /// </summary>
    private void Move(int delta)
    {
        if (selected == null) return;
        var i = Cur.IndexOf(selected);
        var j = i + delta;
        if (j < 0 || j >= Cur.Count) return;
        (Cur[i], Cur[j]) = (Cur[j], Cur[i]);
        RefreshAll();
    }

    /// <summary>
    /// Builds one submenu per category that is not hidden, then the presets submenu, then
    /// optionally Remove all. Each foreach iteration has its own info and preset variable, so every
    /// click handler adds its own effect.
    /// </summary>
    private void FillEffectMenu(ItemsControl parent, bool includeRemoveAll)
    {
        parent.Items.Clear();
        foreach (var cat in EffectCatalog.Categories)
        {
            if (Plugins.IsCategoryHidden(cat)) continue;
            var group = new MenuItem { Header = CategoryHeader(cat) };
            foreach (var info in EffectCatalog.InCategory(cat))
            {
                var item = new MenuItem { Header = info.Name, ToolTip = info.Description };
                item.Click += (_, _) => AddEffect(info.Type);
                group.Items.Add(item);
            }
            parent.Items.Add(group);
        }

        parent.Items.Add(new Separator());
        var presets = new MenuItem { Header = CategoryHeader("Presets") };
        foreach (var preset in FxPreset.All)
        {
            var item = new MenuItem { Header = preset.Name, ToolTip = preset.Description };
            item.Click += (_, _) => ApplyPreset(preset);
            presets.Items.Add(item);
        }
        parent.Items.Add(presets);

        if (includeRemoveAll)
        {
            parent.Items.Add(new Separator());
            var rem = new MenuItem { Header = "Remove all effects" };
            rem.Click += (_, _) =>
            {
                // Remove all clears effects only on the primary selected layer.
                if (selected == null) return;
                selected.Effects.Clear();
                AfterEdit();
            };
            parent.Items.Add(rem);
        }
    }

    /// <summary>A coloured dot + the category name.</summary>
    private static object CategoryHeader(string cat)
    {
        // Presets have no catalogue colour, so they get a fixed colour; the same colour is used
        // for the browser's Presets header.
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        p.Children.Add(new Ellipse
        {
            Width = 7, Height = 7, Fill = B(Hex(cat == "Presets" ? "#FF5B8CFF" : EffectCatalog.CategoryColor(cat))),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        p.Children.Add(new TextBlock { Text = cat });
        return p;
    }

    private void BuildFxBrowser()
    {
        FxBrowser.Children.Clear();
        // The query is trimmed and matched case-insensitively against both name and description;
        // an empty query matches everything.
        var q = FxSearch.Text.Trim();
        FxSearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        bool Match(string name, string desc) => q.Length == 0
            || name.ToLowerInvariant().Contains(q.ToLowerInvariant()) || desc.ToLowerInvariant().Contains(q.ToLowerInvariant());

        // The same Match function filters the user preset and animation sections, which are added
        // above the built-in categories.
        AddUserPresetsToBrowser(Match, searching: q.Length > 0);
        AddAnimationsToBrowser(Match, searching: q.Length > 0);

        foreach (var cat in EffectCatalog.Categories)
        {
            if (Plugins.IsCategoryHidden(cat)) continue;
            var items = EffectCatalog.InCategory(cat)
                .Where(e => Match(e.Name, e.Description)).ToList();
            if (items.Count == 0) continue;
            // A search forces every matching category open; otherwise the collapsedCategories set
            // decides. Categories with no matches are left out entirely, and the header count
            // shows only the matching items.
            var open = q.Length > 0 || !collapsedCategories.Contains(cat);
            FxBrowser.Children.Add(BrowserHeader(cat, EffectCatalog.CategoryColor(cat), items.Count, open));
            if (!open) continue;
            foreach (var info in items)
            {
                FxBrowser.Children.Add(BrowserItem(info.Name, info.Gpu ? "GPU" : null,
                    info.Description + "\nClick to add to the selected layer.", () => AddEffect(info.Type)));
            }
        }

        var presets = FxPreset.All.Where(p => Match(p.Name, p.Description)).ToList();
        if (presets.Count > 0)
        {
            // Presets share the collapsedCategories set under the key "Presets".
            var openPre = q.Length > 0 || !collapsedCategories.Contains("Presets");
            FxBrowser.Children.Add(BrowserHeader("Presets", "#FF5B8CFF", presets.Count, openPre));
            if (openPre)
                foreach (var preset in presets)
                {
                    FxBrowser.Children.Add(BrowserItem(preset.Name, "STACK",
                        preset.Description + "\nClick to add these effects to the selected layer.",
                        () => ApplyPreset(preset)));
                }
        }

        // The message appears only when no section at all produced a header or an item.
        if (FxBrowser.Children.Count == 0)
            FxBrowser.Children.Add(new TextBlock { Text = $"No effects match \"{q}\".", Foreground = Res("FgDim"),
                Margin = new Thickness(8, 10, 8, 0), TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>Collapsible category header. Searching always opens every category.</summary>
    private Button BrowserHeader(string cat, string colorHex, int count, bool open)
    {
        // The count is docked right; the chevron, dot and name then fill the rest from the left.
        var p = new DockPanel();
        var n = new TextBlock { Text = count.ToString(), Foreground = Res("FgDim"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(n, Dock.Right);
        p.Children.Add(n);
        p.Children.Add(Glyph(open ? "\uE70D" : "\uE76C", 8, Res("FgDim")));
        p.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = B(Hex(colorHex)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 7, 0) });
        p.Children.Add(new TextBlock { Text = cat, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Style = (Style)FindResource("ListButton"), Content = p, Margin = new Thickness(0, 4, 0, 1) };
        b.Click += (_, _) =>
        {
            // Remove returns false when the category was not collapsed, so the click adds it
            // instead, toggling its state. During a search the category stays open anyway, because
            // BuildFxBrowser forces it.
            if (!collapsedCategories.Remove(cat)) collapsedCategories.Add(cat);
            BuildFxBrowser();
        };
        return b;
    }
}
