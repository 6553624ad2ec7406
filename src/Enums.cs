/*
 * Declares plain enumerations for dialog kinds, effect types, keyframe interpolation, layer and
 * light types, matte modes, and the drag states of the graph editor and timeline. Each member's
 * underlying value is its zero-based position in the list.
 */
namespace MotionStudio
{
    public enum DlgKind
    {
        /// <summary>
        /// Info is the zero value, so a DlgKind that is never assigned reads as Info.
        /// </summary>
        Info,
        Question,
        Warning,
        Error,
        Save
    }

    /// <summary>
    /// Values run from 0 in declaration order, so inserting an effect anywhere but at the end
    /// renumbers every later one wherever the number rather than the name is stored or compared.
    /// </summary>
    public enum EffectType
    {
        GaussianBlur, DropShadow, Glow, BrightnessContrast, HueSaturation, Invert, Tint,
        Posterize, Pixelate, RgbSplit, Noise, MotionBlur, Sharpen, Exposure, BlackWhite,
        Threshold, Vignette, WaveWarp, Mirror, Scanlines, ZoomBlur, SpinBlur, TiltShift,
        Levels, Vibrance, Temperature, Fade, Sepia, Duotone, HighlightsShadows,
        ColorBalance, LeaveColor,
        ChromaKey, LumaKey, FillColor, GradientRamp, FractalNoise, LightLeak, LensFlare, Letterbox,
        Emboss, FindEdges, Cartoon, Halftone, Outline,
        Twirl, Bulge, Ripple, Kaleidoscope, Offset, Flip, Crop, Tile,
        CameraShake, DigitalGlitch, ChromaticAberration, FilmDamage, PosterizeTime, Strobe, Flash,
        AutoColor,
        Transform3D, Extrude,
        AiRemoveBackground, AiBackgroundBlur,
        DeepGlow, Saber, LightRays, StarGlow, OpticalFlare, AnamorphicStreak, Halation,
        Twitch, ShakePro, PixelSort, Vhs, Crt, FilmLook, BokehBlur,
        LiquidGlass, HeatHaze, TurbulentDisplace, PencilSketch,
        Particles, Snowfall, Fog, LongShadow, Bevel, Plexus
    }

    public enum KeyInterp
    {
        /// <summary>
        /// Auto is the zero value, so it is the default interpolation of an unassigned KeyInterp.
        /// </summary>
        Auto,
        Linear,
        Ease,
        Hold,
        Bezier
    }

    public enum LayerType
    {
        Solid,
        Ellipse,
        Text,
        Image,
        Video,
        Comp,
        Gradient,
        Polygon,
        Camera,
        Light
    }

    public enum LightKind
    {
        Point,
        Spot,
        Ambient,
        Parallel
    }

    public enum MatteMode
    {
        /// <summary>
        /// None is the zero value, so an unset matte mode means no matte.
        /// </summary>
        None,
        Alpha,
        AlphaInverted,
        Luma,
        LumaInverted
    }

    /// <summary>What a mouse drag in the graph editor moves.</summary>
    public enum GDrag
    {
        None,
        Scrub,
        Key,
        OutHandle,
        InHandle
    }

    /// <summary>What a mouse drag on the timeline does.</summary>
    public enum DragMode
    {
        None,
        Scrub,
        Move,
        TrimOut
    }
}
