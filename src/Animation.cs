namespace MotionStudio;

public class Keyframe
{
    public double Time { get; set; }
    public double Value { get; set; }
    public KeyInterp Interp { get; set; }
    /// <summary>
    /// Tangents are fractions of the segment's time and value span. The defaults 1/3 and 2/3 put
    /// both handles on the diagonal, so Bezier returns u unchanged and a new Bezier key starts out
    /// linear.
    /// </summary>
    public double OutX { get; set; } = 1.0 / 3; // out-tangent (after key)
    public double OutY { get; set; } = 1.0 / 3;
    public double InX { get; set; } = 2.0 / 3;  // in-tangent (before next)
    public double InY { get; set; } = 2.0 / 3;

    /// <summary>Solves the cubic bezier (0,0)-(x1,y1)-(x2,y2)-(1,1) for the eased fraction
    /// at u.</summary>
    public static double Bezier(double u, double x1, double y1, double x2, double y2)
    {
        // Parametric find t where Bx(t)=u (bisection), then return By(t).
        double Coord(double t, double p1, double p2) =>
            3 * (1 - t) * (1 - t) * t * p1 + 3 * (1 - t) * t * t * p2 + t * t * t;
        // Only x is clamped. This keeps Bx rising across 0..1, which the bisection needs. y is
        // left free, so the curve may overshoot the key values.
        x1 = Math.Clamp(x1, 0, 1); x2 = Math.Clamp(x2, 0, 1);
        double lo = 0, hi = 1, t = u;
        // Each pass halves the interval, so after 30 passes t lies within 2^-30 (about 1e-9) of
        // the solution.
        for (int i = 0; i < 30; i++) { t = (lo + hi) / 2; if (Coord(t, x1, x2) < u) lo = t; else hi = t; }
        return Coord(t, y1, y2);
    }
}

public class Marker
{
    public double Time { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>A property that is either a plain value (no keys) or an animated one.</summary>
public class AnimProp
{
    public double Base { get; set; }
    public List<Keyframe> Keys { get; set; } = new();
    /// <summary>
    /// This is static and shared by every property. It only affects interp modes that have no case
    /// of their own below.
    /// </summary>
    public static bool Smooth = true; // smoothstep for interp modes without their own curve

    /// <summary>Value at time t (seconds). Before first key = first value; after last =
    /// last value. Interpolation follows the FROM key's interp mode (Linear/Ease/Bezier/Hold).</summary>
    public double ValueAt(double t)
    {
        // Base counts only while there are no keys.
        if (Keys.Count == 0) return Base;
        // Outside the key range the nearest end key holds. This also covers the single-key case.
        if (t <= Keys[0].Time) return Keys[0].Value;
        if (t >= Keys[^1].Time) return Keys[^1].Value;
        for (int i = 0; i < Keys.Count - 1; i++)
        {
            var a = Keys[i]; var b = Keys[i + 1];
            // Keys must be sorted by Time, as SetKey keeps them. Both ends are inclusive, so at a
            // key's exact time the earlier segment wins with u = 1, giving b.Value.
            if (t >= a.Time && t <= b.Time)
            {
                double u = (t - a.Time) / (b.Time - a.Time);
                switch (a.Interp)
                {
                    // Hold keeps a's value up to b.Time and jumps there.
                    case KeyInterp.Hold: return t < b.Time ? a.Value : b.Value;
                    // For example, u = 0.25 gives 0.15625 and u = 0.5 stays 0.5.
                    case KeyInterp.Ease: u = u * u * (3 - 2 * u); break; // smoothstep
                    case KeyInterp.Bezier: u = Keyframe.Bezier(u, a.OutX, a.OutY, b.InX, b.InY); break;
                    case KeyInterp.Linear: break;
                    default: if (Smooth) u = u * u * (3 - 2 * u); break;
                }
                // u can leave 0..1 for Bezier keys, so the value may overshoot between keys.
                return a.Value + (b.Value - a.Value) * u;
            }
        }
        // Reached only when no segment contains t, for example a NaN time.
        return Base;
    }

    /// <summary>
    /// Keys are sorted, so this finds the earliest key within tol. The tolerance is inclusive.
    /// </summary>
    public Keyframe? KeyNear(double t, double tol) => Keys.FirstOrDefault(k => Math.Abs(k.Time - t) <= tol);

    /// <summary>Sets (or adds) a keyframe at time t with the given value.</summary>
    public void SetKey(double t, double v, double tol)
    {
        var existing = KeyNear(t, tol);
        // A nearby key keeps its own time, interp and tangents; only its value changes.
        if (existing != null) { existing.Value = v; return; }
        Keys.Add(new Keyframe { Time = t, Value = v });
        // New keys get the default interp and tangents. Re-sorting keeps the order ValueAt relies
        // on.
        Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
    }
}

/// <summary>A composition layer with its animatable properties and effects.</summary>
public class Layer
{
    public LayerType Type { get; set; }
    public string Name { get; set; } = "Layer";
    public bool Visible { get; set; } = true;
    public bool Solo { get; set; }
    public bool Locked { get; set; }
    public int Label { get; set; } // color tag
    public MatteMode Matte { get; set; } // track matte
    public bool Is3D { get; set; }
    public LightKind Light { get; set; }
    public string StrokeHex { get; set; } = "#FFFFFFFF";
    public double StrokeWidth { get; set; }    // shape outline (0 = none)
    public double CornerRadius { get; set; }
    public double OutPoint { get; set; } = 5;
    public double InPoint { get; set; }        // in-point on the comp timeline (seconds)
    public string Text { get; set; } = "Hello";
    public string ColorHex { get; set; } = "#FFFFFFFF";
    public string Color2Hex { get; set; } = "#FFEC4899"; // gradient end color
    public double GradientAngle { get; set; } = 135; // degrees
    public int Sides { get; set; } = 5;
    public bool Star { get; set; } = true;
    public double InnerRadius { get; set; } = 45; // star
    public bool Italic { get; set; }
    public string FontFamily { get; set; } = "Segoe UI";
    public double Width { get; set; } = 400;
    public double Height { get; set; } = 300;
    // Video source.
    public string? SourcePath { get; set; }
    public double SourceFps { get; set; }
    public int FrameCount { get; set; }
    /// <summary>
    /// Each layer gets its own fresh dictionary, so layers never share property objects.
    /// </summary>
    public Dictionary<string, AnimProp> Props { get; set; } = Defaults();
    public List<EffectInstance> Effects { get; set; } = new();
    public List<Layer> Children { get; set; } = new();
    /// <summary>
    /// Layer properties come first, then each effect's properties in effect order.
    /// </summary>
    public IEnumerable<AnimProp> AllProps() => Props.Values.Concat(Effects.SelectMany(e => e.Props.Values));

    private static Dictionary<string, AnimProp> Defaults() => new()
    {
        ["Position X"] = new() { Base = 640 },
        ["Position Y"] = new() { Base = 360 },
        ["Scale"] = new() { Base = 100 },
        ["Rotation"] = new() { Base = 0 },
        ["Opacity"] = new() { Base = 100 },
    };

    /// <summary>
    /// V reads a missing property as 0 without adding it; P adds it with the given base value.
    /// </summary>
    public double V(string name, double t) => Props.TryGetValue(name, out var p) ? p.ValueAt(t) : 0;
    // Returns the named property, creating it with the given base value when missing.
    public AnimProp P(string name, double initial = 0) =>
        Props.TryGetValue(name, out var p) ? p : Props[name] = new AnimProp { Base = initial };
}
