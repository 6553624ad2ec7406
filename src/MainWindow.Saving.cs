/*
 * Saves the open project and handles mouse work on the preview. Save, Save As, Increment and Save
 * Copy each pick a path. All but Save Copy go through SaveTo, which checkpoints and then calls
 * WriteProject. WriteProject copies outside media into a folder beside the project, backs up the
 * old file, writes JSON with project-relative paths through a temporary file, and stores a
 * thumbnail; ResolveMedia makes those paths absolute again on load. On the preview, Preview_Down
 * uses HitLayer and OpaqueAt to pick a layer and records start positions, Preview_Move moves those
 * layers, and Preview_Up commits the edit. DrawSelection uses FindTagged and ToRoot to outline the
 * selected layers.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace MotionStudio
{
    public partial class MainWindow : Window
    {
        // ---- project saving ----
        private bool WriteProject(string path, bool asCopy)
        {
            // copied records each layer whose SourcePath CollectMedia changed, with its old path,
            // so the finally block can undo or keep that change.
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            var copied = new List<(Layer Layer, string OldPath)>();
            try
            {
                // The wait cursor is cleared in the finally block, whether the save worked or
                // failed.
                Mouse.OverrideCursor = Cursors.Wait;
                // This runs before serializing so the JSON points at the copies inside the project
                // folder; it changes the live project's layers, not a copy.
                CollectMedia(dir, name, copied);
                if (File.Exists(path))
                    Backup(path);
                // Writing to "<path>.saving" and then moving it over the target means a failure
                // while writing leaves any existing project file as it was.
                string json = SerializeRelative(dir);
                string temp = path + ".saving";
                File.WriteAllText(temp, json);
                File.Move(temp, path, true);
                // SaveThumbnail catches its own errors, so a failed thumbnail never fails the
                // save.
                SaveThumbnail(path);
                RecentProjects.Add(path);
                // With one file copied the note reads " · copied 1 media file into "<name>
                // Media"", with three it says "files", and with none it is empty.
                int count = copied.Count;
                string note = count <= 0
                    ? ""
                    : $" · copied {count} media file{(count == 1 ? "" : "s")} into \"{name} Media\"";
                Status("Saved " + Path.GetFileName(path) + note);
                return true;
            }
            catch (Exception ex)
            {
                // Returning false makes SaveTo skip updating currentPath and the saved state.
                Dlg.Error(this, "Couldn't save the project", ex.Message + "\n\nYour previous file (if any) was not changed.");
                return false;
            }
            finally
            {
                // This runs on success and on failure. A copy restores each layer's old path so
                // the open project keeps its own media; a normal save that retargeted layers calls
                // Checkpoint after the change.
                if (asCopy)
                {
                    foreach (var (layer, oldPath) in copied)
                        layer.SourcePath = oldPath;
                }
                else if (copied.Count > 0)
                {
                    Checkpoint();
                }
                Mouse.OverrideCursor = null;
            }
        }

        // Copies media that lives outside the project folder into "<name> Media" and retargets the layers.
        private void CollectMedia(string dir, string name, List<(Layer Layer, string OldPath)> moved)
        {
            // The media folder is created only when something actually needs copying.
            string mediaDir = Path.Combine(dir, name + " Media");
            // The trailing backslash stops a sibling such as "C:\Proj2\a.png" from counting as
            // inside "C:\Proj"; the comparison ignores case.
            string root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            foreach (Layer layer in AllLayers(proj.Layers).Where(x => x.SourcePath != null))
            {
                string src = layer.SourcePath;
                // Media already under the project folder stays where it is and is not recorded in
                // moved.
                if (Path.GetFullPath(src).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Image sources are single files. Video sources are frame folders, and only their
                // top-level files are copied. A source that does not exist, or any other layer
                // type, is left untouched.
                if (layer.Type == LayerType.Image && File.Exists(src))
                {
                    Directory.CreateDirectory(mediaDir);
                    // If an identical file already sits at the name, UniquePath returns that name
                    // and the copy below is skipped, so the existing file is reused.
                    string target = UniquePath(Path.Combine(mediaDir, Path.GetFileName(src)), src);
                    if (!File.Exists(target))
                        File.Copy(src, target);
                    // The old path is recorded before SourcePath is overwritten, because the
                    // caller needs it to restore the layer.
                    moved.Add((layer, layer.SourcePath));
                    layer.SourcePath = target;
                }
                else if (layer.Type == LayerType.Video && Directory.Exists(src))
                {
                    Directory.CreateDirectory(mediaDir);
                    // The folder name is the layer name made safe, then " frames ", then six hex
                    // characters of a new GUID, so each call makes a fresh folder instead of
                    // merging into an earlier one.
                    string framesDir = Path.Combine(mediaDir, UserPreset.SafeName(layer.Name) + " frames " + Guid.NewGuid().ToString("N").Substring(0, 6));
                    Directory.CreateDirectory(framesDir);
                    foreach (string file in Directory.GetFiles(src))
                        File.Copy(file, Path.Combine(framesDir, Path.GetFileName(file)), true);
                    moved.Add((layer, layer.SourcePath));
                    layer.SourcePath = framesDir;
                }
            }
        }

        /// <summary>
        /// Returns want when it is free or already holds the same bytes as source. Otherwise it
        /// returns the first free "stem (n).ext" for n = 2, 3, …; for example, with "logo.png" and
        /// "logo (2).png" taken, it returns "logo (3).png".
        /// </summary>
        private static string UniquePath(string want, string source)
        {
            if (!File.Exists(want))
                return want;
            // Comparing lengths first avoids reading both files when the sizes already differ.
            if (new FileInfo(want).Length == new FileInfo(source).Length
                && File.ReadAllBytes(want).AsSpan().SequenceEqual(File.ReadAllBytes(source)))
                return want;
            string dir = Path.GetDirectoryName(want);
            string stem = Path.GetFileNameWithoutExtension(want);
            string ext = Path.GetExtension(want);
            for (int n = 2; ; n++)
            {
                string candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
                if (!File.Exists(candidate))
                    return candidate;
            }
        }

        private string SerializeRelative(string dir)
        {
            // A JSON round trip builds separate objects, so making paths relative below leaves the
            // live project's absolute paths untouched.
            Project copy = JsonSerializer.Deserialize<Project>(JsonSerializer.Serialize(proj));
            string root = Path.GetFullPath(dir);
            foreach (Layer layer in AllLayers(copy.Layers).Where(x => x.SourcePath != null))
            {
                string full = Path.GetFullPath(layer.SourcePath);
                // Only paths under the project folder become relative: with dir "C:\P",
                // "C:\P\Intro Media\a.png" is written as "Intro Media\a.png", while paths outside
                // stay absolute.
                if (full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    layer.SourcePath = Path.GetRelativePath(root, full);
            }
            return JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true });
        }

        // Makes relative media paths absolute; returns how many media sources are missing.
        private static int ResolveMedia(Project p, string projectPath)
        {
            // Relative paths are resolved against the folder holding the project file, the reverse
            // of SerializeRelative. The Project passed in is changed in place.
            string dir = Path.GetDirectoryName(Path.GetFullPath(projectPath));
            int missing = 0;
            foreach (Layer layer in AllLayers(p.Layers).Where(x => x.SourcePath != null))
            {
                if (!Path.IsPathRooted(layer.SourcePath))
                    layer.SourcePath = Path.GetFullPath(Path.Combine(dir, layer.SourcePath));
                // Video sources are frame folders, so they are checked with Directory.Exists;
                // every other type is checked as a file.
                bool exists = layer.Type == LayerType.Video
                    ? Directory.Exists(layer.SourcePath)
                    : File.Exists(layer.SourcePath);
                if (!exists)
                    missing++;
            }
            return missing;
        }

        private static void Backup(string path)
        {
            // A KeepBackups of zero or less turns backups off.
            if (AppSettings.Current.KeepBackups <= 0)
                return;
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(path), "Backups");
                string stem = Path.GetFileNameWithoutExtension(path);
                Directory.CreateDirectory(dir);
                // Two saves within the same second produce the same timestamped name, and the
                // later copy overwrites the earlier one.
                File.Copy(path, Path.Combine(dir, $"{stem} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.msproj"), true);
                // The yyyy-MM-dd HH-mm-ss names sort by text in time order, so descending order
                // puts the newest first and Skip leaves only the older extras. For example,
                // KeepBackups 3 with 5 matches deletes the 2 oldest, and the backup just made
                // counts toward the 3.
                var stale = Directory.GetFiles(dir, stem + " ????-??-?? ??-??-??.msproj")
                    .OrderByDescending(f => f)
                    .Skip(AppSettings.Current.KeepBackups);
                foreach (string old in stale)
                    File.Delete(old);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renders the root project at a fixed time and saves it as a PNG whose longest side is at
        /// most 320 pixels; any error is ignored.
        /// </summary>
        private void SaveThumbnail(string projectPath)
        {
            try
            {
                int w = proj.Width;
                int h = proj.Height;
                // The time is 40% of the duration but stays before the end and never goes below
                // zero: 10 s gives 4 s, and 0.005 s gives 0.
                double t = Math.Min(proj.Duration * 0.4, Math.Max(0, proj.Duration - 0.01));
                Canvas canvas = Renderer.Build(proj, t);
                // The canvas is not in a window, so it must be measured and arranged before
                // RenderTargetBitmap can draw it.
                canvas.Measure(new Size(w, h));
                canvas.Arrange(new Rect(0, 0, w, h));
                canvas.UpdateLayout();
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(canvas);
                // The scale is never above 1, so small projects are not enlarged; 1920×1080 gives
                // 320/1920 ≈ 0.167, about 320×180.
                double scale = Math.Min(1.0, 320.0 / Math.Max(w, h));
                var small = new TransformedBitmap(rtb, new ScaleTransform(scale, scale));
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(small));
                ProjectFiles.EnsureThumbDir();
                using (FileStream fs = File.Create(ProjectFiles.ThumbPath(projectPath)))
                    encoder.Save(fs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renders the composition being edited (Cur) at the playhead time on black, scaled to at
        /// most maxW wide. It returns null if rendering throws.
        /// </summary>
        private ImageSource PreviewImage(int maxW = 420)
        {
            try
            {
                int w = CurW;
                int h = CurH;
                Canvas canvas = Renderer.BuildCanvas(Cur, w, h, time, proj.Fps, Brushes.Black, 0);
                canvas.Measure(new Size(w, h));
                canvas.Arrange(new Rect(0, 0, w, h));
                canvas.UpdateLayout();
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(canvas);
                double scale = Math.Min(1.0, (double)maxW / w);
                var small = new TransformedBitmap(rtb, new ScaleTransform(scale, scale));
                // Freezing makes the bitmap read-only, so it can be passed around and shown
                // without further changes.
                small.Freeze();
                return small;
            }
            catch
            {
                return null;
            }
        }

        private void ShowInFolder()
        {
            // Explorer needs an existing file to select, so an unsaved or missing project only
            // shows a status message.
            if (currentPath == null || !File.Exists(currentPath))
            {
                Status("Save the project first.");
                return;
            }
            try
            {
                // The path is quoted so folder names with spaces survive the "/select," argument.
                Process.Start("explorer.exe", "/select,\"" + currentPath + "\"");
            }
            catch
            {
            }
        }

        private Color LayerColor(Layer l)
        {
            int label = l.Label;
            // Only labels 1 to 8 index LabelColors; 0 and any out-of-range value fall back to the
            // layer type's color.
            if (label <= 0 || label >= 9)
                return TypeColor(l.Type);
            return Hex(LabelColors[l.Label]);
        }

        private void FocusEditor()
        {
            // Focus is taken from any focused TextBox and given to the window itself.
            if (Keyboard.FocusedElement is TextBox)
                Keyboard.ClearFocus();
            Focus();
            Keyboard.Focus(this);
        }

        private void ShowToast(string text)
        {
            ToastText.Text = text;
            // The opacity reaches 1 after 140 ms, holds until 2400 ms, and fades to 0 by 2900 ms.
            // Calling BeginAnimation again replaces a running animation, so a new toast restarts
            // the timing.
            var fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2400))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2900))));
            Toast.BeginAnimation(UIElement.OpacityProperty, fade);
            // The toast also slides up 10 units into place over 180 ms, easing out.
            var slide = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ToastShift.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        // ---- preview hit testing ----
        // Returns the outermost layer of the current composition under the point; images count only where opaque.
        private Layer HitLayer(Canvas root, Point p)
        {
            Layer found = null;
            try
            {
                // WPF reports hits from the topmost visual downward, so the first hit that is
                // accepted belongs to the frontmost layer.
                VisualTreeHelper.HitTest(root, null, r =>
                {
                    if (r is not PointHitTestResult hit)
                        return HitTestResultBehavior.Continue;
                    // Transparent parts of an image let the click fall through to whatever lies
                    // below.
                    if (hit.VisualHit is Image img && !OpaqueAt(img, hit.PointHit))
                        return HitTestResultBehavior.Continue;
                    Layer owner = null;
                    // owner is overwritten at every tagged ancestor in Cur while walking up to
                    // root. The last match is therefore the outermost one, so a click inside a
                    // nested composition picks that composition's layer in the current view.
                    for (DependencyObject node = hit.VisualHit; node != null && node != root; node = VisualTreeHelper.GetParent(node))
                    {
                        if (node is FrameworkElement fe && fe.Tag is Layer tagged && Cur.Contains(tagged))
                            owner = tagged;
                    }
                    if (owner == null)
                        return HitTestResultBehavior.Continue;
                    found = owner;
                    return HitTestResultBehavior.Stop;
                }, new PointHitTestParameters(p));
            }
            catch
            {
            }
            // Stays null when nothing tagged was hit or when hit testing throws.
            return found;
        }

        private static bool OpaqueAt(Image img, Point local)
        {
            // Sources that cannot be sampled are treated as opaque: non-bitmaps, formats other
            // than BGRA, and images with no size.
            if (img.Source is not BitmapSource bmp)
                return true;
            if (bmp.Format != PixelFormats.Pbgra32 && bmp.Format != PixelFormats.Bgra32)
                return true;
            double w = img.ActualWidth > 0 ? img.ActualWidth : img.Width;
            double h = img.ActualHeight > 0 ? img.ActualHeight : img.Height;
            if (!(w > 0) || !(h > 0))
                return true;
            // The point is scaled from display size to bitmap pixels; for example, an image shown
            // 200 wide with 400 pixels maps X = 50 to pixel 100.
            int px = (int)(local.X / w * bmp.PixelWidth);
            int py = (int)(local.Y / h * bmp.PixelHeight);
            // The sample is a 5×5 box around that pixel, clamped at the bitmap edges, so clicks
            // within about two pixels of visible content still hit.
            int x0 = Math.Clamp(px - 2, 0, bmp.PixelWidth - 1);
            int y0 = Math.Clamp(py - 2, 0, bmp.PixelHeight - 1);
            int x1 = Math.Clamp(px + 2, 0, bmp.PixelWidth - 1);
            int y1 = Math.Clamp(py + 2, 0, bmp.PixelHeight - 1);
            int cw = x1 - x0 + 1;
            int ch = y1 - y0 + 1;
            var pixels = new byte[cw * ch * 4];
            try
            {
                bmp.CopyPixels(new Int32Rect(x0, y0, cw, ch), pixels, cw * 4, 0);
            }
            catch
            {
                return true;
            }
            // In BGRA the alpha is every fourth byte starting at index 3; any alpha above 12
            // counts as opaque, so nearly invisible fringes do not catch clicks.
            for (int i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] > 12)
                    return true;
            }
            return false;
        }

        // ---- preview mouse ----
        private void Preview_Down(object sender, MouseButtonEventArgs e)
        {
            FocusEditor();
            // Camera dragging gets the click first and takes it over completely.
            if (CamDown(e))
                return;
            if (PreviewHost.Child is not Canvas root)
                return;
            if (playing)
                TogglePlay();
            Point p = e.GetPosition(PreviewHost);
            Layer hit = HitLayer(root, p);
            e.Handled = true;
            // Clicking empty space clears the selection unless Ctrl is held.
            if (hit == null)
            {
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    selected = null;
                    multi.Clear();
                }
                RefreshTimeline();
                RefreshProps();
                return;
            }
            // A double click opens a composition layer or selects a text layer; it never starts a
            // drag.
            if (e.ClickCount == 2)
            {
                if (hit.Type == LayerType.Comp)
                {
                    EnterComp(hit);
                    return;
                }
                if (hit.Type == LayerType.Text)
                {
                    selected = hit;
                    RefreshProps();
                    Status("Edit the text in the Inspector (Layer › Text).");
                }
                return;
            }
            // Ctrl toggles the layer through ClickSelect. A plain click on an unselected layer
            // selects only it, while a plain click on an already selected layer keeps the group
            // and makes this layer the primary one.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                ClickSelect(hit);
            }
            else if (!IsSelected(hit))
            {
                selected = hit;
                multi.Clear();
            }
            else
            {
                selected = hit;
            }
            // The primary layer is kept out of multi, so it is never listed twice.
            multi.Remove(selected);
            RefreshTimeline();
            RefreshProps();
            // A Ctrl-click that removed the layer from the selection stops here, without starting
            // a drag.
            if (!IsSelected(hit))
                return;
            if (hit.Locked)
            {
                Status("\"" + hit.Name + "\" is locked. Unlock it with L or the lock switch in the timeline.");
                return;
            }
            // The positions of the unlocked selected layers are saved at the playhead time; each
            // move applies the total offset to these starting values, so rounding does not add up
            // over many moves.
            pvStartPos = SelectedLayers()
                .Where(x => !x.Locked)
                .Select(x => (x, x.V("Position X", time), x.V("Position Y", time)))
                .ToList();
            pvStart = p;
            pvDragging = true;
            pvMoved = false;
            // Capturing the mouse keeps move and up events coming when the pointer leaves the
            // preview.
            PreviewHost.CaptureMouse();
        }

        private void Preview_Move(object sender, MouseEventArgs e)
        {
            if (camDrag)
            {
                CamMove(e);
                return;
            }
            Point p = e.GetPosition(PreviewHost);
            if (!pvDragging)
            {
                // When not dragging, hovering shows a move cursor over a layer, a no-entry cursor
                // over a locked one, and the default cursor elsewhere.
                if (PreviewHost.Child is Canvas root)
                {
                    Layer over = HitLayer(root, p);
                    PreviewHost.Cursor = over == null ? null : over.Locked ? Cursors.No : Cursors.SizeAll;
                }
                return;
            }
            double dx = p.X - pvStart.X;
            double dy = p.Y - pvStart.Y;
            // Movement must reach 3 units (|dx| + |dy|) before a drag starts, so a plain click
            // does not nudge the layer; dx = 1, dy = 1 is ignored. After that the threshold no
            // longer applies.
            if (!pvMoved && Math.Abs(dx) + Math.Abs(dy) < 3)
                return;
            pvMoved = true;
            // Shift keeps only the larger axis; when both are equal, the horizontal movement is
            // dropped.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                if (Math.Abs(dx) > Math.Abs(dy))
                    dy = 0;
                else
                    dx = 0;
            }
            foreach (var (layer, startX, startY) in pvStartPos)
            {
                // The preview offset is added directly to the position values and rounded to whole
                // units.
                SetAtTime(layer.Props["Position X"], Math.Round(startX + dx));
                SetAtTime(layer.Props["Position Y"], Math.Round(startY + dy));
            }
            UpdatePreview();
            if (pvStartPos.Count > 0)
            {
                Layer first = pvStartPos[0].L;
                StatusText.Text = "Position  " + Fmt(first.V("Position X", time)) + ", " + Fmt(first.V("Position Y", time)) + "    (Shift = lock axis)";
            }
        }

        private void Preview_Up(object sender, MouseButtonEventArgs e)
        {
            if (camDrag)
            {
                CamUp();
                return;
            }
            if (!pvDragging)
                return;
            pvDragging = false;
            PreviewHost.ReleaseMouseCapture();
            // A click that never passed the threshold changes nothing, so it records no edit.
            if (pvMoved)
                AfterEdit();
        }

        // ---- selection overlay ----
        private void DrawSelection()
        {
            // The overlay is resized to the current composition so it lines up with the preview
            // canvas.
            SelOverlay.Children.Clear();
            SelOverlay.Width = CurW;
            SelOverlay.Height = CurH;
            if (PreviewHost.Child is not Canvas root)
                return;
            List<Layer> sels = SelectedLayers();
            if (sels.Count == 0)
                return;
            DrawSelectionNow(root, sels);
        }

        private double ViewScale()
        {
            try
            {
                // Measuring a 100×100 box in window coordinates gives screen units per preview
                // unit. It never goes below 0.01 and is 1 if the transform fails.
                Rect r = PreviewHost.TransformToAncestor(this).TransformBounds(new Rect(0, 0, 100, 100));
                return Math.Max(0.01, r.Width / 100);
            }
            catch
            {
                return 1;
            }
        }

        // Finds the innermost element tagged with the layer (searching a few levels deep).
        private static FrameworkElement FindTagged(DependencyObject parent, Layer l, int depth = 0)
        {
            // The search stops below depth 4, so it reaches at most five levels under parent.
            if (depth > 4)
                return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // When a match is found, the search keeps looking inside it for a deeper element
                // with the same tag and returns that one, or the match itself if none.
                if (child is FrameworkElement fe && fe.Tag == l)
                    return FindTagged(child, l, depth + 1) ?? fe;
                FrameworkElement inner = FindTagged(child, l, depth + 1);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>
        /// Builds the transform from the element's own coordinates to root by walking up the tree.
        /// At each level it applies the RenderTransform around its origin and then the Canvas
        /// offset.
        /// </summary>
        private static MatrixTransform ToRoot(FrameworkElement el, Canvas root)
        {
            Matrix m = Matrix.Identity;
            DependencyObject node = el;
            while (node is FrameworkElement fe && fe != root)
            {
                // RenderTransformOrigin is relative, so it is multiplied by the size: Width when
                // set, otherwise ActualWidth.
                double w = double.IsNaN(fe.Width) ? fe.ActualWidth : fe.Width;
                double h = double.IsNaN(fe.Height) ? fe.ActualHeight : fe.Height;
                Transform rt = fe.RenderTransform;
                if (rt != null && !rt.Value.IsIdentity)
                {
                    double ox = fe.RenderTransformOrigin.X * w;
                    double oy = fe.RenderTransformOrigin.Y * h;
                    m.Translate(-ox, -oy);
                    m.Append(rt.Value);
                    m.Translate(ox, oy);
                }
                double left = Canvas.GetLeft(fe);
                double top = Canvas.GetTop(fe);
                // Unset Canvas.Left and Canvas.Top are NaN and count as 0.
                m.Translate(double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top);
                // The walk falls back to the logical parent when there is no visual parent, and
                // stops at root or at anything that is not a FrameworkElement.
                node = VisualTreeHelper.GetParent(fe) ?? fe.Parent;
            }
            return new MatrixTransform(m);
        }

        private void DrawSelectionNow(Canvas root, List<Layer> sels)
        {
            // The preview may have been rebuilt since root was taken; drawing against a stale
            // canvas would misplace the boxes.
            if (PreviewHost.Child != root)
                return;
            SelOverlay.Children.Clear();
            // px is one screen pixel in preview units, so strokes and handles keep the same
            // on-screen size at any zoom; at half size px is 2.
            double px = 1.0 / ViewScale();
            foreach (Layer layer in sels)
            {
                FrameworkElement el = FindTagged(root, layer);
                // Elements without an explicit Width and Height are skipped, because the box is
                // built from those values.
                if (el == null || double.IsNaN(el.Width) || double.IsNaN(el.Height))
                    continue;
                MatrixTransform tr = ToRoot(el, root);
                // The inset from Renderer.GetPad is limited to just under half the smaller side so
                // the box cannot turn inside out; for example, 100×40 with a pad of 30 uses 19.
                double pad = Math.Clamp(Renderer.GetPad(el), 0, Math.Max(0, Math.Min(el.Width, el.Height) / 2 - 1));
                // The corners run top-left, top-right, bottom-right, bottom-left; the edge
                // midpoints below rely on this order.
                Point[] corners =
                {
                    tr.Transform(new Point(pad, pad)),
                    tr.Transform(new Point(el.Width - pad, pad)),
                    tr.Transform(new Point(el.Width - pad, el.Height - pad)),
                    tr.Transform(new Point(pad, el.Height - pad))
                };
                bool primary = layer == selected;
                Color color = primary ? Hex("#FF5B8CFF") : Color.FromArgb(170, 255, 255, 255);
                var outline = new Polygon
                {
                    Points = new PointCollection(corners),
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 1.5 * px,
                    StrokeDashArray = layer.Locked ? new DoubleCollection { 4, 3 } : null
                };
                SelOverlay.Children.Add(outline);
                // Only the primary selection gets handles and a center mark; other selected layers
                // get only an outline, dashed when locked.
                if (!primary)
                    continue;

                var handles = new List<Point>(corners);
                for (int i = 0; i < 4; i++)
                    handles.Add(new Point((corners[i].X + corners[(i + 1) % 4].X) / 2, (corners[i].Y + corners[(i + 1) % 4].Y) / 2));
                double size = 7 * px;
                foreach (Point hp in handles)
                {
                    var handle = new Rectangle
                    {
                        Width = size,
                        Height = size,
                        Fill = Brushes.White,
                        Stroke = new SolidColorBrush(color),
                        StrokeThickness = 1.2 * px
                    };
                    Canvas.SetLeft(handle, hp.X - size / 2);
                    Canvas.SetTop(handle, hp.Y - size / 2);
                    SelOverlay.Children.Add(handle);
                }

                // The center mark is a ring with a cross that extends 1.8 radii each way, drawn at
                // the element's transformed center.
                Point center = tr.Transform(new Point(el.Width / 2, el.Height / 2));
                double radius = 6 * px;
                var ring = new Ellipse
                {
                    Width = radius * 2,
                    Height = radius * 2,
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 1.5 * px
                };
                Canvas.SetLeft(ring, center.X - radius);
                Canvas.SetTop(ring, center.Y - radius);
                SelOverlay.Children.Add(ring);
                SelOverlay.Children.Add(new Line
                {
                    X1 = center.X - radius * 1.8,
                    X2 = center.X + radius * 1.8,
                    Y1 = center.Y,
                    Y2 = center.Y,
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 1.2 * px
                });
                SelOverlay.Children.Add(new Line
                {
                    X1 = center.X,
                    X2 = center.X,
                    Y1 = center.Y - radius * 1.8,
                    Y2 = center.Y + radius * 1.8,
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 1.2 * px
                });
            }
        }

        // ---- layer switches ----
        private void ToggleSolo()
        {
            List<Layer> sels = SelectedLayers();
            if (sels.Count == 0)
                return;
            // The new state is the opposite of the first selected layer's state and is applied to
            // all of them, so a mixed selection becomes uniform.
            bool on = !sels[0].Solo;
            foreach (Layer l in sels)
                l.Solo = on;
            UpdatePreview();
            RefreshTimeline();
            RefreshProps();
            Checkpoint();
            Status(on ? "Solo on: only solo layers are shown (and exported)." : "Solo off");
        }

        private void ToggleLock()
        {
            List<Layer> sels = SelectedLayers();
            if (sels.Count == 0)
                return;
            // As with solo, the first selected layer decides the new state for the whole
            // selection.
            bool on = !sels[0].Locked;
            foreach (Layer l in sels)
                l.Locked = on;
            RefreshTimeline();
            RefreshProps();
            DrawSelection();
            Checkpoint();
            Status(on ? "Locked: can't be dragged in the preview or timeline." : "Unlocked");
        }

        // ---- save, save as, increment, autosave ----
        /// <summary>Saves to the project's file, or asks where when saving as or never saved.
        /// Cancelling the dialog leaves the project dirty.</summary>
        private void Save(bool saveAs)
        {
            string? path = currentPath;
            if (saveAs || path == null)
            {
                path = AskProjectPath(ProjectName);
                if (path == null) return;
            }
            SaveTo(path);
        }

        /// <summary>Writes a copy elsewhere; the open project keeps its own path.</summary>
        private void SaveCopy()
        {
            string? path = AskProjectPath(ProjectName + " copy");
            // This writes directly with asCopy set, so currentPath, the saved state and the
            // autosave stay as they were, and no Checkpoint runs first.
            if (path != null) WriteProject(path, true);
        }

        /// <summary>Saves under the next free numbered name beside the current file and makes it the current one.</summary>
        private void IncrementAndSave()
        {
            if (currentPath == null) { Save(true); return; }
            string dir = Path.GetDirectoryName(currentPath) ?? "";
            // A trailing space plus digits is treated as a version number: "Intro 3" becomes
            // "Intro 4", and "Intro" becomes "Intro 2". Taken names are skipped by counting up,
            // and the extension is always .msproj.
            var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileNameWithoutExtension(currentPath), @"^(.*) (\d+)$");
            string stem = m.Success ? m.Groups[1].Value : Path.GetFileNameWithoutExtension(currentPath);
            int n = m.Success ? int.Parse(m.Groups[2].Value) + 1 : 2;
            string next;
            while (File.Exists(next = Path.Combine(dir, $"{stem} {n}.msproj"))) n++;
            SaveTo(next);
        }

        private string? AskProjectPath(string name)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "MEditor project|*.msproj", FileName = name, InitialDirectory = AppSettings.Current.DefaultProjectFolder
            };
            // Returns null when the dialog is cancelled.
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }

        private void SaveTo(string path)
        {
            // Checkpoint runs before writing, and the path, save time and autosave state change
            // only after a successful write.
            Checkpoint();
            if (!WriteProject(path, false)) return;
            currentPath = path;
            lastSavedAt = DateTime.Now;
            ClearAutoSave();
            MarkSaved();
        }

        /// <summary>Every AutosaveMinutes (0 = off) writes the dirty project to the autosave folder, with the
        /// ".origin" note naming the project it came from (empty when never saved).</summary>
        private void StartAutoSave()
        {
            int minutes = AppSettings.Current.AutosaveMinutes;
            if (minutes <= 0) return;
            // A zero or negative setting never creates the timer.
            autoTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
            autoTimer.Tick += (_, _) =>
            {
                Checkpoint();
                // Checkpoint runs first so that Dirty reflects the latest edits before a clean
                // project is skipped.
                if (!Dirty) return;
                try
                {
                    Directory.CreateDirectory(ProjectFiles.AutoSaveDir);
                    // The random file name is chosen once and reused on every tick until
                    // ClearAutoSave resets it.
                    autosavePath ??= Path.Combine(ProjectFiles.AutoSaveDir, Guid.NewGuid().ToString("N") + ".msproj");
                    File.WriteAllText(autosavePath, Snap());
                    // The .origin file holds the project path, or an empty string when the project
                    // has never been saved.
                    File.WriteAllText(autosavePath + ".origin", currentPath ?? "");
                }
                catch { /* best-effort: the next tick tries again */ }
            };
            autoTimer.Start();
        }

        /// <summary>Removes the project's autosave once its work is saved or discarded.</summary>
        private void ClearAutoSave()
        {
            if (autosavePath != null) ProjectFiles.DeleteAutoSave(autosavePath);
            // Resetting the path means the next autosave starts a new file.
            autosavePath = null;
        }

        /// <summary>The status bar's saved / unsaved note.</summary>
        private void UpdateSaveIndicator()
        {
            // The checks run in order: unsaved changes first, then the time of the last save made
            // through SaveTo, then "Not saved yet" when there is no path, and otherwise plain
            // "Saved".
            SaveIndicator.Text = Dirty ? "● Unsaved changes"
                : lastSavedAt is DateTime t ? $"Saved at {t:HH:mm}"
                : currentPath == null ? "Not saved yet" : "Saved";
            SaveIndicator.Foreground = Dirty ? Res("Key") : Res("FgDim");
        }
    }
}
