/*
 * Drives 3D work in the editor. It creates camera and light layers with default placement, turns
 * 3D on or off for selected layers, and runs the camera tool, which turns wheel and mouse drags on
 * PreviewHost into orbit, pan or dolly moves. Each move reads the active camera's position and
 * point of interest at the current time, computes new vectors and writes them back through
 * SetAtTime, so animated properties get keys and static ones a new base value. Drags refresh only
 * the preview, and AfterEdit runs once on mouse up or after each wheel step. It also builds the
 * inspector rows for 3D, camera and light layers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Media3D = System.Windows.Media.Media3D;

namespace MotionStudio;

public partial class MainWindow
{
    void Init3D()
    {
        // With the camera tool on, each wheel step creates a camera if none is active and dollies
        // it. One notch of Delta 120 moves 96 units toward the point of interest, and a negative
        // delta moves away.
        PreviewHost.PreviewMouseWheel += (_, e) =>
        {
            if (!camTool) return;
            var cam = ActiveCamera() ?? EnsureCamera();
            if (cam == null) return;
            Dolly(cam, e.Delta * 0.8);
            AfterEdit();
            e.Handled = true;
        };
    }

    /// <summary>
    /// Picks the first camera in Cur that is visible and whose span holds the current time. The
    /// span is half-open, so at exactly OutPoint the camera no longer counts.
    /// </summary>
    Layer? ActiveCamera() =>
        Cur.FirstOrDefault(l => l.Type == LayerType.Camera && l.Visible
            && time >= l.InPoint && time < l.OutPoint);

    void NewCamera()
    {
        // The camera sits DefaultZoom units in front of the comp plane along negative Z, aimed at
        // the comp centre at Z 0. Zoom equals that distance, so Pan moves one unit per pixel on a
        // fresh camera.
        double dist = Renderer.DefaultZoom(CurW);
        var cam = NewLayer(LayerType.Camera, "Camera");
        cam.Is3D = true;
        cam.P("Position Z", -dist);
        cam.P("Point of Interest X", CurW / 2.0);
        cam.P("Point of Interest Y", CurH / 2.0);
        cam.P("Point of Interest Z", 0);
        cam.P("Zoom", dist);
        Insert(cam);
        AfterEdit();
        if (!Cur.Any(Renderer.Is3DLayer))
            ShowToast("Camera added. Turn on 3D for your layers (Ctrl+Alt+3) to see it, then press C to orbit.");
        else
            ShowToast("Camera added. Press C for the Camera tool: drag to orbit, Shift+drag to pan, scroll to dolly.");
    }

    /// <summary>
    /// Same setup as NewCamera, but the camera goes straight to index 0 of Cur with no AfterEdit or
    /// toast. The wheel handler and CamUp run AfterEdit afterwards.
    /// </summary>
    Layer EnsureCamera()
    {
        var existing = ActiveCamera();
        if (existing != null) return existing;
        double dist = Renderer.DefaultZoom(CurW);
        var cam = NewLayer(LayerType.Camera, "Camera");
        cam.Is3D = true;
        cam.P("Position Z", -dist);
        cam.P("Point of Interest X", CurW / 2.0);
        cam.P("Point of Interest Y", CurH / 2.0);
        cam.P("Point of Interest Z", 0);
        cam.P("Zoom", dist);
        Cur.Insert(0, cam); // cameras live at the top of the stack
        return cam;
    }

    void NewLight(LightKind kind)
    {
        var l = NewLayer(LayerType.Light, kind.ToString() + " Light");
        l.Is3D = true;
        l.Light = kind;
        l.ColorHex = "#FFFFFFFF";
        l.Props["Position X"].Base = CurW * 0.3;
        l.Props["Position Y"].Base = CurH * 0.25;
        // The light starts at 30% and 25% of the comp width and height, 45% of the default camera
        // distance in front, aimed at the comp centre. Ambient starts at intensity 30 and the
        // other kinds at 100.
        l.P("Position Z", -Renderer.DefaultZoom(CurW) * 0.45);
        l.P("Point of Interest X", CurW / 2.0);
        l.P("Point of Interest Y", CurH / 2.0);
        l.P("Point of Interest Z", 0);
        l.P("Intensity", kind == LightKind.Ambient ? 30 : 100);
        l.P("Cone Angle", 90);
        l.P("Cone Feather", 50);
        Insert(l);
        AfterEdit();
        // The count includes the light just inserted, so it equals 1 only for the first light in
        // Cur. The ambient tip appears only then, and only for non-ambient kinds.
        bool firstLight = Cur.Count(x => x.Type == LayerType.Light) == 1;
        ShowToast(firstLight && kind != LightKind.Ambient
            ? $"{kind} light added. Tip: add an Ambient light too so shadows aren't pure black."
            : $"{kind} light added. It lights 3D layers only (Ctrl+Alt+3).");
    }

    void Toggle3D()
    {
        var layers = SelectedLayers()
            .Where(l => l.Type != LayerType.Camera && l.Type != LayerType.Light).ToList();
        if (layers.Count == 0) { Status("Select a layer first."); return; }
        // A mixed selection turns 3D on for all of them, and 3D turns off only when every layer is
        // already 3D. Turning on calls P for Position Z and X/Y rotation with 0, the same calls
        // ThreeDRows makes, and turning off leaves those properties alone.
        bool on = !layers.All(l => l.Is3D);
        foreach (var l in layers)
        {
            l.Is3D = on;
            if (on)
            {
                l.P("Position Z", 0);
                l.P("Rotation X", 0);
                l.P("Rotation Y", 0);
            }
        }
        AfterEdit();
        Status(on
            ? "3D on for " + (layers.Count == 1 ? layers[0].Name : layers.Count + " layers")
              + ": Position Z and X/Y rotation are in the Inspector. Add a camera with Ctrl+Alt+Shift+C."
            : "3D off");
    }

    void AddCamera_Click(object sender, RoutedEventArgs e) { NewCamera(); FocusEditor(); }
    void Toggle3D_Click(object sender, RoutedEventArgs e) { Toggle3D(); FocusEditor(); }

    /// <summary>The + button opens a menu with one entry per kind of light.</summary>
    void AddLight_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // foreach gives each iteration its own kind variable, so every item's click handler
        // creates the kind it shows.
        foreach (LightKind kind in Enum.GetValues<LightKind>())
        {
            var one = new MenuItem
            {
                Header = $"{kind} light",
                InputGestureText = kind == LightKind.Ambient ? "Ctrl+Alt+Shift+L" : ""
            };
            one.Click += (_, _) => { NewLight(kind); FocusEditor(); };
            menu.Items.Add(one);
        }
        menu.IsOpen = true;
    }

    void ToggleCameraTool()
    {
        camTool = !camTool;
        PreviewHost.Cursor = camTool ? Cursors.SizeAll : null;
        if (camTool && !Cur.Any(Renderer.Is3DLayer))
            ShowToast("Camera tool on. Make some layers 3D first (Ctrl+Alt+3), then drag to orbit.");
        else
            Status(camTool
                ? "Camera tool: drag to orbit  ·  Shift+drag to pan  ·  Ctrl+drag or scroll to dolly  ·  C to leave"
                : "Camera tool off");
    }

    bool CamDown(MouseButtonEventArgs e)
    {
        if (!camTool) return false;
        var cam = ActiveCamera() ?? EnsureCamera();
        if (cam == null) return false;
        // Returns true only when the tool is on and the press starts a camera drag. Capturing the
        // mouse keeps move and up events coming to PreviewHost even after the pointer leaves it.
        camDrag = true;
        camLast = e.GetPosition(PreviewHost);
        PreviewHost.CaptureMouse();
        e.Handled = true;
        return true;
    }

    void CamMove(MouseEventArgs e)
    {
        var cam = ActiveCamera();
        if (cam == null) return;
        var p = e.GetPosition(PreviewHost);
        // Deltas are taken from the last move, so each event applies only its own increment. Shift
        // wins over Ctrl. A plain drag orbits at 0.35° per pixel, so 10 px right changes yaw by
        // 3.5°. A Ctrl drag dollies 4 units per pixel, and dragging up moves toward the subject.
        double dx = p.X - camLast.X, dy = p.Y - camLast.Y;
        camLast = p;
        var mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Shift)) Pan(cam, dx, dy);
        else if (mods.HasFlag(ModifierKeys.Control)) Dolly(cam, -dy * 4);
        else Orbit(cam, dx * 0.35, dy * 0.35);
    }

    void CamUp()
    {
        // AfterEdit runs once per drag here, not on every move.
        camDrag = false;
        PreviewHost.ReleaseMouseCapture();
        AfterEdit();
    }

    /// <summary>Keys the value at the current time if the property is animated, otherwise
    /// sets its base value.</summary>
    void SetAtTime(AnimProp p, double v)
    {
        // Once any key exists, the new value becomes a key at the current time instead of changing
        // Base.
        if (p.Keys.Count > 0) p.SetKey(time, v, Tol);
        else p.Base = v;
    }

    (Media3D.Vector3D pos, Media3D.Vector3D poi) CamVectors(Layer cam) =>
        (new Media3D.Vector3D(cam.V("Position X", time), cam.V("Position Y", time), cam.V("Position Z", time)),
         new Media3D.Vector3D(cam.V("Point of Interest X", time), cam.V("Point of Interest Y", time), cam.V("Point of Interest Z", time)));

    void SetCam(Layer cam, Media3D.Vector3D pos, Media3D.Vector3D? poi = null)
    {
        SetAtTime(cam.Props["Position X"], pos.X);
        SetAtTime(cam.Props["Position Y"], pos.Y);
        SetAtTime(cam.P("Position Z", 0), pos.Z);
        // Without poi the point of interest stays put, which Orbit and Dolly rely on. Pan passes
        // both.
        if (poi != null)
        {
            var p = poi.Value;
            SetAtTime(cam.P("Point of Interest X", 0), p.X);
            SetAtTime(cam.P("Point of Interest Y", 0), p.Y);
            SetAtTime(cam.P("Point of Interest Z", 0), p.Z);
        }
        UpdatePreview();
    }

    /// <summary>Swing the lens around the fixed point of interest; the distance between
    /// them never changes.</summary>
    void Orbit(Layer cam, double yawDeg, double pitchDeg)
    {
        var (pos, poi) = CamVectors(cam);
        // The offset is turned into yaw and pitch, adjusted, then rebuilt at the same length. For
        // a fresh camera the offset is (0, 0, -dist), which gives yaw atan2(0, dist) = 0 and pitch
        // 0, and the rebuild gives (0, 0, -1)·dist, the same spot. A zero offset has no direction,
        // so the method returns. Y is negated on both sides so the round trip holds.
        var off = pos - poi;
        double dist = off.Length;
        if (dist < 1e-6) return;
        double yaw = Math.Atan2(off.X, -off.Z);
        // Clamping the Asin argument absorbs rounding just past ±1. Clamping pitch to ±1.45 rad
        // (about 83°) keeps the lens off the poles, where yaw would be undefined.
        double pitch = Math.Asin(Math.Clamp(-off.Y / dist, -1, 1));
        yaw -= yawDeg * Math.PI / 180;
        pitch = Math.Clamp(pitch + pitchDeg * Math.PI / 180, -1.45, 1.45);
        var next = new Media3D.Vector3D(
            Math.Sin(yaw) * Math.Cos(pitch),
            -Math.Sin(pitch),
            -Math.Cos(yaw) * Math.Cos(pitch));
        SetCam(cam, poi + next * dist);
    }

    void Pan(Layer cam, double dx, double dy)
    {
        var (pos, poi) = CamVectors(cam);
        var fwd = poi - pos;
        fwd.Normalize();
        // World up is taken as -Y. Looking straight along Y makes the cross product zero, so +X is
        // used instead.
        var right = Media3D.Vector3D.CrossProduct(fwd, new Media3D.Vector3D(0, -1, 0));
        if (right.Length < 1e-6) right = new Media3D.Vector3D(1, 0, 0);
        right.Normalize();
        var up = Media3D.Vector3D.CrossProduct(right, fwd);
        up.Normalize();
        // Pixels are scaled by distance over Zoom, with Zoom floored at 1. A fresh camera moves 1
        // unit per pixel, and one twice as far moves 2. Lens and point of interest shift by the
        // same delta, so the aim is unchanged.
        double scale = (poi - pos).Length / Math.Max(1, cam.V("Zoom", time));
        var delta = -right * dx * scale + up * dy * scale;
        SetCam(cam, pos + delta, poi + delta);
    }

    /// <summary>Move toward or away from the point of interest. Moving forward stops short
    /// of the subject so the lens never reaches or crosses it.</summary>
    void Dolly(Layer cam, double amount)
    {
        var (pos, poi) = CamVectors(cam);
        var fwd = poi - pos;
        double dist = fwd.Length;
        if (dist < 1e-6) return;
        fwd.Normalize();
        // Forward moves stop 10 units from the subject: at distance 100, an amount of 96 moves
        // only 90. When the lens is already closer than 10, dist − 10 is negative, so a forward
        // amount pushes it back out to 10. Negative amounts move back without limit.
        double move = Math.Min(amount, dist - 10); // stop 10 px short of the subject
        SetCam(cam, pos + fwd * move);
    }

    void ThreeDRows(Layer l)
    {
        // Cameras and lights get their rows from CameraLightRows instead.
        if (!l.Is3D || l.Type is LayerType.Camera or LayerType.Light) return;
        AnimRow("Position Z", l.P("Position Z", 0), null);
        AnimRow("Rotation X", l.P("Rotation X", 0), null);
        AnimRow("Rotation Y", l.P("Rotation Y", 0), null);
    }

    /// <summary>Inspector rows of camera and light layers, from the properties NewCamera and NewLight create
    /// and Renderer.Build3D reads.</summary>
    void CameraLightRows(Layer l)
    {
        if (l.Type == LayerType.Camera)
        {
            Section("Camera");
            // Zoom falls back to the default camera distance and is the only camera row with a
            // ParamDef. The others use 0 and null.
            foreach (var n in new[] { "Position X", "Position Y", "Position Z", "Point of Interest X", "Point of Interest Y", "Point of Interest Z", "Zoom", "Rotation" })
                AnimRow(n, l.P(n, n == "Zoom" ? Renderer.DefaultZoom(CurW) : 0), n == "Zoom" ? new ParamDef(n, Renderer.DefaultZoom(CurW), 1, 1, 1e6) : null);
            return;
        }
        Section("Light");
        var kinds = new WrapPanel();
        foreach (var k in Enum.GetValues<LightKind>())
            kinds.Children.Add(Toggle(k.ToString(), l.Light == k, _ => l.Light = k, $"{k} light"));
        Row("Kind", kinds);
        Row("Color", ColorField(l.ColorHex, v => { l.ColorHex = v; UpdatePreview(); }));
        AnimRow("Intensity", l.P("Intensity", 100), new ParamDef("Intensity", 100, 1, 0, 1000));
        // Ambient shows no position, only Spot and Parallel show a point of interest, and only
        // Spot shows cone angle and feather.
        if (l.Light != LightKind.Ambient)
            foreach (var n in new[] { "Position X", "Position Y", "Position Z" }) AnimRow(n, l.P(n, 0), null);
        if (l.Light is LightKind.Spot or LightKind.Parallel)
            foreach (var n in new[] { "Point of Interest X", "Point of Interest Y", "Point of Interest Z" }) AnimRow(n, l.P(n, 0), null);
        if (l.Light == LightKind.Spot)
        {
            AnimRow("Cone Angle", l.P("Cone Angle", 90), new ParamDef("Cone Angle", 90, 1, 1, 179));
            AnimRow("Cone Feather", l.P("Cone Feather", 50), new ParamDef("Cone Feather", 50, 1, 0, 100));
        }
    }
}
