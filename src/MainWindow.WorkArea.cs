/*
 * Provides the timeline commands of the main window: setting keyframe interpolation, setting and
 * resetting the work area, toggling markers, tracking the hovered row, and drawing each keyframe's
 * icon. Edits are written to proj, then the timeline is redrawn with RefreshTimeline or AfterEdit,
 * and Checkpoint is called after work-area and marker changes. Work-area and marker commands are
 * refused while compPath holds any entries, and the work-area getters then fall back to the whole
 * current duration.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MotionStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Label only feeds the status message.
        /// </summary>
        private void SetInterp(KeyInterp mode, string label)
        {
            // With the Graph Editor focused, the graph panel owns keyframe interpolation.
            if (graphOn && gKey != null)
            {
                // Ease In+Out sets both neighbouring segments.
                if (mode == KeyInterp.Ease) { GraphEase(true, true); return; }
                GraphInterp(mode);
                return;
            }
            var layers = SelectedLayers();
            if (layers.Count == 0) { Status("Select a layer first."); return; }
            var keys = layers.SelectMany(l => l.AllProps()).SelectMany(p => p.Keys).ToList();
            // Keys within Tol of the playhead win. If none are there, every key on the selected
            // layers is changed. For example, a layer with keys at 1s and 3s and the playhead at
            // 3s changes only the 3s key.
            var atPlayhead = keys.Where(k => Math.Abs(k.Time - time) <= Tol).ToList();
            var targets = atPlayhead.Count > 0 ? atPlayhead : keys;
            if (targets.Count == 0) { Status("That layer has no keyframes yet."); return; }
            foreach (var k in targets) k.Interp = mode;
            AfterEdit();
            Status($"{label}: {targets.Count} keyframe{(targets.Count == 1 ? "" : "s")} {(atPlayhead.Count > 0 ? "at the playhead" : "on the selected layer")}");
        }
        // ===== Work area & markers ============================================
        // The work area is how much of the comp playback loops over and how much the
        // exporter renders.
        private double WorkStart => compPath.Count > 0 ? 0 : Math.Clamp(proj.WorkStart, 0, Math.Max(0, proj.Duration - 0.05));
        /// <summary>
        /// A stored WorkEnd of zero, a negative value or NaN fails the &gt; 0 test and means the
        /// full duration. Otherwise the end is clamped to at least 0.05s past the start, so with a
        /// start of 4 a stored 4.01 reads as 4.05.
        /// </summary>
        private double WorkEnd => compPath.Count > 0 || !(proj.WorkEnd > 0) ? CurDuration
                                  : Math.Clamp(proj.WorkEnd, WorkStart + 0.05, proj.Duration);
        /// <summary>
        /// True only when the range is narrower than the whole comp. The 0.0001 slack absorbs
        /// rounding.
        /// </summary>
        private bool HasWorkArea => compPath.Count == 0 && (WorkStart > 0.0001 || WorkEnd < proj.Duration - 0.0001);

        // Sets the start or the end at the playhead. Setting the start past the end
        // pushes the end out to the full comp rather than leaving a zero-length range.
        private void SetWorkArea(bool start)
        {
            if (compPath.Count > 0) { Status("The work area belongs to the main composition."); return; }
            if (start)
            {
                proj.WorkStart = time;
                // A stored end at or before the new start is cleared to -1, which WorkEnd reads as
                // the full duration.
                if (proj.WorkEnd > 0 && proj.WorkEnd <= time) proj.WorkEnd = -1;
            }
            else
            {
                // This matches the 0.05s minimum length that the WorkEnd clamp enforces.
                if (time <= WorkStart + 0.05) { Status("The work area end must be after its start."); return; }
                // An end at the comp's last frame is stored as -1, so the end keeps following the
                // duration if it changes.
                proj.WorkEnd = time >= proj.Duration - 0.0001 ? -1 : time;
            }
            RefreshTimeline();
            Checkpoint();
            Status($"Work area {WorkStart:0.00}s → {WorkEnd:0.00}s. Playback loops here and export renders only this part.");
        }
        private void ResetWorkArea()
        {
            proj.WorkStart = 0; proj.WorkEnd = -1;
            RefreshTimeline(); Checkpoint(); Status("Work area reset to the whole composition");
        }

        // M drops a marker at the playhead, or removes the marker already there.
        // J/K jump to markers the same way they jump to keyframes.
        private void ToggleMarker()
        {
            if (compPath.Count > 0) { Status("Markers belong to the main composition."); return; }
            // Toggling uses twice the keyframe tolerance, so a press near an existing marker
            // removes it instead of stacking a new one.
            var near = proj.Markers.FirstOrDefault(x => Math.Abs(x.Time - time) <= Tol * 2);
            if (near != null)
            {
                proj.Markers.Remove(near);
                Status("Removed marker \"" + near.Name + "\"");
            }
            else
            {
                proj.Markers.Add(new Marker { Time = time, Name = (proj.Markers.Count + 1).ToString() });
                proj.Markers.Sort((a, b) => a.Time.CompareTo(b.Time));
                // After sorting, every marker is renamed to its position in time order, and any
                // earlier names are overwritten. Markers at 2s and 5s plus a new one at 3s become
                // 1, 2 and 3, with 3s named "2".
                for (int i = 0; i < proj.Markers.Count; i++) proj.Markers[i].Name = (i + 1).ToString();
                Status($"Marker added at {time:0.00}s (J/K jump between keyframes and markers, M again removes it)");
            }
            RefreshTimeline(); Checkpoint();
        }

        private void SetHoverRow(int i)
        {
            // Does nothing until hoverRect exists, and skips repositioning when the row is
            // unchanged.
            if (hoverRect == null || i == hoverRow) return;
            hoverRow = i;
            // Any index outside the current rows, such as -1, hides the highlight.
            if (i < 0 || i >= Cur.Count) { hoverRect.Visibility = Visibility.Collapsed; return; }
            hoverRect.Visibility = Visibility.Visible;
            // Rows start below the ruler, so row i sits at RulerH + i·RowH.
            Canvas.SetTop(hoverRect, RulerH + i * RowH);
        }

        // Keyframe icon shows its interpolation: square = hold, circle = bezier,
        // hourglass = ease, diamond otherwise (lighter for linear).
        private UIElement KeyShape(Keyframe k)
        {
            Brush gold = Res("Key");
            // The shapes are not hit-testable, so clicks pass through the icon to the timeline
            // underneath.
            var edge = new SolidColorBrush(Color.FromRgb(20, 21, 24));
            switch (k.Interp)
            {
                case KeyInterp.Hold:
                    return new Rectangle { Width = 9, Height = 9, Fill = gold, Stroke = edge, StrokeThickness = 1, IsHitTestVisible = false, ToolTip = "Hold" };
                case KeyInterp.Bezier:
                    return new Ellipse { Width = 9, Height = 9, Fill = gold, Stroke = edge, StrokeThickness = 1, IsHitTestVisible = false, ToolTip = "Bezier (Graph Editor)" };
                case KeyInterp.Ease:
                    // The six points trace an hourglass by pinching both sides in to the middle at
                    // y = 4.5.
                    return new Polygon
                    {
                        Points = new PointCollection { new Point(0, 0), new Point(9, 0), new Point(5.5, 4.5), new Point(9, 9), new Point(0, 9), new Point(3.5, 4.5) },
                        Fill = gold, Stroke = edge, StrokeThickness = 1, IsHitTestVisible = false
                    };
                default:
                    // An 8×8 square rotated 45° about its centre gives the diamond.
                    return new Rectangle
                    {
                        Width = 8, Height = 8,
                        Fill = k.Interp == KeyInterp.Linear ? new SolidColorBrush(Color.FromRgb(253, 230, 138)) : gold,
                        Stroke = edge, StrokeThickness = 1,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(45),
                        IsHitTestVisible = false
                    };
            }
        }
    }
}
