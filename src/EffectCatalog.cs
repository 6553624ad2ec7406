/*
 * Holds a fixed, in-memory table of effect definitions and answers lookups over it. Category names
 * are string constants that serve both as the Category of each entry and as the keys that
 * CategoryColor switches on to pick an accent value. The entry array is built once during static
 * initialization and then indexed by effect type into a dictionary. All and InCategory walk the
 * array in declaration order. Info, and every helper built on it, reads the dictionary and falls
 * back to a synthesized entry for a type absent from the table. No member of the class changes
 * either table after initialization.
 */
namespace MotionStudio;

/// <summary>
/// After Effects-style effect catalog: every effect's exact parameter
/// names, ranges and default values, plus its category.
/// </summary>
public static class EffectCatalog
{
    /// <summary>
    /// Categories are compared as plain strings: CategoryColor matches with exact equality, and
    /// InCategory uses ordinal, case-sensitive ==. The text here is therefore the key itself.
    /// Changing a value changes which entries match. Any caller still holding the old text then
    /// gets an empty InCategory result and CategoryColor's default arm.
    /// </summary>
    public const string BlurSharpen = "Blur & Sharpen";
    public const string ColorCorrection = "Color Correction";
    public const string Stylize = "Stylize";
    public const string Perspective = "Perspective";
    public const string Distort = "Distort";
    public const string NoiseGrain = "Noise & Grain";
    public const string Glitch = "Glitch";
    public const string Keying = "Keying";
    public const string Generate = "Generate";
    public const string Time = "Time";
    public const string ThreeD = "3D";
    public const string Ai = "AI";
    public const string Pro = "Pro FX";
    /// <summary>
    /// The suite constants are ordinary categories like the others. An entry belongs to a suite
    /// only by naming it as its third constructor argument, and CategoryColor gives each suite its
    /// own arm.
    /// </summary>
    public const string GlowSuite = "MEditor Glow";
    public const string ParticleSuite = "MEditor Particles";
    public const string GlitchSuite = "MEditor Glitch";
    public const string LooksSuite = "MEditor Looks";
    public const string WarpSuite = "MEditor Warp";

    /// <summary>
    /// Accent color per category.
    /// </summary>
    public static string CategoryColor(string category) => category switch
    {
        BlurSharpen      => "#FF60A5FA",
        ColorCorrection  => "#FFF472B6",
        Stylize          => "#FFFBBF24",
        Perspective      => "#FFA78BFA",
        Distort          => "#FF34D399",
        NoiseGrain       => "#FF94A3B8",
        Glitch           => "#FFF87171",
        Keying           => "#FF4ADE80",
        Generate         => "#FF38BDF8",
        Time             => "#FFFB923C",
        ThreeD           => "#FF818CF8",
        Ai               => "#FFE879F9",
        Pro              => "#FFFACC15",
        GlowSuite        => "#FFFACC15",
        ParticleSuite    => "#FFFB923C",
        GlitchSuite      => "#FFF43F5E",
        LooksSuite       => "#FFC084FC",
        WarpSuite        => "#FF2DD4BF",
        _                => "#FF9CA3AF"
    };

    /// <summary>
    /// Sets the order in which categories are presented: the five suites first, then AI and 3D,
    /// then the generic groups. Each category used by an entry in list appears here exactly once.
    /// This order is independent of list, so reordering it does not change the order of entries
    /// that InCategory returns within a category.
    /// </summary>
    public static readonly string[] Categories =
        [GlowSuite, ParticleSuite, GlitchSuite, LooksSuite, WarpSuite, Ai, ThreeD, BlurSharpen, ColorCorrection, Keying, Generate, Stylize, Perspective, Distort, NoiseGrain, Glitch, Time];

    /// <summary>
    /// Each entry is positional: type, display name, category, description and parameter array,
    /// then an optional first color, the Gpu flag and, by name, Color2. Gaussian Blur passes null
    /// and true, leaving Color unset and setting Gpu. Entries that stop after their parameters get
    /// Color null and Gpu false. In this table only Gaussian Blur, Glow and Drop Shadow set Gpu.
    /// Each ParamDef reads name, default, step, min, max.
    /// </summary>
    private static readonly EffectInfo[] list =
    [
        // ---------------- Blur & Sharpen ----------------
        new(EffectType.GaussianBlur, "Gaussian Blur", BlurSharpen,
            "Soft, even blur in every direction.", [new("Radius", 10, 0.5, 0, 500)], null, true),
        new(EffectType.MotionBlur, "Motion Blur", BlurSharpen,
            "Smears the layer along an angle, like fast movement.",
            [new("Angle", 0, 1, -1e9, 1e9), new("Distance", 20, 1, 0, 200)]),
        new(EffectType.Sharpen, "Sharpen", BlurSharpen,
            "Boosts edge contrast to make detail crisper.", [new("Amount", 50, 1, 0, 500)]),

        // ---------------- Color Correction ----------------
        new(EffectType.BrightnessContrast, "Brightness & Contrast", ColorCorrection,
            "Lighten/darken and push contrast.",
            [new("Brightness", 0, 1, -100, 100), new("Contrast", 0, 1, -100, 100)]),
        new(EffectType.Exposure, "Exposure", ColorCorrection,
            "Photographic exposure in stops, plus gamma.",
            [new("Exposure", 0, 0.02, -10, 10), new("Gamma", 1.0, 0.01, 0.05, 5)]),
        new(EffectType.HueSaturation, "Hue / Saturation", ColorCorrection,
            "Rotate hue, change saturation and lightness.",
            [new("Hue", 0, 1, -1e9, 1e9), new("Saturation", 0, 1, -100, 300), new("Lightness", 0, 1, -100, 100)]),
        new(EffectType.BlackWhite, "Black & White", ColorCorrection,
            "Removes color (partially or fully).", [new("Amount", 100, 1, 0, 100)]),
        new(EffectType.Tint, "Tint", ColorCorrection,
            "Maps the image to shades of one color.", [new("Amount", 100, 1, 0, 100)], "#FF3B82F6"),
        new(EffectType.Invert, "Invert", ColorCorrection,
            "Negative image.", [new("Amount", 100, 1, 0, 100)]),

        // ---------------- Stylize ----------------
        new(EffectType.Glow, "Glow", Stylize,
            "Soft colored light around the layer.",
            [new("Radius", 25, 0.5, 0, 500), new("Intensity", 100, 1, 0, 100)], "#FFFFC107", true),
        new(EffectType.Posterize, "Posterize", Stylize,
            "Reduces the number of color levels.", [new("Levels", 4, 0.1, 2, 64)]),
        new(EffectType.Threshold, "Threshold", Stylize,
            "Pure black and white at a cut-off level.", [new("Level", 128, 1, 0, 255)]),
        new(EffectType.Pixelate, "Pixelate (Mosaic)", Stylize,
            "Big square blocks of color.", [new("Block Size", 12, 0.2, 1, 400)]),
        new(EffectType.Vignette, "Vignette", Stylize,
            "Darkens the edges of the layer.",
            [new("Amount", 60, 1, 0, 100), new("Size", 70, 1, 0, 150), new("Softness", 60, 1, 1, 200)]),

        // ---------------- Perspective ----------------
        new(EffectType.DropShadow, "Drop Shadow", Perspective,
            "Offset soft shadow behind the layer.",
            [new("Distance", 15, 0.5, 0, 500), new("Direction", 315, 1, -1e9, 1e9),
             new("Softness", 10, 0.5, 0, 500), new("Opacity", 60, 1, 0, 100)], "#FF000000", true),

        // ---------------- Distort ----------------
        new(EffectType.WaveWarp, "Wave Warp", Distort,
            "Wavy horizontal ripple that can move over time.",
            [new("Amplitude", 12, 0.5, -500, 500), new("Wavelength", 80, 1, 2, 5000),
             new("Speed", 1, 0.02, -1e9, 1e9)]),
        new(EffectType.Mirror, "Mirror", Distort,
            "Reflects the left side onto the right.", [new("Center", 50, 0.5, 0, 100)]),

        // ---------------- Noise & Grain ----------------
        new(EffectType.Noise, "Noise", NoiseGrain,
            "Animated film grain.", [new("Amount", 25, 1, 0, 100)]),

        // ---------------- Glitch ----------------
        new(EffectType.RgbSplit, "RGB Split", Glitch,
            "Pulls the red and blue channels apart.", [new("Distance", 8, 0.5, 0, 200)]),
        new(EffectType.Scanlines, "Scanlines", Glitch,
            "CRT-style horizontal lines; Scroll moves them.",
            [new("Spacing", 4, 0.1, 2, 200), new("Intensity", 40, 1, 0, 100),
             new("Scroll", 0, 1, -1e9, 1e9)]),

        // ---------------- Blur & Sharpen (more) ----------------
        new(EffectType.ZoomBlur, "Zoom Blur", BlurSharpen,
            "Radial blur rushing toward a center point.",
            [new("Amount", 25, 1, 0, 100), new("Center X", 50, 0.5), new("Center Y", 50, 0.5)]),
        new(EffectType.SpinBlur, "Spin Blur", BlurSharpen,
            "Circular blur around a center point.",
            [new("Angle", 12, 0.5, 0, 180), new("Center X", 50, 0.5), new("Center Y", 50, 0.5)]),
        new(EffectType.TiltShift, "Tilt-Shift", BlurSharpen,
            "Keeps a band sharp and blurs above/below: miniature look.",
            [new("Focus", 50, 0.5, 0, 100), new("Band", 25, 0.5, 0, 100), new("Blur", 10, 0.5, 0, 60)]),

        // ---------------- Color Correction (more) ----------------
        new(EffectType.Levels, "Levels", ColorCorrection,
            "Input black/white points, gamma and output range.",
            [new("Input Black", 0, 1, 0, 255), new("Input White", 255, 1, 0, 255),
             new("Gamma", 1, 0.01, 0.1, 5), new("Output Black", 0, 1, 0, 255), new("Output White", 255, 1, 0, 255)]),
        new(EffectType.Vibrance, "Vibrance", ColorCorrection,
            "Boosts muted colors more than already-saturated ones.", [new("Amount", 40, 1, -100, 100)]),
        new(EffectType.Temperature, "Temperature & Tint", ColorCorrection,
            "White balance: warm/cool and green/magenta.",
            [new("Temperature", 20, 1, -100, 100), new("Tint", 0, 1, -100, 100)]),
        new(EffectType.Fade, "Fade", ColorCorrection,
            "Lifts the blacks for a washed-out film look.", [new("Amount", 35, 1, 0, 100)]),
        new(EffectType.Sepia, "Sepia", ColorCorrection,
            "Old-photo brown tone.", [new("Amount", 100, 1, 0, 100)]),
        new(EffectType.Duotone, "Duotone", ColorCorrection,
            "Maps shadows to one color and highlights to another.",
            [new("Amount", 100, 1, 0, 100)], "#FFF472B6", Color2: "#FF1E1B4B"),
        new(EffectType.HighlightsShadows, "Highlights & Shadows", ColorCorrection,
            "Recover or crush the bright and dark parts separately.",
            [new("Highlights", -20, 1, -100, 100), new("Shadows", 20, 1, -100, 100)]),
        new(EffectType.ColorBalance, "Color Balance", ColorCorrection,
            "Push the red, green and blue channels.",
            [new("Red", 0, 1, -100, 100), new("Green", 0, 1, -100, 100), new("Blue", 0, 1, -100, 100)]),
        new(EffectType.LeaveColor, "Leave Color", ColorCorrection,
            "Turns everything gray except colors close to the chosen one.",
            [new("Tolerance", 30, 1, 0, 100), new("Amount", 100, 1, 0, 100)], "#FFE11D48"),

        // ---------------- Keying ----------------
        new(EffectType.ChromaKey, "Chroma Key (Green Screen)", Keying,
            "Removes a background color, like a green or blue screen.",
            [new("Tolerance", 30, 0.5, 0, 100), new("Softness", 12, 0.5, 0, 100), new("Spill", 50, 1, 0, 100)], "#FF00FF00"),
        new(EffectType.LumaKey, "Luma Key", Keying,
            "Removes the dark (or, inverted, the bright) parts.",
            [new("Threshold", 20, 0.5, 0, 100), new("Softness", 10, 0.5, 0, 100), new("Invert", 0, 1, 0, 1)]),

        // ---------------- Generate ----------------
        new(EffectType.FillColor, "Fill", Generate,
            "Paints the layer one color, keeping its shape.", [new("Amount", 100, 1, 0, 100)], "#FF22D3EE"),
        new(EffectType.GradientRamp, "Gradient Ramp", Generate,
            "Fills the layer with a two-color gradient.",
            [new("Angle", 90, 1, -1e9, 1e9), new("Amount", 100, 1, 0, 100)], "#FFEC4899", Color2: "#FF6366F1"),
        new(EffectType.FractalNoise, "Fractal Noise", Generate,
            "Animated cloudy noise: smoke, fog, textures.",
            [new("Scale", 60, 1, 2, 2000), new("Contrast", 100, 1, 0, 400),
             new("Evolution", 1, 0.02, -1e9, 1e9), new("Amount", 100, 1, 0, 100)]),
        new(EffectType.LightLeak, "Light Leak", Generate,
            "Warm film light drifting across the image.",
            [new("Position", 30, 0.5), new("Size", 60, 0.5, 1, 300), new("Amount", 60, 1, 0, 100)],
            "#FFFB923C", Color2: "#FFF43F5E"),
        new(EffectType.LensFlare, "Lens Flare", Generate,
            "A bright flare with ghost rings.",
            [new("X", 25, 0.5), new("Y", 25, 0.5), new("Brightness", 100, 1, 0, 300)], "#FFFFE4B5"),
        new(EffectType.Letterbox, "Letterbox", Generate,
            "Cinema bars to a chosen aspect ratio.",
            [new("Ratio", 2.39, 0.01, 0.2, 10)], "#FF000000"),

        // ---------------- Stylize (more) ----------------
        new(EffectType.Emboss, "Emboss", Stylize,
            "Raised, stamped-metal relief.",
            [new("Angle", 135, 1, -1e9, 1e9), new("Amount", 100, 1, 0, 100)]),
        new(EffectType.FindEdges, "Find Edges", Stylize,
            "Keeps only the outlines, like a line drawing.",
            [new("Amount", 100, 1, 0, 100), new("Invert", 1, 1, 0, 1)]),
        new(EffectType.Cartoon, "Cartoon", Stylize,
            "Flat color areas with dark outlines.",
            [new("Levels", 6, 0.1, 2, 32), new("Edges", 60, 1, 0, 100)]),
        new(EffectType.Halftone, "Halftone", Stylize,
            "Comic-print dots sized by brightness.", [new("Dot Size", 10, 0.2, 3, 200)], "#FF111111"),
        new(EffectType.Outline, "Stroke Outline", Stylize,
            "Colored outline around the layer's shape (great on text).",
            [new("Width", 6, 0.5, 0, 80)], "#FFFFFFFF"),

        // ---------------- Distort (more) ----------------
        new(EffectType.Twirl, "Twirl", Distort,
            "Twists the image around the center.",
            [new("Angle", 180, 1, -1e9, 1e9), new("Radius", 50, 0.5, 1, 150)]),
        new(EffectType.Bulge, "Bulge / Pinch", Distort,
            "Fisheye bulge (positive) or pinch (negative).",
            [new("Amount", 50, 1, -100, 100), new("Radius", 50, 0.5, 1, 150),
             new("Center X", 50, 0.5), new("Center Y", 50, 0.5)]),
        new(EffectType.Ripple, "Ripple", Distort,
            "Water-drop rings moving outward.",
            [new("Amplitude", 8, 0.2, 0, 200), new("Wavelength", 40, 0.5, 2, 2000),
             new("Speed", 2, 0.05, -1e9, 1e9)]),
        new(EffectType.Kaleidoscope, "Kaleidoscope", Distort,
            "Mirrored slices around the center.",
            [new("Segments", 6, 0.1, 2, 32), new("Angle", 0, 1, -1e9, 1e9)]),
        new(EffectType.Offset, "Offset", Distort,
            "Slides the image and wraps it around the edges.",
            [new("Shift X", 0, 0.5, -1e9, 1e9), new("Shift Y", 0, 0.5, -1e9, 1e9)]),
        new(EffectType.Flip, "Flip", Distort,
            "Mirror horizontally and/or vertically (1 = on).",
            [new("Horizontal", 1, 1, 0, 1), new("Vertical", 0, 1, 0, 1)]),
        new(EffectType.Crop, "Crop", Distort,
            "Cuts away the edges (percent of each side).",
            [new("Left", 0, 0.5, 0, 100), new("Right", 0, 0.5, 0, 100), new("Top", 0, 0.5, 0, 100), new("Bottom", 0, 0.5, 0, 100)]),
        new(EffectType.Tile, "Tile / Split Screen", Distort,
            "Repeats the layer in a grid.",
            [new("Columns", 2, 0.05, 1, 20), new("Rows", 2, 0.05, 1, 20)]),
        new(EffectType.CameraShake, "Camera Shake", Distort,
            "Handheld / impact shake that changes every frame.",
            [new("Amount", 12, 0.5, 0, 200), new("Speed", 12, 0.5, 0.1, 60)]),

        // ---------------- Glitch (more) ----------------
        new(EffectType.DigitalGlitch, "Digital Glitch", Glitch,
            "Random sliced blocks and color shifts.",
            [new("Amount", 50, 1, 0, 100), new("Block Size", 24, 0.5, 2, 400), new("Speed", 8, 0.2, 0.1, 60)]),
        new(EffectType.ChromaticAberration, "Chromatic Aberration", Glitch,
            "Lens color fringing that grows toward the edges.", [new("Amount", 6, 0.2, 0, 100)]),
        new(EffectType.FilmDamage, "Film Damage", NoiseGrain,
            "Scratches, dust and flicker of old film.", [new("Amount", 50, 1, 0, 100)]),

        // ---------------- Time ----------------
        new(EffectType.PosterizeTime, "Posterize Time", Time,
            "Plays the layer at a lower frame rate (stop-motion feel).", [new("Frame Rate", 8, 0.5, 1, 120)]),
        new(EffectType.Strobe, "Strobe", Time,
            "Blinks the layer on and off.", [new("Frequency", 4, 0.1, 0.1, 60), new("On Time", 50, 1, 1, 99)]),
        new(EffectType.Flash, "Flash", Time,
            "Flashes the layer to a color. Keyframe Amount for flash transitions.",
            [new("Amount", 0, 1, 0, 100)], "#FFFFFFFF"),

        // ---------------- Color Correction (rest) ----------------
        new(EffectType.AutoColor, "Auto Color", ColorCorrection,
            "Automatically stretches each color channel to fix dull or tinted footage.",
            [new("Amount", 100, 1, 0, 100)]),

        // ============ 3D ============
        new(EffectType.Transform3D, "3D Rotate", ThreeD,
            "Turns the layer like a card in 3D space, with real perspective.",
            [new("Rotate X", 0, 0.5), new("Rotate Y", 35, 0.5), new("Rotate Z", 0, 0.5),
             new("Distance", 1500, 5, 50, 20000), new("Show Back", 1, 1, 0, 1)]),
        new(EffectType.Extrude, "3D Extrude", ThreeD,
            "Gives text and shapes depth, like a 3D logo.",
            [new("Depth", 18, 0.5, 0, 200), new("Angle", 60, 1, -1e9, 1e9), new("Shading", 55, 1, 0, 100)], "#FF6D28D9"),

        // ============ AI ============
        new(EffectType.AiRemoveBackground, "AI Remove Background", Ai,
            "Finds the main subject with a neural network (U²-Net) and removes everything else. Downloads a 4.6 MB model once.",
            [new("Threshold", 50, 0.5, 0, 100), new("Softness", 20, 0.5, 0, 100), new("Invert", 0, 1, 0, 1)]),
        new(EffectType.AiBackgroundBlur, "AI Background Blur", Ai,
            "Keeps the subject sharp and blurs the background (portrait mode). Uses the same AI model.",
            [new("Blur", 14, 0.5, 1, 80)]),

        // ============ MEditor Glow ============
        new(EffectType.DeepGlow, "Deep Glow", GlowSuite,
            "Realistic, physically based glow that blooms like real light. Best on text, neon and highlights.",
            [new("Radius", 60, 0.5, 1, 300), new("Exposure", 120, 1, 0, 1000), new("Threshold", 30, 0.5, 0, 100)], "#FFFFFFFF"),
        new(EffectType.Saber, "Energy Saber", GlowSuite,
            "Turns the layer's shape into a glowing energy beam: white-hot core, colored glow, flicker and distortion. Great on text and strokes.",
            [new("Core Size", 3, 0.1, 0, 40), new("Glow Size", 18, 0.2, 1, 120), new("Intensity", 120, 1, 0, 500),
             new("Flicker", 25, 1, 0, 100), new("Distortion", 20, 0.5, 0, 100), new("Keep Layer", 0, 1, 0, 1)], "#FF2E9BFF"),
        new(EffectType.LightRays, "Light Rays", GlowSuite,
            "Volumetric rays streaming from a point through the bright parts of the layer (god rays).",
            [new("Center X", 50, 0.5), new("Center Y", 35, 0.5), new("Length", 55, 0.5, 0, 100),
             new("Intensity", 100, 1, 0, 500), new("Threshold", 35, 0.5, 0, 100)], "#FFFFE7B0"),
        new(EffectType.StarGlow, "Star Glow", GlowSuite,
            "Sparkling star streaks on highlights.",
            [new("Length", 70, 0.5, 1, 300), new("Intensity", 110, 1, 0, 500), new("Threshold", 55, 0.5, 0, 100),
             new("Points", 4, 0.05, 2, 12), new("Angle", 0, 0.5)], "#FFBFD9FF"),
        new(EffectType.OpticalFlare, "Optical Flare", GlowSuite,
            "Cinematic lens flare: hot core, anamorphic streak, halo and colored ghosts. Keyframe X and Y to move it.",
            [new("X", 30, 0.5), new("Y", 30, 0.5), new("Brightness", 100, 1, 0, 500), new("Streak", 100, 1, 0, 300)], "#FFFFD9A8"),
        new(EffectType.AnamorphicStreak, "Anamorphic Streak", GlowSuite,
            "Long horizontal light streaks on bright spots, like anamorphic movie lenses.",
            [new("Length", 220, 1, 1, 600), new("Intensity", 80, 1, 0, 500), new("Threshold", 60, 0.5, 0, 100)], "#FF5CA8FF"),
        new(EffectType.Halation, "Film Halation", GlowSuite,
            "The warm red glow film shows around bright highlights.",
            [new("Radius", 16, 0.2, 1, 200), new("Intensity", 60, 1, 0, 300), new("Threshold", 65, 0.5, 0, 100)], "#FFFF4A1C"),

        new(EffectType.Twitch, "Twitch", GlitchSuite,
            "Sudden random jolts of position, scale, color split and flicker. Great for music videos and glitchy titles.",
            [new("Amount", 50, 1, 0, 100), new("Speed", 12, 0.2, 0.1, 60), new("Slide", 30, 0.5, 0, 300),
             new("RGB Split", 12, 0.2, 0, 100), new("Flicker", 40, 1, 0, 100), new("Scale", 6, 0.2, 0, 50)]),
        new(EffectType.ShakePro, "Shake Pro", WarpSuite,
            "Organic handheld camera shake with smooth position, rotation and zoom wobble.",
            [new("Amount", 14, 0.2, 0, 200), new("Rotation", 2.5, 0.1, 0, 45), new("Zoom", 3, 0.1, 0, 50), new("Speed", 3, 0.05, 0.05, 40)]),
        new(EffectType.PixelSort, "Pixel Sorting", GlitchSuite,
            "Sorts runs of pixels by brightness: the classic glitch-art smear.",
            [new("Low", 25, 0.5, 0, 100), new("High", 85, 0.5, 0, 100), new("Vertical", 0, 1, 0, 1), new("Reverse", 0, 1, 0, 1)]),
        new(EffectType.Vhs, "VHS Tape", GlitchSuite,
            "Wobbly lines, color bleed, a rolling tracking band and tape noise.",
            [new("Amount", 70, 1, 0, 100), new("Tracking", 50, 1, 0, 100), new("Noise", 30, 1, 0, 100)]),
        new(EffectType.Crt, "CRT Screen", GlitchSuite,
            "Old TV: curved glass, RGB phosphor mask, scanlines and glow.",
            [new("Curvature", 30, 0.5, 0, 100), new("Mask", 45, 1, 0, 100), new("Scanlines", 50, 1, 0, 100), new("Glow", 35, 1, 0, 100)]),
        new(EffectType.FilmLook, "Film Look", LooksSuite,
            "A finished cinematic grade in one click: teal shadows, warm highlights, contrast curve, faded blacks and grain.",
            [new("Amount", 100, 1, 0, 100), new("Teal Orange", 60, 1, 0, 100), new("Contrast", 30, 1, 0, 100),
             new("Grain", 20, 1, 0, 100), new("Fade", 15, 1, 0, 100)]),
        new(EffectType.BokehBlur, "Bokeh Blur", LooksSuite,
            "Real lens blur: bright spots bloom into round out-of-focus discs.",
            [new("Radius", 12, 0.2, 0, 120), new("Highlights", 50, 1, 0, 100)]),
        new(EffectType.LiquidGlass, "Liquid Glass", WarpSuite,
            "The layer refracts through moving liquid glass with a soft specular sheen.",
            [new("Amount", 25, 0.5, -200, 200), new("Scale", 140, 1, 4, 2000), new("Speed", 0.4, 0.02, -20, 20), new("Shine", 40, 1, 0, 100)]),
        new(EffectType.HeatHaze, "Heat Haze", WarpSuite,
            "Rising, shimmering hot air.",
            [new("Amount", 6, 0.1, -100, 100), new("Scale", 40, 0.5, 4, 1000), new("Speed", 1.5, 0.05, -20, 20)]),
        new(EffectType.TurbulentDisplace, "Turbulent Displace", WarpSuite,
            "Big, organic, evolving warping (smoke, liquid, magic).",
            [new("Amount", 40, 0.5, -300, 300), new("Size", 160, 1, 8, 3000), new("Evolution", 0.4, 0.02, -20, 20)]),
        new(EffectType.PencilSketch, "Pencil Sketch", LooksSuite,
            "Hand-drawn look: dark outlines and cross-hatched shadows on white paper.",
            [new("Strength", 70, 1, 0, 100), new("Hatching", 50, 1, 0, 100)]),

        new(EffectType.Particles, "Particles", ParticleSuite,
            "A particle emitter: sparks burst from a point, fly out, fall with gravity and fade. Use it on a full-size Solid.",
            [new("Count", 400, 2, 0, 5000), new("Emitter X", 50, 0.5), new("Emitter Y", 60, 0.5),
             new("Speed", 260, 1, 0, 5000), new("Direction", 0, 0.5), new("Spread", 360, 1, 0, 360),
             new("Gravity", 160, 1, -5000, 5000), new("Size", 4, 0.1, 0.5, 100), new("Life", 2, 0.02, 0.1, 30)], "#FFFFC46B"),
        new(EffectType.Snowfall, "Snowfall", ParticleSuite,
            "Snow falling with depth, sway and wind. Use it on a full-size Solid.",
            [new("Amount", 500, 2, 0, 6000), new("Size", 3, 0.1, 0.3, 40), new("Speed", 70, 1, -2000, 2000), new("Wind", 15, 0.5, -2000, 2000)], "#FFFFFFFF"),
        new(EffectType.Fog, "Atmospheric Fog", ParticleSuite,
            "Soft drifting fog in front of the layer.",
            [new("Density", 50, 1, 0, 100), new("Scale", 320, 1, 10, 5000), new("Speed", 25, 0.5, -2000, 2000)], "#FFDDE3F0"),
        new(EffectType.LongShadow, "Long Shadow", LooksSuite,
            "A flat long shadow trailing away from the shape: the classic flat-design look for text and icons.",
            [new("Angle", 45, 0.5, -1e9, 1e9), new("Length", 120, 1, 0, 300), new("Opacity", 55, 1, 0, 100), new("Fade", 40, 1, 0, 100)], "#FF000000"),
        new(EffectType.Plexus, "Plexus", ParticleSuite,
            "A living network: drifting points joined by glowing lines when they come close. Use it on a full-size Solid.",
            [new("Points", 70, 1, 2, 400), new("Max Distance", 150, 1, 5, 1000), new("Speed", 30, 0.5, 0, 1000),
             new("Line Width", 1.2, 0.05, 0.2, 10), new("Dot Size", 3, 0.1, 0, 40), new("Brightness", 100, 1, 0, 400)], "#FF7DD3FC"),
        new(EffectType.Bevel, "Bevel & Emboss", LooksSuite,
            "Edges catch the light and cast shade inside the shape, like raised 3D text or a glossy button.",
            [new("Depth", 6, 0.1, 0.5, 60), new("Angle", 135, 0.5, -1e9, 1e9),
             new("Highlight", 60, 1, 0, 100), new("Shadow", 55, 1, 0, 100)]),
    ];

    /// <summary>
    /// This field must stay below list, because static field initializers run in textual order.
    /// Placed above it, list would still be null and ToDictionary would throw. ToDictionary also
    /// throws on a repeated key. An EffectType entered twice in list therefore fails static
    /// initialization, and every later use of EffectCatalog throws TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<EffectType, EffectInfo> byType =
        list.ToDictionary(i => i.Type);

    /// <summary>
    /// Yields entries in declaration order, neither grouped by category nor sorted by name. To show
    /// effects category by category, pair Categories with InCategory.
    /// </summary>
    public static IEnumerable<EffectInfo> All => list;
    /// <summary>
    /// Scans list linearly and keeps declaration order. For example, Blur &amp; Sharpen yields
    /// Gaussian Blur, Motion Blur, Sharpen, then Zoom Blur, Spin Blur and Tilt-Shift, even though
    /// they sit in two blocks. An unknown or null category yields an empty sequence, because no
    /// entry's Category matches it. The Where filter is deferred, so it runs again each time the
    /// result is enumerated.
    /// </summary>
    public static IEnumerable<EffectInfo> InCategory(string category) =>
        list.Where(i => i.Category == category);

    /// <summary>
    /// Never returns null. A type missing from byType gets a new EffectInfo: the enum member's
    /// ToString text as its name, category Stylize, an empty description, no parameters, no colors
    /// and Gpu false. The fallback is built again on every call and is never added to the
    /// dictionary, so repeated calls for the same missing type return separate objects.
    /// </summary>
    public static EffectInfo Info(EffectType t) =>
        byType.TryGetValue(t, out var i) ? i : new EffectInfo(t, t.ToString(), Stylize, "", []);

    /// <summary>
    /// Goes through Info, so for a type outside the table this is simply the enum member's name
    /// rather than a friendly label.
    /// </summary>
    public static string DisplayName(EffectType t) => Info(t).Name;
    /// <summary>
    /// For catalog types this is the array written in list, with each parameter's default, step and
    /// range. A type outside the table gets an empty array, so code looping over parameters does
    /// nothing for it.
    /// </summary>
    public static ParamDef[] Params(EffectType t) => Info(t).Params;
    /// <summary>
    /// True for entries given a first color, such as Tint, Chroma Key or Drop Shadow. False for
    /// entries that stop after their parameters or pass null, such as Gaussian Blur, and for any
    /// type missing from the table.
    /// </summary>
    public static bool HasColor(EffectType t) => Info(t).Color != null;
    /// <summary>
    /// In this table only Duotone, Gradient Ramp and Light Leak set Color2, and each of them also
    /// sets Color.
    /// </summary>
    public static bool HasColor2(EffectType t) => Info(t).Color2 != null;
    /// <summary>
    /// Falls back to a fixed string in the same eight-digit hex form the catalog uses, so callers
    /// always get a non-null value. That same value is also the real color of several entries, such
    /// as Stroke Outline and Flash. Use HasColor to tell an entry's own color from the fallback.
    /// </summary>
    public static string DefaultColor(EffectType t) => Info(t).Color ?? "#FFFFFFFF";
}

/// <summary>One effect parameter: its name, default, scrub step and range (unbounded when left out).</summary>
public record ParamDef(string Name, double Default, double Step, double Min = -1e9, double Max = 1e9);

/// <summary>A catalog entry: the effect's name, category, description and parameters, its colours
/// (null when it has none) and whether WPF renders it on the GPU.</summary>
public record EffectInfo(EffectType Type, string Name, string Category, string Description, ParamDef[] Params,
                         string? Color = null, bool Gpu = false, string? Color2 = null);
