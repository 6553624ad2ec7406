/*
 * Builds and runs modal message dialogs entirely in code. Show assembles a borderless, transparent
 * window holding an icon tile in the kind's colour, the title and message, an optional preview
 * image and hint, and a button row. It then blocks in ShowDialog and returns the Id recorded by
 * whichever button, corner close or Esc acted last. The answer lives in one local captured by
 * every click and key handler. Confirm, Info, Warning and Error only choose a kind and a fixed
 * button set before calling Show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MotionStudio;

/// <summary>A dialog button: its answer id and text; Default is the accented one Enter presses,
/// Secondary sits apart on the left, Close shows as the × in the corner.</summary>
public record DlgButton(string Id, string Text, bool Default = false, bool Secondary = false, bool Close = false);

/// <summary>Message boxes in the glass look of <see cref="FormWindow"/>: a glyph and colour for the kind,
/// the message, an optional preview picture and hint line, and the buttons.</summary>
public static class Dlg
{
    /// <summary>Shows the dialog and returns the Id of the button pressed, or cancelId on Esc or close.</summary>
    public static string Show(Window owner, DlgKind kind, string title, string message, DlgButton[] buttons,
                              string cancelId, ImageSource? preview = null, string? hint = null)
    {
        // Each kind maps to a glyph and an accent colour; any kind without its own arm, Info
        // included, takes the last arm.
        var (glyph, color) = kind switch
        {
            DlgKind.Question => ("\uE9CE", Color.FromRgb(167, 139, 250)),
            DlgKind.Warning => ("\uE7BA", Color.FromRgb(251, 191, 36)),
            DlgKind.Error => ("\uEA39", Color.FromRgb(251, 113, 133)),
            DlgKind.Save => ("\uE74E", Color.FromRgb(124, 131, 255)),
            _ => ("\uE946", Color.FromRgb(96, 165, 250)),
        };
        // Starts as cancelId, so closing the window without a button or Esc still reports the
        // cancel answer.
        string answer = cancelId;
        // With no chrome and a transparent background, the glass card is all that shows;
        // SizeToContent lets the fixed-width card set the window's size.
        var win = new Window
        {
            Title = title, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, SizeToContent = SizeToContent.WidthAndHeight,
            FontFamily = new FontFamily("Segoe UI"), FontSize = 13, Foreground = Ui.Res("Fg"), UseLayoutRounding = true,
        };

        // The tile uses the kind's colour at alpha 40 for its fill and 90 for its border, behind
        // the glyph drawn at full opacity.
        var tile = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(90, color.R, color.G, color.B)), BorderThickness = new Thickness(1),
            Child = Ui.Glyph(glyph, 18, new SolidColorBrush(color)),
        };
        var text = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = message, Foreground = Ui.Res("FgDim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), LineHeight = 19 });
        var head = new DockPanel();
        DockPanel.SetDock(tile, Dock.Left);
        head.Children.Add(tile);
        // Close buttons become × icons docked right in the header; they go in before the text
        // because a DockPanel stretches its last child over the space left.
        foreach (var b in buttons.Where(b => b.Close))
        {
            var x = new Button { Style = Ui.St("IconButton"), Content = Ui.Glyph("\uE711", 10), ToolTip = b.Text, VerticalAlignment = VerticalAlignment.Top };
            x.Click += (_, _) => { answer = b.Id; win.Close(); };
            DockPanel.SetDock(x, Dock.Right);
            head.Children.Add(x);
        }
        // Added last so it fills the space between the tile and any × button.
        head.Children.Add(text);

        var body = new StackPanel();
        body.Children.Add(head);
        if (preview != null)
            body.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8), ClipToBounds = true, Margin = new Thickness(0, 16, 0, 0),
                BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Image { Source = preview, MaxWidth = 420, MaxHeight = 240, Stretch = Stretch.Uniform },
            });
        if (hint != null)
            body.Children.Add(new TextBlock { Text = hint, Foreground = Ui.Res("FgDim"), FontSize = 11.5, Opacity = 0.85, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });

        var row = new DockPanel { Margin = new Thickness(0, 20, 0, 0), LastChildFill = false };
        // Reversed because right-docked children stack inward from the right edge: for [Cancel,
        // OK], OK goes in first and ends up rightmost, so the row reads in the given order.
        foreach (var b in buttons.Where(b => !b.Close).Reverse())
        {
            // IsDefault makes Enter press this button; the default one also gets the accented
            // style.
            var btn = new Button { Content = b.Text, MinWidth = 92, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(8, 0, 0, 0), IsDefault = b.Default };
            if (b.Default) { btn.Style = Ui.St("GlowButton"); btn.FontWeight = FontWeights.SemiBold; }
            btn.Click += (_, _) => { answer = b.Id; win.Close(); };
            // Secondary buttons dock left, apart from the main group, with their gap moved to
            // their right side.
            DockPanel.SetDock(btn, b.Secondary ? Dock.Left : Dock.Right);
            if (b.Secondary) btn.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(btn);
        }
        body.Children.Add(row);

        var card = Glass.Card(body, new Thickness(22, 22, 22, 18));
        // The 24-pixel margin leaves transparent room around the card inside the window.
        card.Width = 470; card.Margin = new Thickness(24);
        win.Content = card;
        // Pressing anywhere but a button drags the window; DragMove throws
        // InvalidOperationException when the left button is not down, and the catch swallows that.
        win.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is not Button) try { win.DragMove(); } catch { } };
        // Handled in the preview phase so Esc is seen before any focused control takes it; Esc
        // always reports cancelId.
        win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { answer = cancelId; win.Close(); e.Handled = true; } };
        // WPF throws when Owner is set to a window that has never been shown, so an unloaded owner
        // falls back to centring on the screen.
        if (owner != null && owner.IsLoaded) { win.Owner = owner; win.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog blocks until a handler above closes the window, so answer is final when
        // returned.
        win.ShowDialog();
        return answer;
    }

    /// <summary>Asks OK or Cancel; true when okText was pressed. danger marks a destructive action.</summary>
    public static bool Confirm(Window owner, string title, string message, string okText, bool danger = false) =>
        Show(owner, danger ? DlgKind.Warning : DlgKind.Question, title, message,
             [new DlgButton("cancel", "Cancel"), new DlgButton("ok", okText, true)], "cancel") == "ok";

    /// <summary>
    /// Info, Warning and Error show one OK button that is both the default and the cancel answer,
    /// so every way of closing gives the same result.
    /// </summary>
    public static void Info(Window owner, string title, string message) => Tell(owner, DlgKind.Info, title, message);
    public static void Warning(Window owner, string title, string message) => Tell(owner, DlgKind.Warning, title, message);
    public static void Error(Window owner, string title, string message) => Tell(owner, DlgKind.Error, title, message);

    /// <summary>
    /// The returned Id is ignored, since only one answer is possible.
    /// </summary>
    static void Tell(Window owner, DlgKind kind, string title, string message) =>
        Show(owner, kind, title, message, [new DlgButton("ok", "OK", true)], "ok");
}
