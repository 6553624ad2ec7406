/*
 * Renders one frame of a project as a retained WPF visual tree. Build hands the project's layers
 * to BuildCanvas, which walks them from the last index to the first, so index 0 ends up drawn on
 * top. Each 2D layer passes through Place (Posterize Time retiming, then MakeElement, ApplyEffects
 * and the transform) and may be masked by the layer below it through MatteBrush. Consecutive 3D
 * layers are gathered and emitted as one Viewport3D by Build3D, which turns each of them into a
 * textured plane via LayerModel and Raster. All calls share the static bitmap cache, the Draft
 * flag and the Pad attached property.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media.Media3D;
using Media = System.Windows.Media;

namespace MotionStudio;

/// <summary>Composites a Project frame by building a WPF visual tree (hardware-rendered, retained).</summary>
public static class Renderer
{
    /// <summary>
    /// Decoded bitmaps keyed by file path. When an insert finds more than 60 entries, the whole
    /// cache is dropped first, so it never holds more than 61.
    /// </summary>
    static readonly Dictionary<string, BitmapImage> cache = new();
    /// <summary>
    /// When set, ApplyEffects drops every effect that would be baked through Rasterize, while blur,
    /// shadow and glow still run.
    /// </summary>
    public static bool Draft { get; set; }   // playback/cache mode: pixel effects are skipped

    /// <summary>
    /// Call after source files change on disk; Load otherwise keeps returning the old decode for
    /// the same path.
    /// </summary>
    public static void ClearCache() => cache.Clear();

    /// <summary>
    /// Returns the cached bitmap for a path, or null when the file does not exist.
    /// </summary>
    public static BitmapImage? Load(string path)
    {
        if (cache.TryGetValue(path, out var b)) return b;
        if (!File.Exists(path)) return null;
        b = new BitmapImage();
        b.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the file is not kept open afterwards.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        b.UriSource = new Uri(path);
        b.EndInit();
        // Freezing lets the same cached bitmap be shared by every tree that uses it.
        b.Freeze();
        if (cache.Count > 60) cache.Clear();
        cache[path] = b;
        return b;
    }

    /// <summary>
    /// Accepts any string WPF's ColorConverter understands, such as "#FF8800" or a color name, and
    /// falls back to white when parsing throws.
    /// </summary>
    public static Media.Color ParseColor(string hex)
    {
        try { return (Media.Color)Media.ColorConverter.ConvertFromString(hex); }
        catch { return Media.Colors.White; }
    }

    /// <summary>Builds a visual tree for time t; caller pumps it off-screen to bitmap for export.</summary>
    public static Canvas Build(Project p, double t)
        => BuildCanvas(p.Layers, p.Width, p.Height, t, p.Fps, Media.Brushes.Black);

    /// <summary>
    /// Nested compositions call back in with depth + 1. Past 16 levels an empty, clipped canvas is
    /// returned, so a composition that contains itself stops recursing.
    /// </summary>
    public static Canvas BuildCanvas(List<Layer> layers, double width, double height, double t, double fps,
                                     Media.Brush? background, int depth = 0)
    {
        var root = new Canvas { Width = width, Height = height };
        root.Background = background;
        root.ClipToBounds = true;
        // For example, t = 1.5 s at 24 fps gives frame 36.
        int frame = (int)Math.Round(t * fps);
        if (depth > 16) return root;                       // cycle guard

        // A solo flag only counts when that layer is also visible, so a hidden solo layer does not
        // hide the others.
        bool anySolo = layers.Any(x => x.Solo && x.Visible);
        // The time range is half-open: with InPoint 1 and OutPoint 3, the layer shows at t = 1 but
        // not at t = 3.
        bool Shown(Layer l) => l.Visible && t >= l.InPoint && t < l.OutPoint && (!anySolo || l.Solo);

        // Continuous runs of live 3D layers: one shared Viewport3D each, so layers (and the camera) intersect
        // in a single 3D scene; the run is emitted before the next 2D layer, keeping the 2D
        // child order between runs intact.
        var run3D = new List<Layer>();
        // Adds the pending run as a single viewport and starts a new list. The full layer list is
        // passed along so Build3D can find Camera and Light layers anywhere in this composition.
        void Flush()
        {
            if (run3D.Count == 0) return;
            root.Children.Add(Build3D(run3D, layers, Shown, width, height, t, fps, depth, frame));
            run3D = new List<Layer>();
        }

        // Later canvas children paint over earlier ones, so walking from the last index upward
        // stacks layer 0 on top.
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            Layer l = layers[i];
            // The layer just above this one uses it as its matte, so it is drawn only through that
            // mask and never on its own, even when the matted layer is hidden.
            if (i + 1 < layers.Count && layers[i + 1].Matte != MatteMode.None)
                continue;   // consumed as matte
            if (!Shown(l)) continue;
            // Build3D reads Camera and Light layers from the whole list, so they add no children
            // here.
            if (l.Type is LayerType.Camera or LayerType.Light) continue;   // group-wide, not scene content

            // A 3D layer that uses a matte is drawn through the 2D path below instead of joining
            // the run.
            if (Is3DLayer(l) && l.Matte == MatteMode.None)
            {
                run3D.Add(l);
                continue;
            }

            // Emitting the pending 3D run before this 2D element keeps the stacking order of the
            // list.
            Flush();
            var el = Place(l, t, fps, depth, frame);
            if (el == null) continue;

            // The matte source is checked for visibility and time range directly rather than
            // through Shown, so solo does not hide a matte source.
            if (l.Matte != MatteMode.None)
            {
                // the layer below is the matte source
                if (i == 0 || !layers[i - 1].Visible || t < layers[i - 1].InPoint || t >= layers[i - 1].OutPoint)
                    continue;
                var matteEl = Place(layers[i - 1], t, fps, depth, frame);
                if (matteEl == null) continue;
                // The holder spans the full comp so the comp-sized mask lines up with comp
                // coordinates; Tag keeps the owning layer.
                var holder = new Canvas { Width = width, Height = height, Tag = l };
                holder.Children.Add(el);
                holder.OpacityMask = MatteBrush(matteEl, width, height, l.Matte);
                root.Children.Add(holder);
            }
            else
                root.Children.Add(el);
        }

        // Emits a run of 3D layers that reaches the top of the stack.
        Flush();

        return root;
    }

    /// <summary>
    /// Builds one 2D layer element centered on its Position X/Y, or returns null when the layer has
    /// nothing to draw.
    /// </summary>
    static FrameworkElement? Place(Layer l, double t, double fps, int depth, int frame)
    {
        // Only the first enabled Posterize Time effect is used.
        var fx = l.Effects.FirstOrDefault(e => e.Enabled && e.Type == EffectType.PosterizeTime);
        if (fx != null)
        {
            double rate = Math.Max(1, fx.V("Frame Rate", t));
            // Snaps t down to the posterize step. At rate 12, t = 0.53 gives floor(6.36) / 12 =
            // 0.5; the 1e-6 keeps a t that is already on a step from falling one step back. The
            // rate never goes below 1.
            t = Math.Floor(t * rate + 1e-6) / rate;
            frame = (int)Math.Round(t * fps);
        }
        var el = MakeElement(l, t, fps, depth);
        if (el == null) return null;

        el = ApplyEffects(el, l, t, frame);                  // rasterization may pad the element
        // Sizes are read after the effects because Rasterize can return a padded Image, and
        // centering must use that padded size.
        double w2 = el.Width, h2 = el.Height;                // effect may rasterize the element, changing Width/Height

        double scale = l.V("Scale", t) / 100.0;
        // Scale and rotation pivot on the element's center, so they do not move its position.
        el.RenderTransformOrigin = new Point(.5, .5);
        var txg = new Media.TransformGroup();
        txg.Children.Add(new Media.ScaleTransform(scale, scale));
        txg.Children.Add(new Media.RotateTransform(l.V("Rotation", t)));
        el.RenderTransform = txg;
        el.Opacity = Math.Clamp(l.V("Opacity", t) / 100.0, 0, 1);
        el.Tag = l;
        // Position is the layer center. A 200-wide element at X = 960 gets Left = 860.
        Canvas.SetLeft(el, l.V("Position X", t) - w2 / 2);
        Canvas.SetTop(el, l.V("Position Y", t) - h2 / 2);
        return el;
    }

    /// <summary>Renders the matte element to its own buffer and turns its alpha or luminance (optionally inverted)
    /// into an opacity mask. WPF OpacityMask is alpha-only, so luminance is baked into an ImageBrush.</summary>
    static Media.Brush MatteBrush(FrameworkElement matteEl, double width, double height, MatteMode mode)
    {
        // The mask bitmap matches the comp size, rounded up and kept between 1 and 8192 pixels per
        // side.
        int w = Math.Clamp((int)Math.Ceiling(width), 1, 8192), h = Math.Clamp((int)Math.Ceiling(height), 1, 8192);

        // The matte element keeps the Left/Top that Place gave it, so it lands at its comp
        // position inside this host. Measure, Arrange and UpdateLayout must run before Render or
        // the host draws unlaid-out.
        var host = new Canvas { Width = w, Height = h };
        host.Children.Add(matteEl);
        host.Measure(new Size(w, h));
        host.Arrange(new Rect(0, 0, w, h));
        host.UpdateLayout();

        var rtb = new RenderTargetBitmap(w, h, 96, 96, Media.PixelFormats.Pbgra32);
        rtb.Render(host);
        var px = new byte[w * h * 4];
        rtb.CopyPixels(px, w * 4, 0);

        bool luma = mode == MatteMode.Luma || mode == MatteMode.LumaInverted;
        bool invert = mode == MatteMode.AlphaInverted || mode == MatteMode.LumaInverted;
        Parallel.For(0, h, y =>
        {
            int i = y * w * 4;
            for (int end = i + w * 4; i < end; i += 4)
            {
                // Pbgra32 bytes are ordered B, G, R, A and premultiplied, so luma uses the
                // 0.299/0.587/0.114 weights on those values. An opaque pure red pixel gives
                // (int)(0.299 * 255) = 76.
                int v = luma ? (int)(0.299 * px[i + 2] + 0.587 * px[i + 1] + 0.114 * px[i]) : px[i + 3];
                if (invert) v = 255 - v;
                // Writing the same value to all four bytes gives a valid premultiplied gray whose
                // alpha is v, which is what OpacityMask reads. Each parallel row touches only its
                // own slice of px.
                px[i] = px[i + 1] = px[i + 2] = px[i + 3] = (byte)v;
            }
        });

        var bmp = BitmapSource.Create(w, h, 96, 96, Media.PixelFormats.Pbgra32, null, px, w * 4);
        bmp.Freeze();
        return new Media.ImageBrush(bmp) { Stretch = Media.Stretch.Fill };
    }

    /// <summary>
    /// A stroke width of zero or less leaves the shape without an outline.
    /// </summary>
    static void ApplyStroke(Shape sh, Layer l)
    {
        if (l.StrokeWidth <= 0) return;
        sh.Stroke = new Media.SolidColorBrush(ParseColor(l.StrokeHex));
        sh.StrokeThickness = l.StrokeWidth;
        sh.StrokeLineJoin = Media.PenLineJoin.Round;
    }

    /// <summary>
    /// Applies the layer's enabled effects in list order, each wrapping the result of the previous
    /// one. The affects flag records whether a GPU effect added since the last rasterization may
    /// draw past the element's bounds.
    /// </summary>
    static FrameworkElement ApplyEffects(FrameworkElement el, Layer l, double t, int frame)
    {
        bool affects = false;
        foreach (var effect in l.Effects)
        {
            if (!effect.Enabled) continue;
            switch (effect.Type)
            {
                case EffectType.PosterizeTime:             // time transformation, handled pre-render
                    break;
                case EffectType.GaussianBlur:
                    double blurR = effect.V("Radius", t);
                    // Radii of .01 or less are skipped, so no BlurEffect is added.
                    if (blurR > .01) { el = Wrap(el, new BlurEffect { Radius = blurR, KernelType = KernelType.Gaussian }); affects = true; }
                    break;
                case EffectType.DropShadow:
                    // The color's alpha is forced to opaque; the effect's Opacity value controls
                    // transparency instead.
                    Media.Color c = ParseColor(effect.ColorHex); c.A = 255;
                    el = Wrap(el, new DropShadowEffect
                    {
                        Color = c,
                        ShadowDepth = Math.Max(0, effect.V("Distance", t)),
                        Direction = effect.V("Direction", t),
                        BlurRadius = Math.Max(0, effect.V("Softness", t)),
                        Opacity = Math.Clamp(effect.V("Opacity", t) / 100.0, 0, 1),
                        RenderingBias = RenderingBias.Quality
                    });
                    affects = true; break;
                case EffectType.Glow:
                    // A glow is a drop shadow with zero distance, so the blur spreads evenly
                    // around the element.
                    Media.Color c2 = ParseColor(effect.ColorHex); c2.A = 255;
                    el = Wrap(el, new DropShadowEffect
                    {
                        Color = c2, ShadowDepth = 0, BlurRadius = Math.Max(0, effect.V("Radius", t)),
                        Opacity = Math.Clamp(effect.V("Intensity", t) / 100.0, 0, 1),
                        RenderingBias = RenderingBias.Quality
                    });
                    affects = true; break;

                default:                      // shape/pixel effect: baked as a rasterized image
                    if (!Draft)
                    {
                        // pad generously when an earlier GPU effect may reach past the layer bounds
                        el = Rasterize(el, Math.Max(affects ? 48 : 0, PixelFx.Pad(effect, t)), effect, t, frame);
                        affects = false;
                    }
                    break;
            }
        }
        return el;
    }

    /// <summary>
    /// Total transparent margin, per side, that effects have added around the content. Wrap carries
    /// it over and Rasterize adds its own.
    /// </summary>
    public static readonly DependencyProperty PadProperty =
        DependencyProperty.RegisterAttached("Pad", typeof(double), typeof(Renderer), new PropertyMetadata(0d));

    public static double GetPad(DependencyObject d) => (double)d.GetValue(PadProperty);

    static void SetPad(DependencyObject d, double v) => d.SetValue(PadProperty, v);

    /// <summary>Wraps an element in a Grid (bounds = element size, independent of effect padding) applying an effect.</summary>
    static FrameworkElement Wrap(FrameworkElement el, Effect effect)
    {
        // The grid keeps the element's size, so WPF's effect spill does not change layout width or
        // height.
        var grid = new Grid { Width = el.Width, Height = el.Height };
        grid.Children.Add(el);
        grid.Effect = effect;
        SetPad(grid, GetPad(el));   // a later rasterization must account for the inner pad too
        return grid;
    }

    /// <summary>Renders the element into a padded bitmap, applies a pixel effect to it and returns the result as an Image.</summary>
    static FrameworkElement Rasterize(FrameworkElement el, int pad, EffectInstance fx, double t, int frame)
    {
        // The pad is added on each side: a 100×50 element with pad 48 becomes 196×146, capped at
        // 8192.
        int w = Math.Clamp((int)Math.Ceiling(el.Width) + pad * 2, 1, 8192);
        int h = Math.Clamp((int)Math.Ceiling(el.Height) + pad * 2, 1, 8192);
        // A fixed-size child in a larger Grid is centered by default, so the content sits in the
        // middle of the padded bitmap.
        var host = new Grid { Width = w, Height = h };
        host.Children.Add(el);
        host.Measure(new Size(w, h));
        host.Arrange(new Rect(0, 0, w, h));
        host.UpdateLayout();

        var rtb = new RenderTargetBitmap(w, h, 96, 96, Media.PixelFormats.Pbgra32);
        rtb.Render(host);
        int stride = w * 4;
        var px = new byte[stride * h];
        rtb.CopyPixels(px, stride, 0);
        // The pixel effect edits px in place before it is wrapped back into a bitmap.
        PixelFx.Apply(px, w, h, fx, t, frame);

        var bmp = BitmapSource.Create(w, h, 96, 96, Media.PixelFormats.Pbgra32, null, px, stride);
        bmp.Freeze();
        var img = new Image          // Image is a FrameworkElement: can still be positioned
        {
            Source = bmp, Width = w, Height = h, Stretch = Media.Stretch.Fill,
        };
        // Adds the margin actually gained per side: (196 - 100) / 2 = 48 in the example above. It
        // is smaller when the 8192 cap applied.
        SetPad(img, GetPad(el) + (w - Math.Ceiling(el.Width)) / 2);
        return img;
    }

    /// <summary>
    /// Builds the undecorated element for a layer type at its own size, or null for types without
    /// visuals or with missing sources.
    /// </summary>
    static FrameworkElement? MakeElement(Layer l, double t, double fps, int depth)
    {
        var brush = new Media.SolidColorBrush(ParseColor(l.ColorHex));
        switch (l.Type)
        {
            case LayerType.Solid:
                var r = new Rectangle { Width = l.Width, Height = l.Height };
                r.Fill = brush; r.RadiusX = l.CornerRadius; r.RadiusY = l.CornerRadius;
                ApplyStroke(r, l);
                return r;
            case LayerType.Ellipse:
                var el = new Ellipse { Width = l.Width, Height = l.Height };
                el.Fill = brush;
                ApplyStroke(el, l);
                return el;
            case LayerType.Text:
                var tb = new TextBlock { Text = l.Text, FontSize = l.Height,     // Height input doubles as font size
                        Foreground = brush,
                        FontFamily = new Media.FontFamily(string.IsNullOrWhiteSpace(l.FontFamily) ? "Segoe UI" : l.FontFamily),
                        FontWeight = FontWeights.Bold,
                        FontStyle = l.Italic ? FontStyles.Italic : FontStyles.Normal,
                    };
                // The text is measured unconstrained and its natural size becomes fixed, so Place
                // centers on the full text even while Text Reveal shortens it.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                tb.Width = Math.Max(1, tb.DesiredSize.Width);
                tb.Height= Math.Max(1, tb.DesiredSize.Height);
                double reveal = l.Props.TryGetValue("Text Reveal", out var pr) ? Math.Clamp(pr.ValueAt(t), 0, 100) : 100;
                // Math.Round uses banker's rounding: "Hello" at 50% gives round(2.5) = 2, so "He"
                // is shown.
                if (reveal < 100) tb.Text = l.Text.Substring(0, (int)Math.Round(l.Text.Length * reveal / 100.0));
                return tb;
            case LayerType.Gradient:
                var rg = new Rectangle { Width = l.Width, Height = l.Height, RadiusX = l.CornerRadius, RadiusY = l.CornerRadius,
                    Fill = new Media.LinearGradientBrush(ParseColor(l.ColorHex), ParseColor(l.Color2Hex), l.GradientAngle) };
                ApplyStroke(rg, l);
                return rg;
            case LayerType.Polygon:
                return MakePolygon(l, brush);
            case LayerType.Image:
                return l.SourcePath == null ? null : MakeImage(Load(l.SourcePath));
            case LayerType.Comp:
                // A nested composition runs on its own clock starting at its InPoint, with a
                // transparent background.
                return BuildCanvas(l.Children, Math.Max(1, l.Width), Math.Max(1, l.Height), t - l.InPoint, fps, null, depth + 1);
            case LayerType.Video:
                if (l.SourcePath == null || l.FrameCount <= 0) return null;
                // Source frames are numbered from 1. InPoint 2, t = 3.5 and 24 fps give (int)(1.5
                // * 24) + 1 = 37, so the file loaded is f_00037.png; the index is clamped to
                // FrameCount.
                int fi = Math.Clamp((int)((t - l.InPoint) * l.SourceFps) + 1, 1, l.FrameCount);
                return MakeImage(Load(System.IO.Path.Combine(l.SourcePath, $"f_{fi:00000}.png")));
            default:
                return null;
        }
    }

    /// <summary>
    /// Vertices lie on the ellipse inscribed in the layer box, starting at -90° so the first point
    /// is top center.
    /// </summary>
    static FrameworkElement MakePolygon(Layer l, Media.Brush brush)
    {
        double w = Math.Max(1, l.Width), h = Math.Max(1, l.Height);
        int n = Math.Clamp(l.Sides, 3, 64);
        // A star alternates outer and inner points, so 5 sides give 10 vertices 36° apart.
        int pts = l.Star ? n * 2 : n;
        // InnerRadius is a percentage of the outer radius, kept between 1 and 100.
        double inner = Math.Clamp(l.InnerRadius, 1, 100) / 100.0;
        var pc = new Media.PointCollection();
        for (int i = 0; i < pts; i++)
        {
            double a = -Math.PI / 2 + i * 2 * Math.PI / pts;
            double rx = l.Star && i % 2 == 1 ? inner : 1;
            pc.Add(new Point(w / 2 + Math.Cos(a) * w / 2 * rx, h / 2 + Math.Sin(a) * h / 2 * rx));
        }
        var poly = new Polygon { Points = pc, Fill = brush, Width = w, Height = h };
        ApplyStroke(poly, l);
        return poly;
    }

    /// <summary>
    /// The image is sized in source pixels, not by the file's DPI.
    /// </summary>
    static FrameworkElement? MakeImage(BitmapImage? bi) =>
        bi == null ? null : new Image { Source = bi, Width = bi.PixelWidth, Height = bi.PixelHeight, Stretch = Media.Stretch.Fill };

    /// <summary>Default camera zoom = the distance whose perspective FOV frames the comp exactly 1:1
    /// (i.e. the view at 0° Z rotation matches the 2D layout).</summary>
    public static double DefaultZoom(double compWidth) =>
        compWidth * 1.38889;

    /// <summary>
    /// Camera and Light layers never count as 3D content, even when flagged 3D.
    /// </summary>
    public static bool Is3DLayer(Layer l) => l.Is3D && l.Type is not LayerType.Camera and not LayerType.Light;

    /// <summary>
    /// Moves the comp center to the origin, flips Y so comp-down becomes world-down, and negates Z.
    /// In a 1920×1080 comp, (960, 540, 0) maps to (0, 0, 0) and (0, 0, 0) maps to (-960, 540, 0).
    /// </summary>
    static Point3D ToWorld(double x, double y, double z, double W, double H) =>
        new(x - W / 2, -(y - H / 2), -z);

    /// <summary>One shared Viewport3D for a continuous run of 3D layers. The camera follows the first visible
    /// Camera layer (default: DefaultZoom in front of the comp center, facing it); visible Light layers light the scene.</summary>
    static FrameworkElement Build3D(List<Layer> run, List<Layer> allLayers, Func<Layer, bool> shown, double W, double H,
                                double t, double fps, int depth, int frame)
    {
        // Collects the lights and layer models for this run.
        var group = new Model3DGroup();
        // The camera is searched in the whole layer list, not only in the run.
        var cam    = allLayers.FirstOrDefault(l => l.Type == LayerType.Camera && shown(l));
        double zoom; Point3D pos, look; double roll = 0;
        if (cam != null)
        {
            zoom = Math.Max(1, cam.V("Zoom", t));
            pos  = ToWorld(cam.V("Position X", t), cam.V("Position Y", t), cam.V("Position Z", t), W, H);
            look = ToWorld(cam.V("Point of Interest X", t), cam.V("Point of Interest Y", t), cam.V("Point of Interest Z", t), W, H);
            roll = cam.V("Rotation", t);
        }
        else
        {
            zoom = DefaultZoom(W); pos = new Point3D(0, 0, zoom); look = new Point3D(0, 0, 0);
        }

        var fwd = look - pos;
        // Camera and target at the same point would give no direction, so it falls back to looking
        // down -Z.
        if (fwd.Length < 1e-6) fwd = new Vector3D(0, 0, -1);
        var up = new Vector3D(0, 1, 0);
        // An up vector parallel to the view direction makes the camera orientation undefined, so a
        // steep up or down view switches up to -Z.
        if (Math.Abs(Vector3D.DotProduct(Normalize(fwd), up)) > 0.999) up = new Vector3D(0, 0, -1);
        if (Math.Abs(roll) > 1e-6)
        {
            // Rolls the up vector by -roll degrees around the view direction.
            var m = Matrix3D.Identity; m.Rotate(new Quaternion(fwd, -roll)); up = m.Transform(up);    // roll about the view axis
        }
        // WPF's field of view is horizontal, so a plane of width W at distance zoom fills the
        // view. With the default zoom, W / 2 / zoom = 0.36, which gives about 39.7°.
        var pc = new PerspectiveCamera(pos, fwd, up, 2 * Math.Atan(W / 2 / zoom) * 180 / Math.PI)
                 { NearPlaneDistance = 1, FarPlaneDistance = 1e6 };

        // Light layers: Ambient, Parallel, Spot (cone angle and feather) and Point; intensity scales the color.
        // Without any visible Light layer the scene gets a white ambient light.
        var lights = allLayers.Where(l => l.Type == LayerType.Light && shown(l)).ToList();
        // Only added when no Light layer is visible; once any light exists, unlit directions stay
        // dark.
        if (lights.Count == 0) group.Children.Add(new AmbientLight(Media.Colors.White));
        foreach (var l in lights)
        {
            var col = ParseColor(l.ColorHex);
            // Intensity 100 keeps the color; 50 halves each linear scRGB channel.
            double inten = Math.Max(0, l.V("Intensity", t)) / 100;
            var c = Media.Color.FromScRgb(1, (float)(col.ScR * inten), (float)(col.ScG * inten), (float)(col.ScB * inten));
            var lpos = ToWorld(l.V("Position X", t), l.V("Position Y", t), l.V("Position Z", t), W, H);
            var ldir = ToWorld(l.V("Point of Interest X", t), l.V("Point of Interest Y", t), l.V("Point of Interest Z", t), W, H) - lpos;
            if (ldir.Length < 1e-6) ldir = new Vector3D(0, 0, -1);
            // The cone is kept between 1° and 179°. Cone 90 with feather 50 gives an outer angle
            // of 45° and an inner angle of 22.5°; feather 100 gives an inner angle of 1° rather
            // than 0°.
            double cone = Math.Clamp(l.V("Cone Angle", t), 1, 179);
            Light wl = l.Light switch
            {
                LightKind.Ambient  => new AmbientLight(c),
                LightKind.Parallel => new DirectionalLight(c, ldir),
                LightKind.Spot     => new SpotLight(c, lpos, ldir, cone / 2,
                                                    Math.Max(1, cone / 2 * (1 - Math.Clamp(l.V("Cone Feather", t), 0, 100) / 100)))
                                                    { Range = 1e6, ConstantAttenuation = 1, LinearAttenuation = 0, QuadraticAttenuation = 0 },
                _                  => new PointLight(c, lpos) { Range = 1e6, ConstantAttenuation = 1,
                                                                LinearAttenuation = 0, QuadraticAttenuation = 0 },
            };
            group.Children.Add(wl);
        }
        // 24 cells per side gives 625 vertices and 1152 triangles per layer; without lights the
        // ambient light is uniform, so one quad is enough.
        int subdiv = lights.Count > 0 ? 24 : 1;     // WPF lights per vertex, so lit planes are subdivided
        var models = new List<(double depth, GeometryModel3D model)>();
        foreach (var l in run)
        {
            var model = LayerModel(l, t, fps, depth, frame, W, H, subdiv);
            // The distance is from the camera to the layer's transformed center.
            if (model != null) { var pos3 = model.Transform!.Transform(new Point3D(0, 0, 0)); models.Add(((pos3 - pos).Length, model)); }
        }
        // Models are added back to front so semi-transparent planes blend over the ones behind
        // them.
        foreach (var m in models.OrderByDescending(x => x.depth)) group.Children.Add(m.model);     // far to near
        var viewport = new Viewport3D { Width = W, Height = H, Camera = pc, ClipToBounds = true, IsHitTestVisible = false };
        viewport.Children.Add(new ModelVisual3D { Content = group });
        // Unspecified edge mode keeps antialiasing on for the 3D edges.
        Media.RenderOptions.SetEdgeMode(viewport, Media.EdgeMode.Unspecified);
        Canvas.SetLeft(viewport, 0);
        Canvas.SetTop(viewport, 0);
        return viewport;
    }

    static Vector3D Normalize(Vector3D v) { v.Normalize(); return v; }

    /// <summary>Renders a layer (with its effects) into one flat bitmap and maps it onto a planar <see cref="GeometryModel3D"/>
    /// centered on the layer. The plane is subdivided (<paramref name="subdiv"/> cells per side) because WPF
    /// lights per vertex. Null for unbuildable layers.
    /// Posterize Time retimes inside the model exactly as it does for 2D layers.</summary>
    static GeometryModel3D? LayerModel(Layer l, double t, double fps, int depth, int frame, double W, double H, int subdiv)
    {
        var fx = l.Effects.FirstOrDefault(e => e.Enabled && e.Type == EffectType.PosterizeTime);
        if (fx != null)
        {
            double rate = Math.Max(1, fx.V("Frame Rate", t));
            t = Math.Floor(t * rate + 1e-6) / rate;
            frame = (int)Math.Round(t * fps);
        }
        var el = MakeElement(l, t, fps, depth);
        if (el == null) return null;
        el = ApplyEffects(el, l, t, frame);
        double w = el.Width, h = el.Height;
        // A zero-size element cannot be rasterized and yields no model.
        if (w <= 0 || h <= 0) return null;

        // Bitmap pixels = layer units, oversampled by k and capped at 8192 per side.
        double scale = l.V("Scale", t) / 100.0;
        // Scale of 250% rasterizes at 2.5×; anything at or below 100% stays at 1×, and the factor
        // is capped at 3.
        double k = Math.Clamp(Math.Abs(scale), 1, 3);     // 3D layer "Scale" magnifies the model; match by over-rasterizing
        var bmp = Raster(el, w, h, k);
        if (bmp == null) return null;

        var mesh = new MeshGeometry3D();
        // Builds (subdiv + 1)² vertices. World Y points up while texture v runs down, so the top
        // row of the bitmap lands on the top edge.
        for (int r = 0; r <= subdiv; r++)
            for (int c = 0; c <= subdiv; c++)
            {
                double u = (double)c / subdiv, v = (double)r / subdiv;      // Left to right, top to bottom (layer-local)
                mesh.Positions.Add(new Point3D(-w / 2 + u * w, h / 2 - v * h, 0));
                mesh.TextureCoordinates.Add(new Point(u, v));
                mesh.Normals.Add(new Vector3D(0, 0, 1));
            }
        for (int r = 0; r < subdiv; r++)
            for (int c = 0; c < subdiv; c++)
            {
                // Two triangles per cell, wound counterclockwise as seen from +Z, which is the
                // front side for WPF.
                int i00 = r * (subdiv + 1) + c, i10 = i00 + 1, i01 = i00 + subdiv + 1, i11 = i01 + 1;
                mesh.TriangleIndices.Add(i00); mesh.TriangleIndices.Add(i01); mesh.TriangleIndices.Add(i11);
                mesh.TriangleIndices.Add(i00); mesh.TriangleIndices.Add(i11); mesh.TriangleIndices.Add(i10);
            }
        mesh.Freeze();

        var brush = new Media.ImageBrush(bmp)
        {
            Opacity = Math.Clamp(l.V("Opacity", t) / 100, 0, 1),
            Stretch = Media.Stretch.Fill,     // the mesh spans uv 0..1
        };
        var material = new DiffuseMaterial(brush);
        var model = new GeometryModel3D(mesh, material)
            { BackMaterial = material };      // also visible from behind
        var tg = new Transform3DGroup();
        // Children apply in order: scale in X and Y only, rotations about Z, Y and X, Orientation
        // Y, then the move to the world position. Z and Y angles are negated because world Y
        // points up while comp Y points down.
        tg.Children.Add(new ScaleTransform3D(scale, scale, 1));
        tg.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -l.V("Rotation", t))));
        tg.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -l.V("Rotation Y", t))));
        tg.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), l.V("Rotation X", t))));
        tg.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -l.V("Orientation Y", t))));
        var pos = ToWorld(l.V("Position X", t), l.V("Position Y", t), l.V("Position Z", t), W, H);
        tg.Children.Add(new TranslateTransform3D(pos.X, pos.Y, pos.Z));
        model.Transform = tg;
        return model;
    }

    /// <summary>Renders the element to a bitmap at k times its size; null if rendering fails.</summary>
    static BitmapSource? Raster(FrameworkElement el, double w, double h, double k)
    {
        // When the cap applies, k is recomputed from the actual size. A 4000-wide element at k = 3
        // becomes 8192 pixels, so k = 2.048.
        int bw = Math.Clamp((int)Math.Ceiling(w * k), 1, 8192), bh = Math.Clamp((int)Math.Ceiling(h * k), 1, 8192);
        k = Math.Min(bw / w, bh / h);
        var host = new Canvas { Width = w, Height = h };
        // Clears any Left/Top set earlier so the element starts at the host origin.
        Canvas.SetLeft(el, 0); Canvas.SetTop(el, 0);
        host.Children.Add(el);
        host.Measure(new Size(w, h));
        host.Arrange(new Rect(0, 0, w, h));
        host.UpdateLayout();
        try
        {
            // A DPI of 96·k makes the w×h element fill the bw×bh pixel bitmap.
            var rtb = new RenderTargetBitmap(bw, bh, 96 * k, 96 * k, Media.PixelFormats.Pbgra32);
            rtb.Render(host);
            rtb.Freeze();
            return rtb;
        }
        catch { return null; }
    }
}
