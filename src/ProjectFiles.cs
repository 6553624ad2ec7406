using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MotionStudio;

// Where MEditor keeps project thumbnails, crash-safety autosaves, and settings.
//
// Everything lives under %AppData%\MEditor — a path that stays writable no matter where the user
// keeps their projects (Desktop, OneDrive, Documents, …), and that never pollutes the project
// folder with generated files.
public static class ProjectFiles
{
    /// <summary>The per-user MEditor data folder.</summary>
    public static string AppDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MEditor");

    /// <summary>Where unsaved-work snapshots are kept.</summary>
    public static string AutoSaveDir => Path.Combine(AppDir, "AutoSave");

    /// <summary>Where project thumbnails are cached.</summary>
    private static string ThumbDir => Path.Combine(AppDir, "Thumbs");

    /// <summary>Where the cached thumbnail for a given project path lives.</summary>
    public static string ThumbPath(string projectPath)
    {
        // Hex rather than Convert.ToBase64String: a path hash needs only letters and digits, and
        // Base64 would earn a '+' and '/' somewhere along the way.
        var hash = Convert.ToHexString(
            SHA1.HashData(Encoding.UTF8.GetBytes(projectPath.ToLowerInvariant())));
        // The first 16 hex digits are the first 8 bytes of the SHA-1. Because the path is
        // lower-cased first, paths that differ only by case share one thumbnail.
        return Path.Combine(ThumbDir, hash[..16] + ".png");
    }

    /// <summary>
    /// ThumbPath does not create the folder, so call this before writing a thumbnail there.
    /// </summary>
    public static void EnsureThumbDir() => Directory.CreateDirectory(ThumbDir);

    /// <summary>
    /// Every autosave on disk, newest first: the snapshot path, the project it was taken from (null
    /// for a never-saved one), and when it was written.
    /// </summary>
    public static List<(string File, string Origin, DateTime When)> ListAutoSaves()
    {
        var found = new List<(string File, string Origin, DateTime When)>();
        try
        {
            if (!Directory.Exists(AutoSaveDir)) return found;
            foreach (var file in Directory.GetFiles(AutoSaveDir, "*.msproj"))
            {
                string? origin = null;
                // A missing or unreadable origin note leaves origin null, and a blank note is also
                // treated as never-saved.
                try { origin = File.ReadAllText(file + ".origin").Trim(); } catch { }
                found.Add((file, string.IsNullOrEmpty(origin) ? null : origin, File.GetLastWriteTime(file)));
            }
        }
        catch { }
        // Sorting happens after the try, so a listing that fails partway still returns what was
        // found, newest first.
        return found.OrderByDescending(x => x.When).ToList();
    }

    /// <summary>Removes an autosave and its origin note once the user has dealt with it.</summary>
    public static void DeleteAutoSave(string file)
    {
        try { File.Delete(file); } catch { }
        // Separate tries make a failure on one file not skip the other.
        try { File.Delete(file + ".origin"); } catch { }
    }
}
