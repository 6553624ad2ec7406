using System.Diagnostics;
using System.Windows;

namespace MotionStudio;

/// <summary>The product's name and version, as the windows and reports show them.</summary>
public static class AppInfo
{
    /// <summary>
    /// These are const, so their values are compiled into every place that reads them.
    /// </summary>
    public const string Name = "MEditor 2026";
    public const string Version = "1.0";
}

/// <summary>Starts MEditor: the theme, the Home screen (unless Quick Start), then the editor.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Both run before any window is created, so HomeWindow and MainWindow are built after the
        // resources are set.
        AppSettings.ApplyAtStartup(Resources);
        Glass.Init(Resources);
        // Probed once; the same result is passed to both the Home screen and the editor.
        bool? ffmpeg = FfmpegOnPath();

        StartChoice? choice = null;
        if (!AppSettings.Current.QuickStart)
        {
            var home = new HomeWindow(ffmpeg, canCancel: false);
            home.ShowDialog();
            if (home.Result == null) { Shutdown(); return; }   // closed without a choice
            choice = home.Result;
        }
        var editor = new MainWindow(choice, ffmpeg);
        MainWindow = editor;
        // From here on the app exits when the editor closes.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        editor.Show();
    }

    /// <summary>Whether ffmpeg starts from PATH (video import and MP4 export need it).</summary>
    static bool FfmpegOnPath()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-version")
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            if (p == null) return false;
            // Both pipes are drained so ffmpeg cannot stall on a full buffer. The output itself is
            // discarded.
            p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            // A run longer than 5 seconds or a nonzero exit code counts as no ffmpeg. If ffmpeg
            // cannot be found, Process.Start throws and the catch returns false.
            return p.WaitForExit(5000) && p.ExitCode == 0;
        }
        catch { return false; }
    }
}
