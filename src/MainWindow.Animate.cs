/*
 * Adds one-click animation presets to layers, along with a prompt to download the AI model and
 * commands for gradient and star layers. A preset is picked from the Animate menu
 * (FillAnimateMenu) or from the effects browser (AddAnimationsToBrowser). Either way it goes to
 * ApplyAnimation, which runs the preset's lambda on each selected layer and then calls AfterEdit
 * once. The lambdas write keyframes through Keys, Val, SlideIn, Get3D and EnsureReveal. Most read
 * a property's current value with Val first, so the animation starts from or settles on what the
 * layer already shows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MotionStudio;

public partial class MainWindow : Window {
    const string AnimColor = "#FF2DD4BF";

    bool showGrid;
    bool showSafe;
    bool showChecker;
    bool camTool;
    bool camDrag;
    Point camLast;
    bool restoring;
    const int MaxUndo = 200;
    string? layerClipboard;
    bool graphOn;
    string? graphProp;
    Keyframe? gKey;           // keyframe whose handles are being edited
    Grid? graphPanel;
    Canvas? graph;
    StackPanel? graphList;
    TextBlock? graphHint;
    Button? graphBtn;
    double gMin, gMax;        // vertical range currently being drawn
    bool gRangeValid;
    GDrag gDrag;
    Keyframe? gDragPrev;
    Keyframe? gDragNext;
    const double GL = 54, GT = 26, GR = 18, GB = 16;
    Layer? selected;
    /// <summary>
    /// Playhead position; the Shake preset and ClearAllKeys read it.
    /// </summary>
    double time;
    const double LabelW = 250;
    const double RowH = 30;
    const double RulerH = 28;
    readonly DispatcherTimer timer;
    double playStart;
    bool playing;
    bool busy;
    DragMode drag;
    Layer? dragLayer;
    double dragOffset;
    Panel? rowTarget;
    string? currentPath;
    readonly bool? ffmpegFound;
    Panel? sectionTarget;
    Window? easeFlowWin;
    DispatcherTimer? autoTimer;
    string? autosavePath;
    DateTime? lastSavedAt;
    const double SwitchesEnd = 88;
    bool pvDragging;
    bool pvMoved;
    Point pvStart;
    Rectangle? hoverRect;
    List<UserPreset>? userPresets;

    /// <summary>
    /// Returns at once if the model is installed or already downloading, so a repeated call neither
    /// prompts twice nor starts a second download. If the user declines, the effect stays inactive
    /// until a later call asks again.
    /// </summary>
    async Task EnsureAiModel() {
        if (AiModels.Installed || AiModels.Downloading) return;
        if (Dlg.Show(this, DlgKind.Question, "Download the AI model?",
            "AI effects run a small neural network (U²-Net, 4.6 MB) right on your computer. " +
            "It's downloaded once from the rembg project on GitHub and then works offline.",
            new[] { new DlgButton("no", "Not now"), new DlgButton("yes", "Download", true) },
            "no", null, AiModels.U2NetUrl) != "yes") {
            Status("The AI effect stays inactive until the model is downloaded.");
            return;
        }
        // Progress<T> created here posts its callback back to the UI thread, so StatusText can be
        // set directly; P0 formats a fraction such as 0.42 as a whole percent.
        var prog = new Progress<double>(p => StatusText.Text = $"Downloading AI model… {p:P0}");
        Status("Downloading AI model…");
        bool ok = await AiModels.DownloadAsync(prog);
        if (ok) { Status("AI model ready. Background removal is now active."); UpdatePreview(); }
        else Dlg.Error(this, "Download failed", "Couldn't download the AI model. Check your internet connection and add the effect again.");
    }

    // ---------------------------------------------------------------
    // One-click animation presets (After Effects "Animate" menu)
    // ---------------------------------------------------------------
    List<AnimPreset>? animPresets;
    /// <summary>
    /// The ??= builds the list on first use and reuses it afterwards. Its order is the menu order,
    /// and FillAnimateMenu adds a separator only where Kind changes, so presets of one Kind must
    /// stay next to each other.
    /// </summary>
    List<AnimPreset> AnimPresets => animPresets ??= new() {
        new AnimPreset("Fade In", "IN", "Opacity 0 → full over half a second.", l => {
            // The target opacity is read where the fade ends, so an existing opacity is kept; a
            // layer with no Opacity property falls back to 100.
            double inT = l.InPoint, target = Val(l, "Opacity", inT + 0.5, 100);
            Keys(l, "Opacity", (inT, 0), (inT + 0.5, target));
        }),
        new AnimPreset("Pop In", "IN", "Scales up from nothing with a little overshoot.", l => {
            double inT = l.InPoint, target = Val(l, "Scale", inT + 0.45, 100);
            // With a target of 100 the scale runs 0, 115, 97, 100: an overshoot followed by a
            // slight undershoot before it settles.
            Keys(l, "Scale", (inT, 0), (inT + 0.25, target * 1.15), (inT + 0.4, target * 0.97), (inT + 0.5, target));
            // Opacity reaches full in 0.12, well before the scale settles, so the pop is visible
            // almost at once.
            Keys(l, "Opacity", (inT, 0), (inT + 0.12, Val(l, "Opacity", inT + 0.5, 100)));
        }),
        new AnimPreset("Slide In from Left", "IN", "Glides in from the left edge.", l => SlideIn(l, -1, 0)),
        new AnimPreset("Slide In from Right", "IN", "Glides in from the right edge.", l => SlideIn(l, 1, 0)),
        new AnimPreset("Rise Up", "IN", "Slides up from below while fading in.", l => SlideIn(l, 0, 1)),
        new AnimPreset("Drop In", "IN", "Falls from the top and bounces.", l => {
            // The drop starts 0.7 of the comp height above the resting Y. It lands at +0.45, then
            // bounces up 40 and then 10 before it rests.
            double inT = l.InPoint, cy = Val(l, "Position Y", inT + 0.8, CurH / 2.0);
            Keys(l, "Position Y", (inT, cy - CurH * 0.7), (inT + 0.45, cy), (inT + 0.6, cy - 40),
                 (inT + 0.72, cy), (inT + 0.8, cy - 10), (inT + 0.88, cy));
        }),
        new AnimPreset("Spin In", "IN", "Spins half a turn while growing in.", l => {
            // Rotation falls back to 0 when the layer has no Rotation property, so the spin starts
            // at -180.
            double inT = l.InPoint, rot = Val(l, "Rotation", inT + 0.6), sc = Val(l, "Scale", inT + 0.6, 100);
            Keys(l, "Rotation", (inT, rot - 180), (inT + 0.6, rot));
            Keys(l, "Scale", (inT, 0), (inT + 0.6, sc));
        }),
        new AnimPreset("Blur In", "IN", "Comes into focus (adds a Gaussian Blur).", l => {
            // An existing Gaussian Blur is reused rather than stacked. All of its Radius keys are
            // cleared, not only those in the span, and then it animates from 40 to 0.
            var blur = l.Effects.FirstOrDefault(e => e.Type == EffectType.GaussianBlur);
            if (blur == null) { blur = EffectInstance.Create(EffectType.GaussianBlur); l.Effects.Add(blur); }
            double inT = l.InPoint;
            blur.Props["Radius"].Keys.Clear();
            blur.Props["Radius"].SetKey(inT, 40, Tol);
            blur.Props["Radius"].SetKey(inT + 0.6, 0, Tol);
            Keys(l, "Opacity", (inT, 0), (inT + 0.3, Val(l, "Opacity", inT + 0.6, 100)));
        }),
        new AnimPreset("Typewriter", "IN", "Types the text on, one letter at a time.", l => {
            // The duration is 0.06 per character, clamped to 0.4..6. For example, 5 characters
            // give 0.3, raised to 0.4, and 200 characters give 12, capped at 6.
            double inT = l.InPoint, dur = Math.Clamp(l.Text.Length * 0.06, 0.4, 6);
            EnsureReveal(l);
            Keys(l, "Text Reveal", (inT, 0), (inT + dur, 100));
        }, true),
        new AnimPreset("3D Flip In", "IN", "Turns in from edge-on like a card (adds a 3D Rotate effect).", l => {
            var rot = Get3D(l).Props["Rotate Y"];
            double inT = l.InPoint;
            // Only keys inside the 0.8 span (widened by Tol) are removed, so Rotate Y keys
            // elsewhere on the layer survive.
            rot.Keys.RemoveAll(k => k.Time >= inT - Tol && k.Time <= inT + 0.8 + Tol);
            rot.SetKey(inT, 90, Tol);
            rot.SetKey(inT + 0.8, 0, Tol);
            Keys(l, "Opacity", (inT, 0), (inT + 0.15, Val(l, "Opacity", inT + 0.8, 100)));
        }),
        new AnimPreset("3D Tumble In", "IN", "Falls into place tilting on X (adds a 3D Rotate effect).", l => {
            var rot = Get3D(l).Props["Rotate X"];
            double inT = l.InPoint;
            rot.Keys.RemoveAll(k => k.Time >= inT - Tol && k.Time <= inT + 0.9 + Tol);
            rot.SetKey(inT, -80, Tol);
            rot.SetKey(inT + 0.6, 12, Tol);
            rot.SetKey(inT + 0.9, 0, Tol);
            Keys(l, "Opacity", (inT, 0), (inT + 0.2, Val(l, "Opacity", inT + 0.9, 100)));
        }),
        new AnimPreset("Fade Out", "OUT", "Fades to nothing at the layer's end.", l => {
            // The last key sits at 0.01 before OutPoint, so the zero is reached while still inside
            // the layer's span.
            double e = l.OutPoint, cur = Val(l, "Opacity", e - 0.5, 100);
            Keys(l, "Opacity", (e - 0.5, cur), (e - 0.01, 0));
        }),
        new AnimPreset("Zoom Out", "OUT", "Shrinks away and fades at the end.", l => {
            double e = l.OutPoint, sc = Val(l, "Scale", e - 0.5, 100), op = Val(l, "Opacity", e - 0.5, 100);
            // Scale first swells 8% and then shrinks to 0, while opacity only starts fading in the
            // last quarter second.
            Keys(l, "Scale", (e - 0.5, sc), (e - 0.35, sc * 1.08), (e - 0.01, 0));
            Keys(l, "Opacity", (e - 0.25, op), (e - 0.01, 0));
        }),
        new AnimPreset("Slide Out Right", "OUT", "Exits to the right edge.", l => {
            double e = l.OutPoint, cx = Val(l, "Position X", e - 0.6, CurW / 2.0);
            Keys(l, "Position X", (e - 0.6, cx), (e - 0.01, cx + CurW * 0.7));
        }),
        new AnimPreset("Pulse", "LOOP", "Gently grows and shrinks, like a heartbeat.", l => {
            double sc = Val(l, "Scale", l.InPoint, 100);
            var keys = new List<(double, double)>();
            int i = 0;
            // Keys fall every 0.5, alternating between the base scale and 110%. For example,
            // InPoint 0 and OutPoint 2 give 5 keys: sc, 1.1sc, sc, 1.1sc, sc. The i < 400 guard
            // caps the key count on very long layers.
            for (double t = l.InPoint; t <= l.OutPoint && i < 400; t += 0.5, i++)
                keys.Add((t, i % 2 == 0 ? sc : sc * 1.10));
            Keys(l, "Scale", keys.ToArray());
        }),
        new AnimPreset("Float", "LOOP", "Bobs softly up and down.", l => {
            double cy = Val(l, "Position Y", l.InPoint, CurH / 2.0);
            var keys = new List<(double, double)>();
            int i = 0;
            // Offsets alternate between -12 and +12 around the base Y each 1.0, so the layer never
            // rests exactly at its base.
            for (double t = l.InPoint; t <= l.OutPoint && i < 400; t += 1.0, i++)
                keys.Add((t, cy + (i % 2 == 0 ? -12 : 12)));
            Keys(l, "Position Y", keys.ToArray());
        }),
        new AnimPreset("Slow Spin", "LOOP", "One full turn every 4 seconds.", l => {
            double rot = Val(l, "Rotation", l.InPoint);
            // The end value adds 90 per unit of layer duration, i.e. a full turn every 4 seconds.
            // For example, a 10-second layer ends at rot + 900.
            Keys(l, "Rotation", (l.InPoint, rot), (l.OutPoint, rot + 90 * (l.OutPoint - l.InPoint)));
        }),
        new AnimPreset("Ken Burns", "LOOP", "Slow zoom across the layer's whole life.", l => {
            double sc = Val(l, "Scale", l.InPoint, 100);
            Keys(l, "Scale", (l.InPoint, sc), (l.OutPoint, sc * 1.15));
        }),
        new AnimPreset("3D Swing", "LOOP", "Rocks gently left and right in 3D (adds a 3D Rotate effect).", l => {
            var rot = Get3D(l).Props["Rotate Y"];
            // Every Rotate Y key is cleared first, then keys alternate between -25 and 25 on each
            // whole step from InPoint, capped at 400 keys.
            rot.Keys.Clear();
            int i = 0;
            for (double t = l.InPoint; t <= l.OutPoint && i < 400; t += 1, i++)
                rot.SetKey(t, i % 2 == 0 ? -25 : 25, Tol);
        }),
        new AnimPreset("3D Spin", "LOOP", "A full turn around the vertical axis every 2 seconds.", l => {
            var rot = Get3D(l).Props["Rotate Y"];
            rot.Keys.Clear();
            rot.SetKey(l.InPoint, 0, Tol);
            // 180 per unit of duration is one full turn every 2 seconds; the linear interpolation
            // set below keeps the rate constant.
            rot.SetKey(l.OutPoint, 180 * (l.OutPoint - l.InPoint), Tol);
            foreach (var k in rot.Keys) k.Interp = KeyInterp.Linear; // constant turn rate, not a back-and-forth
        }),
        new AnimPreset("Shake", "FX", "Half a second of camera shake at the playhead.", l => {
            // The start is the playhead, clamped so the 0.6 shake fits before OutPoint. Math.Max
            // keeps the upper bound no lower than InPoint on layers shorter than 0.6, where
            // Math.Clamp would otherwise throw because min > max.
            double t0 = Math.Clamp(time, l.InPoint, Math.Max(l.InPoint, l.OutPoint - 0.6));
            double bx = Val(l, "Position X", t0, CurW / 2.0), by = Val(l, "Position Y", t0, CurH / 2.0);
            // The fixed seed makes every application produce the same shake offsets.
            var rnd = new Random(7);
            var xk = new List<(double, double)> { (t0, bx) };
            var yk = new List<(double, double)> { (t0, by) };
            for (int i = 1; i < 9; i++) {
                // Amplitude decays linearly from 16 at i=1 to 2 at i=8. Keys are spaced 1/15
                // apart, up to about 0.53, and the added key at 0.6 returns to the base position.
                double amp = 18 * (1 - i / 9.0);
                xk.Add((t0 + i / 15.0, bx + (rnd.NextDouble() * 2 - 1) * amp));
                yk.Add((t0 + i / 15.0, by + (rnd.NextDouble() * 2 - 1) * amp));
            }
            xk.Add((t0 + 0.6, bx)); yk.Add((t0 + 0.6, by));
            Keys(l, "Position X", xk.ToArray());
            Keys(l, "Position Y", yk.ToArray());
        }),
    };

    /// <summary>
    /// Reuses the layer's first Transform3D effect. Only a newly created one gets its Rotate Y base
    /// set to 0.
    /// </summary>
    static EffectInstance Get3D(Layer l) {
        var fx = l.Effects.FirstOrDefault(e => e.Type == EffectType.Transform3D);
        if (fx == null) {
            fx = EffectInstance.Create(EffectType.Transform3D);
            fx.Props["Rotate Y"].Base = 0;          // default to a Y swing/spin
            l.Effects.Add(fx);
        }
        return fx;
    }
    // Current value of a prop — whether or not it has keyframes.
    static double Val(Layer l, string prop, double t, double fallback = 0) =>
        l.Props.TryGetValue(prop, out var p) ? p.ValueAt(t) : fallback;

    // Add keys, replacing existing ones that fall inside the span.
    void Keys(Layer l, string prop, params (double t, double v)[] keys) {
        if (keys.Length == 0) return;
        if (!l.Props.TryGetValue(prop, out var p)) { p = new AnimProp { Base = keys[^1].v }; l.Props[prop] = p; }
        double t0 = keys.Min(k => k.t) - Tol, t1 = keys.Max(k => k.t) + Tol;
        p.Keys.RemoveAll(k => k.Time >= t0 && k.Time <= t1);
        foreach (var (t, v) in keys) p.SetKey(t, v, Tol);
    }

    /// <summary>
    /// dirX -1 starts 0.7 of the comp width to the left of the resting X, and +1 starts to the
    /// right. dirY 1 starts 120 further along Y. Motion ends at +0.6.
    /// </summary>
    void SlideIn(Layer l, int dirX, int dirY) {
        double inT = l.InPoint;
        if (dirX != 0) {
            double cx = Val(l, "Position X", inT + 0.6, CurW / 2.0);
            Keys(l, "Position X", (inT, cx + dirX * CurW * 0.7), (inT + 0.6, cx));
        }
        if (dirY != 0) {
            double cy = Val(l, "Position Y", inT + 0.6, CurH / 2.0);
            Keys(l, "Position Y", (inT, cy + dirY * 120), (inT + 0.6, cy));
        }
        // Opacity reaches its resting value at 0.35, before the slide finishes at 0.6.
        Keys(l, "Opacity", (inT, 0), (inT + 0.35, Val(l, "Opacity", inT + 0.6, 100)));
    }

    static void EnsureReveal(Layer l) {
        if (!l.Props.ContainsKey("Text Reveal"))
            l.Props["Text Reveal"] = new AnimProp { Base = 100 };
    }

    /// <summary>
    /// Text-only presets skip non-text layers. AfterEdit runs once after all layers, not once per
    /// layer, and only if at least one layer changed. The status names the layer when just one was
    /// animated, otherwise it gives the count.
    /// </summary>
    void ApplyAnimation(AnimPreset a) {
        var layers = SelectedLayers();
        if (layers.Count == 0) { Status("Select a layer first, then pick an animation."); return; }
        int applied = 0;
        Layer? last = null;
        foreach (var l in layers) { if (a.TextOnly && l.Type != LayerType.Text) continue; a.Apply(l); applied++; last = l; }
        if (applied == 0) { Status($"\"{a.Name}\" only works on text layers."); return; }
        AfterEdit();
        Status($"Applied \"{a.Name}\" to {(applied == 1 ? last!.Name : applied + " layers")}  (Ctrl+Z to undo)");
    }

    void FillAnimateMenu(ItemsControl parent) {
        parent.Items.Clear();
        string? lastKind = null;
        foreach (var a in AnimPresets) {
            // A separator goes in only between groups, never before the first item, because
            // lastKind starts null.
            if (lastKind != null && a.Kind != lastKind) parent.Items.Add(new Separator());
            lastKind = a.Kind;
            // InputGestureText here only shows the preset's Kind at the right of the item; it
            // binds no key.
            var it = new MenuItem { Header = a.Name, ToolTip = a.Description, InputGestureText = a.Kind };
            it.Click += (_, _) => ApplyAnimation(a);
            parent.Items.Add(it);
        }
        // ---- the user's own presets ----
        parent.Items.Add(new Separator());
        var save = new MenuItem { Header = "Save as my preset...", InputGestureText = "Ctrl+Alt+P" };
        save.Click += (_, _) => SaveUserPreset();
        parent.Items.Add(save);

        var clear = new MenuItem { Header = "Remove all keyframes from layer" };
        clear.Click += (_, _) => ClearAllKeys();
        parent.Items.Add(clear);
    }

    void ClearAllKeys() {
        var layers = SelectedLayers();
        if (layers.Count == 0) return;
        foreach (var l in layers) foreach (var p in l.AllProps())
            if (p.Keys.Count > 0) { p.Base = p.ValueAt(time); p.Keys.Clear(); }
        AfterEdit();
        Status("Removed all keyframes (Ctrl+Z to undo)");
    }

    // Animations join the same search box and appear as their own category.
    const string MyPresetsColor = "#FFF472B6"; // pink

    /// <summary>
    /// match receives each preset name with the category "Animations". During a search the category
    /// is always expanded, whatever its collapsed state, and the header shows the number of
    /// matching presets.
    /// </summary>
    void AddAnimationsToBrowser(Func<string, string, bool> match, bool searching) {
        var anims = AnimPresets.Where(a => match(a.Name, "Animations")).ToList();
        if (anims.Count > 0) {
            bool expanded = searching || !collapsedCategories.Contains("Animations");
            FxBrowser.Children.Add(BrowserHeader("Animations", AnimColor, anims.Count, expanded));
            if (expanded)
                foreach (var a in anims) {
                    FxBrowser.Children.Add(BrowserItem(a.Name, a.Kind,
                        a.Description + (a.TextOnly ? " (text layers)" : "") + "\nClick to animate the selected layer(s).",
                        () => ApplyAnimation(a)));
                }
        }
    }

    void AddGradient_Click(object sender, RoutedEventArgs e) => AddGradient();
    void AddStar_Click(object sender, RoutedEventArgs e) => AddStar();

    void AddGradient() {
        var l = NewLayer(LayerType.Gradient, "Gradient");
        // The gradient layer is sized to the full composition.
        l.Width = CurW; l.Height = CurH;
        l.ColorHex = "#FF6366F1"; l.Color2Hex = "#FFEC4899"; l.GradientAngle = 135;
        Insert(l);
    }
    void AddStar() {
        var l = NewLayer(LayerType.Polygon, "Star");
        l.Width = 300; l.Height = 300; l.ColorHex = "#FFFBBF24";
        l.Sides = 5; l.Star = true; l.InnerRadius = 45;
        Insert(l);
    }
}
