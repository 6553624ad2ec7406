using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace MotionStudio;

/// <summary>
/// Editor preferences. Kept in %AppData%\MEditor\settings.json.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Frosted glass backing on the docked panels.</summary>
    public bool Glass { get; set; } = true;

    /// <summary>Accent colour as #AARRGGBB.</summary>
    public string Accent { get; set; } = "#FF7C83FF";

    /// <summary>Whole-UI scale, 1.0 = 100%.</summary>
    public double UiScale { get; set; } = 1.0;

    /// <summary>How often to snapshot unsaved work. 0 switches autosave off.</summary>
    public int AutosaveMinutes { get; set; } = 2;

    /// <summary>Backup versions kept per project, pruned on every save. 0 turns backups off.</summary>
    public int KeepBackups { get; set; } = 10;

    /// <summary>Where projects are created and opened from by default. Empty falls back to Documents.</summary>
    public string ProjectFolder { get; set; } = "";

    /// <summary>GPU acceleration for the UI (WPF's hardware render path). Off forces software rendering.</summary>
    public bool HardwareAcceleration { get; set; } = true;
    /// <summary>
    /// Defaults for the canvas size, frame rate and duration of a newly created project.
    /// </summary>
    public int NewWidth { get; set; } = 1920;
    public int NewHeight { get; set; } = 1080;
    public double NewFps { get; set; } = 30;
    public double NewDuration { get; set; } = 10;
    /// <summary>Check for a newer version when the app starts.</summary>
    public bool CheckUpdates { get; set; } = true;

    public bool QuickStart { get; set; } = false;

    /// <summary>Render the live preview in reduced quality for smoother playback.</summary>
    public bool DraftPlayback { get; set; } = false;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "MEditor", "settings.json");

    private static AppSettings? current;
    /// <summary>The single process-wide instance.</summary>
    public static AppSettings Current => current ??= Load();

    private static AppSettings Load()
    {
        // A missing, unreadable or malformed file yields defaults, and so does a file holding JSON
        // null. Properties absent from the file keep their initializer values.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create folders, so the first save on a fresh profile needs the
            // folder made here.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write failures are ignored, and the in-memory values stay in effect for this
            // session.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>The folder new/opened projects should resolve to when no specific one is supplied.</summary>
    public string DefaultProjectFolder =>
        ProjectFolder.Length > 0 && Directory.Exists(ProjectFolder)
            ? ProjectFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>Applies the accent and GPU preference to resources and render mode at startup. Call once.</summary>
    public static void ApplyAtStartup(ResourceDictionary r)
    {
        var s = Current;
        try
        {
            // A malformed Accent string throws here, and the catch leaves the existing resource
            // untouched.
            var c = (Color)ColorConverter.ConvertFromString(s.Accent);
            // A frozen brush can't be modified, so it is replaced instead. Changing a live brush's
            // colour updates everything already holding that instance.
            if (r["Accent"] is SolidColorBrush b && !b.IsFrozen) b.Color = c;
            else r["Accent"] = new SolidColorBrush(c);
        }
        catch { }
        // This is process-wide, so it must be set before the first window renders.
        if (!s.HardwareAcceleration)
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
    }

    /// <summary>Scales a window's content to the configured UI size via a layout transform.</summary>
    public static void ScaleWindow(Window w)
    {
        // A value of 2.0 becomes 1.5, and 0.5 becomes 0.75.
        var scale = Math.Clamp(Current.UiScale, 0.75, 1.5);
        // Within 1% of 100% (for example 1.005), no transform is added.
        if (Math.Abs(scale - 1.0) < 0.01) return;
        if (w.Content is FrameworkElement fe)
            fe.LayoutTransform = new ScaleTransform(scale, scale);
    }
}
