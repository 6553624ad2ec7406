/*
 * Holds a named set of effects and keyframe tracks and stores presets as indented JSON files in a
 * Presets folder under the app directory. The file name comes from Name through SafeName, so
 * presets whose names clean to the same text share one file and the last save wins. LoadAll parses
 * each file on its own, skips unreadable files and nameless presets, and returns the rest sorted
 * by name.
 */
using System.Text.Json;

namespace MotionStudio;

/// <summary>
/// A reusable effect stack + keyframe animation captured from a layer.
/// </summary>
public class UserPreset
{
    public string Name { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public List<EffectInstance> Effects { get; set; } = new();
    public Dictionary<string, List<Keyframe>> Keys { get; set; } = new();

    /// <summary>
    /// Adds keyframes across all layer tracks to every keyframe on every effect property; tracks of
    /// 3 and 2 keys plus one effect property with 4 keys give 9.
    /// </summary>
    public int KeyCount => Keys.Values.Sum(k => k.Count) + Effects.Sum(e => e.Props.Values.Sum(p => p.Keys.Count));

    public string Summary()
    {
        var parts = new List<string>();
        if (Effects.Count > 0) parts.Add($"{Effects.Count} effect{(Effects.Count == 1 ? "" : "s")}");
        int k = KeyCount;
        if (k > 0) parts.Add($"{k} keyframe{(k == 1 ? "" : "s")}");
        // Two effects and one keyframe read "2 effects + 1 keyframe"; with neither, the summary
        // reads "empty".
        return parts.Count > 0 ? string.Join(" + ", parts) : "empty";
    }

    // ----------------------------------------------------------------- library

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string Dir => System.IO.Path.Combine(ProjectFiles.AppDir, "Presets");

    public string FilePath => System.IO.Path.Combine(Dir, SafeName(Name) + ".mepreset");

    /// <summary>
    /// Each invalid file-name character becomes an underscore before trimming, and a name that ends
    /// up empty, such as one made only of spaces, falls back to "Preset".
    /// </summary>
    public static string SafeName(string name)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        string s = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        return s.Length == 0 ? "Preset" : s;
    }

    public void Save()
    {
        System.IO.Directory.CreateDirectory(Dir);
        // Any existing preset file with the same cleaned name is overwritten.
        System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    public static List<UserPreset> LoadAll()
    {
        var list = new List<UserPreset>();
        try
        {
            // A missing folder, or any failure while listing it, yields an empty or partial list
            // rather than an exception.
            if (!System.IO.Directory.Exists(Dir)) return list;
            foreach (var f in System.IO.Directory.GetFiles(Dir, "*.mepreset"))
            {
                try
                {
                    var p = JsonSerializer.Deserialize<UserPreset>(System.IO.File.ReadAllText(f));
                    // One corrupt file is skipped without losing the others, and presets with an
                    // empty Name are dropped.
                    if (p != null && p.Name.Length > 0) list.Add(p);
                }
                catch { }
            }
        }
        catch { }
        // Names are sorted ignoring case under the current culture.
        return list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
