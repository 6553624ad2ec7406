using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace MotionStudio;

/// <summary>
/// Checks for a newer build. This only compares versions and points the user at the download.
///
/// The feed is plain JSON:
///   { "version": "1.0.1", "url": "…", "notes": "…" }
/// </summary>
public static class Updates
{
    /// <summary>Where the version feed lives.</summary>
    public const string FeedUrl = "https://updates.example/version.json";

    public record Info(string Version, string Url, string Notes);

    /// <summary>The newest version the feed advertises, or null if it can't be reached or read.</summary>
    public static async Task<Info?> CheckAsync()
    {
        try
        {
            // The 8-second timeout bounds how long the startup check can linger.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var doc = JsonDocument.Parse(await http.GetStringAsync(FeedUrl)).RootElement;
            // A missing "version" throws, and the catch turns that into null. A missing "url"
            // falls back to the site root, and JSON null strings become "".
            return new Info(
                doc.GetProperty("version").GetString() ?? "",
                doc.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "https://updates.example/",
                doc.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "");
        }
        catch { return null; }
    }

    /// <summary>True when <paramref name="remote"/> is a higher version than this build's.</summary>
    public static bool IsNewer(string remote)
    {
        // If either side won't parse, the result is false, so a malformed feed never prompts. For
        // example, "1.0.1" beats "1.0".
        return Version.TryParse(Pad(remote), out var a) && Version.TryParse(Pad(AppInfo.Version), out var b) && a > b;
    }

    /// <summary>A bare major number won't parse as a System.Version; give it a minor part.</summary>
    private static string Pad(string v) => v.Count(c => c == '.') == 0 ? v + ".0" : v;

    /// <summary>
    /// Quietly checks once, from startup, and offers the download if there is one. Says nothing
    /// when the feed is unreachable. Honours the <c>CheckUpdates</c> setting.
    /// </summary>
    public static async void CheckInBackground(Window owner)
    {
        if (!AppSettings.Current.CheckUpdates) return;
        var info = await CheckAsync();
        // The owner may have closed during the await, in which case no dialog is shown.
        if (info is null || !IsNewer(info.Version) || !owner.IsLoaded) return;
        Offer(owner, info);
    }

    /// <summary>Asks before downloading.</summary>
    public static void Offer(Window owner, Info info)
    {
        if (Dlg.Confirm(owner,
                $"MEditor {info.Version} is available",
                (info.Notes.Length > 0 ? info.Notes + "\n\n" : "") + $"You have version {AppInfo.Version}. Download the new installer now?",
                "Download", danger: false))
        {
            // Shell execute is what lets a URL open in the default handler. Launch failures are
            // ignored.
            try { Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
