/*
 * Holds a fixed catalogue of named effect presets in the static All array. Each preset carries a
 * Build delegate that runs the private Fx helper once per effect, so every call returns a new
 * list. The list order is the stack order. The effects are built only when Build is invoked, not
 * when the array is set up.
 */
namespace MotionStudio
{
    // A preset is a small ordered stack of effects, each with its parameters baked in, handed out as
    // ordinary EffectInstances. Fx() creates an effect, optionally sets its colour, and overrides
    // only the named parameters; the rest keep their defaults.
    public class FxPreset
    {
        /// <summary>
        /// Name and Description can only be set in an object initializer, and they fall back to
        /// empty strings when left out.
        /// </summary>
        public string Name { get; init; } = "";
        public string Description { get; init; } = "";
        /// <summary>
        /// The default returns an empty list, so a preset created without a Build adds no effects.
        /// Callers must invoke Build for each use rather than cache its result, because each call
        /// runs Fx again and produces its own instances.
        /// </summary>
        public Func<List<EffectInstance>> Build { get; init; } = () => new();

        /// <summary>
        /// Pairs are applied left to right, so a name repeated later in values overwrites an
        /// earlier one. For example, Fx(Vignette, null, ("Amount", 70), ("Size", 60)) sets only
        /// those two parameters and leaves the rest at the values Create gave them.
        /// </summary>
        static EffectInstance Fx(EffectType t, string? color, params (string pName, double val)[] values)
        {
            var fx = EffectInstance.Create(t);
            // A null colour leaves ColorHex exactly as Create set it. This is why most presets
            // pass null and only the glow-style effects supply a colour string.
            if (color != null) fx.ColorHex = color;
            // A name missing from Props is skipped without an error, so the effect keeps its
            // default for that parameter. Only Base is assigned, and any other state on the
            // parameter object is left untouched.
            foreach (var (pName, val) in values)
                if (fx.Props.TryGetValue(pName, out var p)) p.Base = val;
            return fx;
        }

        /// <summary>
        /// Two presets can stack the same effect type, as Neon Glow does with Glow. Each entry
        /// becomes a separate instance with its own colour and parameters. The readonly modifier
        /// fixes the array reference, but not its elements.
        /// </summary>
        public static readonly FxPreset[] All = new[]
        {
            new FxPreset { Name = "Cinematic", Description = "Contrast, muted color and a vignette.", Build = () => new()
            {
                Fx(EffectType.BrightnessContrast, null, ("Contrast", 15)),
                Fx(EffectType.HueSaturation, null, ("Saturation", -20)),
                Fx(EffectType.Vignette, null, ("Amount", 55)),
            } },
            new FxPreset { Name = "Retro VHS", Description = "Channel split, scanlines and grain.", Build = () => new()
            {
                Fx(EffectType.RgbSplit, null, ("Distance", 4)),
                Fx(EffectType.Scanlines, null, ("Spacing", 4), ("Intensity", 30), ("Scroll", 20)),
                Fx(EffectType.Noise, null, ("Amount", 12)),
            } },
            new FxPreset { Name = "Neon Glow", Description = "Two stacked glows, cyan and pink.", Build = () => new()
            {
                Fx(EffectType.Glow, "#FF22D3EE", ("Radius", 20), ("Intensity", 100)),
                Fx(EffectType.Glow, "#FFE879F9", ("Radius", 55), ("Intensity", 70)),
            } },
            new FxPreset { Name = "Old Film", Description = "Black & white, grain and dark edges.", Build = () => new()
            {
                Fx(EffectType.BlackWhite, null),
                Fx(EffectType.Noise, null, ("Amount", 20)),
                Fx(EffectType.Vignette, null, ("Amount", 70), ("Size", 60)),
            } },
            new FxPreset { Name = "Poster Art", Description = "Sharpened, flattened, saturated color.", Build = () => new()
            {
                Fx(EffectType.Sharpen, null, ("Amount", 60)),
                Fx(EffectType.Posterize, null, ("Levels", 5)),
                Fx(EffectType.HueSaturation, null, ("Saturation", 30)),
            } },
            new FxPreset { Name = "Dreamy", Description = "Soft white bloom and a touch more exposure.", Build = () => new()
            {
                Fx(EffectType.Exposure, null, ("Exposure", 0.2)),
                Fx(EffectType.Glow, "#FFFFFFFF", ("Radius", 40), ("Intensity", 60)),
            } },
            new FxPreset { Name = "Neon Energy Title", Description = "Energy saber outline with a deep glow bloom.", Build = () => new()
            {
                Fx(EffectType.Saber, "#FF22D3EE", ("Glow Size", 16), ("Intensity", 140), ("Keep Layer", 0)),
                Fx(EffectType.DeepGlow, "#FFFFFFFF", ("Radius", 50), ("Exposure", 60)),
            } },
            new FxPreset { Name = "Music Video Glitch", Description = "Twitch jolts, pixel sorting and an RGB split.", Build = () => new()
            {
                Fx(EffectType.PixelSort, null, ("Low", 45), ("High", 95)),
                Fx(EffectType.Twitch, null, ("Amount", 45), ("Speed", 10)),
                Fx(EffectType.ChromaticAberration, null, ("Amount", 6)),
            } },
            new FxPreset { Name = "Hollywood Grade", Description = "Film look, halation and anamorphic streaks.", Build = () => new()
            {
                Fx(EffectType.FilmLook, null),
                Fx(EffectType.Halation, "#FFFF4A1C", ("Intensity", 45)),
                Fx(EffectType.AnamorphicStreak, "#FF5CA8FF", ("Intensity", 50)),
            } },
            new FxPreset { Name = "Retro TV", Description = "VHS tape played on an old CRT screen.", Build = () => new()
            {
                Fx(EffectType.Vhs, null, ("Amount", 60)),
                Fx(EffectType.Crt, null),
            } },
            new FxPreset { Name = "Dreamy Glow", Description = "Bokeh softness, star sparkles and a warm bloom.", Build = () => new()
            {
                Fx(EffectType.BokehBlur, null, ("Radius", 4), ("Highlights", 70)),
                Fx(EffectType.StarGlow, "#FFFFE7C2", ("Intensity", 70)),
                Fx(EffectType.DeepGlow, "#FFFFD7A8", ("Radius", 70), ("Exposure", 70)),
            } },
        };
    }
}
