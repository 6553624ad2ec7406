using System.IO;
using System.Text.Json;

namespace MotionStudio;

/// <summary>The projects opened or saved lately, newest first, kept as JSON in the per-user data folder.</summary>
public static class RecentProjects
{
    /// <summary>How many projects the list keeps.</summary>
    public const int Max = 12;

    static string FilePath => Path.Combine(ProjectFiles.AppDir, "recent.json");

    /// <summary>The remembered project paths, newest first; empty when there are none or the file is unreadable.</summary>
    public static List<string> Load()
    {
        try { return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Puts a project at the top of the list, once, dropping the oldest past <see cref="Max"/>.</summary>
    public static void Add(string path)
    {
        var list = Load();
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
        Write(list);
    }

    /// <summary>Forgets a project (the file itself is left alone).</summary>
    public static void Remove(string path)
    {
        var list = Load();
        if (list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) > 0) Write(list);
    }

    static void Write(List<string> list)
    {
        try
        {
            Directory.CreateDirectory(ProjectFiles.AppDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
        }
        catch { /* best-effort, like the other per-user files */ }
    }
}
