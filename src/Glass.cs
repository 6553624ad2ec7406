using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;

namespace MotionStudio;

/// <summary>Window glass: the DWM system backdrop via DwmSetWindowAttribute(38) + the frame
/// extended into the client area, so the desktop shows through the translucent brushes.
/// Plus the reusable glass card (specular top band over a translucent sheet behind a
/// hairline gradient edge) used by every popup/panel.</summary>
internal static class Glass
{
	// True when the OS supports glass and the user setting enables it.
	public static bool Supported { get; private set; }
	// Windows 11 22H2+ only.
	public static bool OsSupportsGlass { get; } =
		Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 22621
        && !SystemParameters.HighContrast // forced-colors = user wants system rendering, not ours
		&& Environment.GetEnvironmentVariable("MEDITOR_NO_GLASS") == null; // opt-out switch

	public static void Init(ResourceDictionary r)
	{
		Supported = OsSupportsGlass && AppSettings.Current.Glass;
		if (!Supported) return;

		// Translucent surface tokens so the backdrop shows through.
		SolidPassthrough("Shell", 0x9C08090E, r);
		SolidPassthrough("Bg", 0xB00D0E14, r);
		SolidPassthrough("Panel", 0x8C14151C, r);
		SolidPassthrough("Panel2", 0x9A1B1D27, r);
		SolidPassthrough("Field", 0xA009090D, r);
		SolidPassthrough("Control", 0x24FFFFFF, r);
		SolidPassthrough("ControlHover", 0x35FFFFFF, r);
		SolidPassthrough("ControlPressed", 0x48FFFFFF, r);
		SolidPassthrough("Line", 0x22FFFFFF, r);
		SolidPassthrough(SystemColors.ControlBrushKey, 0x8C14151C, r);

		// Popups (ComboBox dropdowns etc.) stay nearly opaque — a transparent
		// list over the backdrop is unreadable.
		SolidPassthrough("PopupBg", 0xF0181A24, r);
		Grad("GlassFill", new uint[] { 0x6A262838, 0x5A16171F, 0x6612131A }, r);
		Grad("GlassButton", new uint[] { 0x2EFFFFFF, 0x14FFFFFF }, r);
		Grad("GlassEdge", new uint[] { 0x80FFFFFF, 0x1EFFFFFF, 0x0CFFFFFF, 0x38FFFFFF }, r);
	}

	/// <summary>Asks DWM for the OS's transient-window backdrop behind the window
	/// (Windows 11 22H2+; silent no-op below) and extends the frame into the client area.</summary>
	public static void Backdrop(Window w)
	{
		if (!Supported || w.AllowsTransparency) return;
		try
		{
			var hwnd = new WindowInteropHelper(w).Handle;
			var src = HwndSource.FromHwnd(hwnd);
			if (src?.CompositionTarget is { } target)
				target.BackgroundColor = Colors.Transparent;
			var m = new Margins { L = -1, R = -1, T = -1, B = -1 };
			DwmExtendFrameIntoClientArea(hwnd, ref m);
			int dwmbtTransient = DWMSBT_TRANSIENTWINDOW;
			DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref dwmbtTransient, sizeof(int));
		}
		catch { }
	}

	private static void SolidPassthrough(object key, uint argb, ResourceDictionary r)
	{
		var c = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		if (r[key] is SolidColorBrush b && !b.IsFrozen) b.Color = c; // bindings track live
		else r[key] = new SolidColorBrush(c);
	}

	private static void Grad(object key, uint[] colors, ResourceDictionary r)
	{
		if (r[key] is not GradientBrush g || g.IsFrozen) return;
		for (int i = 0; i < Math.Min(colors.Length, g.GradientStops.Count); i++)
		{
			var argb = colors[i];
			g.GradientStops[i].Color = Color.FromArgb(
				(byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct Margins
	{
		public int L, R, T, B;
	}

	[DllImport("dwmapi.dll")]
	private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins m);

	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
	private const int DWMWA_SYSTEMBACKDROP_TYPE = 38; // Windows 11 22H2+ (silent no-op below)
	private const int DWMSBT_TRANSIENTWINDOW = 3;     // acrylic = real blur behind the window

	/// <summary>The glass card: a 70px translucent specular band overlays the top, the
	/// content sits on a translucent sheet behind a hairline gradient edge. Same recipe
	/// for every popup/panel.</summary>
	public static Border Card(UIElement child, Thickness padding)
	{
		var spec = new Border
		{
			CornerRadius = new CornerRadius(18, 18, 0, 0), Height = 70,
			VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
			Background = new LinearGradientBrush(Color.FromArgb(34, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90),
        };
		var sheet = new Border { Padding = padding, Child = child };
		var content = new Grid();
		content.Children.Add(spec);
		content.Children.Add(sheet);
		return new Border
		{
			CornerRadius = new CornerRadius(18),
			Background = new LinearGradientBrush(Color.FromArgb(244, 32, 34, 46), Color.FromArgb(246, 20, 21, 28), 90),
			BorderBrush = Ui.Res("GlassEdge"), BorderThickness = new Thickness(1),
			Effect = new DropShadowEffect { BlurRadius = 36, ShadowDepth = 8, Opacity = 0.6 },
            Child = content,
		};
	}
}
