/*
 * Holds a project's canvas size, frame rate, length, work area, layers and markers, and tracks
 * which built-in plugin suites are switched off. Plugins reads the set of disabled suite ids from
 * a JSON file on first use, then keeps that set in memory. IsEnabled and IsCategoryHidden read the
 * in-memory set, and SetEnabled changes it and rewrites the file. Because only disabled ids are
 * stored, any suite id absent from the file counts as enabled.
 */
using System.Text.Json;
using System.IO;

namespace MotionStudio
{
    // ---------------------------------------------------------------- Project
    /// <summary>A whole editing project: document size, timing and layers.</summary>
    public class Project
    {
        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;
        /// <summary>
        /// Being a double, the frame rate can hold fractional rates such as 29.97 as well as whole
        /// ones.
        /// </summary>
        public double Fps { get; set; } = 30;
        public double Duration { get; set; } = 10.0;
        /// <summary>
        /// Starts empty, so a new project has no layers until some are added.
        /// </summary>
        public List<Layer> Layers { get; set; } = new();

        /// <summary>
        /// With the default WorkEnd of -1 below, a fresh project's work area covers the whole
        /// project.
        /// </summary>
        public double WorkStart { get; set; } = 0;
        public double WorkEnd { get; set; } = -1; // -1 = whole project
        public List<Marker> Markers { get; set; } = new();
    }

    // =================================================================== PLUGINS
    //  Every suite below groups a set of effect kinds under one branded feature.
    //  On/off state persists to plugins.json in the app folder.
    // =================================================================
    public record PluginSuite(string Id, string Name, string Tagline, string Description,
                              string Color, string Glyph, string? Category, EffectType[] Effects,
                              string? Tool = null);

    /// <summary>Enablement state for each suite (all on by default).</summary>
    public static class Plugins
    {
        /// <summary>
        /// Stays null until something first reads Disabled, so the file is not touched at startup.
        /// </summary>
        static HashSet<string>? disabled;
        static string StatePath => Path.Combine(ProjectFiles.AppDir, "plugins.json");
        /// <summary>
        /// The ??= loads the file only on first access; later reads and SetEnabled all share this
        /// one set.
        /// </summary>
        static HashSet<string> Disabled => disabled ??= LoadState();

        static HashSet<string> LoadState()
        {
            // A missing file, unreadable JSON or a JSON null all end up as an empty set, which
            // leaves every suite enabled.
            try { return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(StatePath)) ?? new(); }
            catch { return new(); }
        }

        /// <summary>
        /// Matches on the suite's Id string exactly, so changing an Id turns that suite back on for
        /// users who had switched it off.
        /// </summary>
        public static bool IsEnabled(PluginSuite s) => !Disabled.Contains(s.Id);

        /// <summary>Enables or disables a suite, persisting immediately.</summary>
        public static void SetEnabled(PluginSuite s, bool on)
        {
            // HashSet Add and Remove ignore a duplicate or a missing id, so calling this twice
            // with the same value changes nothing. The in-memory set is updated before the write,
            // so a failed save still applies for this session but is lost on restart.
            if (on) Disabled.Remove(s.Id); else Disabled.Add(s.Id);
            try
            {
                // Makes sure the app folder exists before writing; this does nothing if the folder
                // is already there.
                Directory.CreateDirectory(ProjectFiles.AppDir);
                // Overwrites the file with the full current set of disabled ids as a JSON array,
                // not just the change.
                File.WriteAllText(StatePath, JsonSerializer.Serialize(Disabled));
            }
            catch { /* best-effort persistence */ }
        }

        /// <summary>True when a category has at least one suite that's turned off.
        /// Tool suites (category null) never hide a category.</summary>
        public static bool IsCategoryHidden(string category)
            => All.Any(s => s.Category == category && !IsEnabled(s));

        /// <summary>The built-in suites.</summary>
        public static readonly PluginSuite[] All =
        {
            new("glow", "MEditor Glow", "Light & glow",
                "Physically based glow, energy sabers, god rays, star glints, optical flares, anamorphic streaks and film halation.",
                "#FFFACC15", "\uE706", "MEditor Glow",
                new[] { EffectType.DeepGlow, EffectType.Saber, EffectType.LightRays, EffectType.StarGlow, EffectType.OpticalFlare, EffectType.AnamorphicStreak, EffectType.Halation }),
            new("particles", "MEditor Particles", "Particles & atmosphere",
                "A particle emitter with gravity, snowfall with depth, drifting fog and plexus networks.",
                "#FFFB923C", "\uE9F5", "MEditor Particles",
                new[] { EffectType.Particles, EffectType.Plexus, EffectType.Snowfall, EffectType.Fog }),
            new("glitch", "MEditor Glitch", "Glitch & retro",
                "Twitch jolts, pixel sorting, VHS tape and CRT screens for music videos and edits.",
                "#FFF43F5E", "\uE7BA", "MEditor Glitch",
                new[] { EffectType.Twitch, EffectType.PixelSort, EffectType.Vhs, EffectType.Crt }),
            new("looks", "MEditor Looks", "Film looks & styles",
                "One-click film grade, real lens bokeh, pencil sketch, bevel & emboss and long shadows.",
                "#FFC084FC", "\uE790", "MEditor Looks",
                new[] { EffectType.FilmLook, EffectType.BokehBlur, EffectType.PencilSketch, EffectType.Bevel, EffectType.LongShadow }),
            new("warp", "MEditor Warp", "Warp & shake",
                "Organic camera shake, liquid glass refraction, heat haze and turbulent displacement.",
                "#FF2DD4BF", "\uE7AD", "MEditor Warp",
                new[] { EffectType.ShakePro, EffectType.LiquidGlass, EffectType.HeatHaze, EffectType.TurbulentDisplace }),
            new("3d", "MEditor 3D", "Real 3D", "Rotate any layer in true perspective and extrude text and logos into 3D.",
                "#FF818CF8", "\uE809", "3D",
                new[] { EffectType.Transform3D, EffectType.Extrude }),
            new("ai", "MEditor AI", "On-device AI", "Remove or blur backgrounds with a neural network that runs on your PC.",
                "#FFE879F9", "\uE99A", "AI",
                new[] { EffectType.AiRemoveBackground, EffectType.AiBackgroundBlur }),
            new("flow", "Ease & Flow", "Easing curves", "Pick a ready-made easing curve (quad, cubic, expo, back, snappy…) and apply it to your keyframes in one click.",
                "#FF5B8CFF", "\uE9D2", null,
                Array.Empty<EffectType>(), Tool: "flow"),
        };
    }
}
