using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MotionStudio;

/// <summary>
/// Applies Windows 11's native title bar attributes (dark mode, caption and caption text
/// colors, backdrop) to a WPF window through DWM. Failures are ignored.
/// </summary>
internal static class DarkChrome
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void Apply(Window w)
    {
        // The window handle exists only from SourceInitialized on, so Apply has to be called
        // before the window is shown.
        w.SourceInitialized += (_, _) =>
        {
            // DWM return codes are ignored, so an attribute the system rejects simply has no
            // effect.
            try
            {
                IntPtr h = new WindowInteropHelper(w).Handle;
                int dark = 1;
                // DWMWA_USE_IMMERSIVE_DARK_MODE
                DwmSetWindowAttribute(h, 20, ref dark, 4);
                // DWMWA_CAPTION_COLOR / DWMWA_TEXT_COLOR: glass UI gets no caption color;
                // classic keeps a near-black bar.
                int capColor = Glass.Supported ? unchecked((int)0xFFFFFFFE) : 0x1F1C1B /* 0x00BBGGRR */;
                DwmSetWindowAttribute(h, 35, ref capColor, 4);
                int textColor = Glass.Supported ? 0x00605A58 : 0x00403A38; // 0x00BBGGRR
                DwmSetWindowAttribute(h, 36, ref textColor, 4);
                // Runs after the caption attributes inside the same try, so a failure here leaves
                // them already applied.
                Glass.Backdrop(w);
            }
            catch { }
        };
    }
}
