/*
 * Builds the support entry points and turns a problem report or feedback into a plain-text message
 * delivered outside the app. HomeButton and ShowMenu open a two-item context menu whose entries
 * call ReportProblem or SendFeedback. Each of these shows a FormWindow and returns early if Ask is
 * false; otherwise it assembles the text with a StringBuilder and hands it to Deliver. Deliver
 * writes the text to a timestamped file under Documents and copies it to the clipboard. It then
 * loops on a choice dialog until the user leaves or a mailto or WhatsApp URI launches. A failed
 * save or clipboard copy only drops the wording that refers to it.
 */
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace MotionStudio;

/// <summary>
/// Customer support: lets a user report a problem (with their system details) or give
/// feedback. Reports are saved as text files on the PC, copied to the clipboard and
/// offered for sending by email or WhatsApp, pre-filled.
/// </summary>
internal static class Support
{
    public const string Email = "support@meditor-help.example";
    /// <summary>WhatsApp number in international format.</summary>
    public const string Phone = "+1 555 010 0199";
    /// <summary>
    /// Keeps only the digit characters of Phone, dropping spaces and the leading plus sign, which
    /// is the form the WhatsApp link takes.
    /// </summary>
    private static string PhoneDigits =>
        new string(Phone.Where(char.IsDigit).ToArray());
    /// <summary>
    /// This is recomputed on every access; the folder itself is created only when Deliver saves a
    /// report.
    /// </summary>
    private static string ReportsDir =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MEditor Support");

    /// <summary>A home-screen/sidebar button that opens the support menu.</summary>
    public static Button HomeButton(Window owner)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(Ui.Glyph("\uE95B", 14, new SolidColorBrush(Color.FromRgb(142, 168, 255))));
        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = "Customer Support", FontWeight = FontWeights.SemiBold, FontSize = 12.5 });
        text.Children.Add(new TextBlock { Text = "Fix something  ·  Feedback", Foreground = Ui.Res("FgDim"), FontSize = 11 });
        stack.Children.Add(text);
        var b = new Button
        {
            Content = stack,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            ToolTip = "Report a problem or tell us what you think"
        };
        // The lambda captures b, so the menu opens anchored to this button.
        b.Click += (_, _) => ShowMenu(b, owner);
        return b;
    }

    public static void ShowMenu(FrameworkElement anchor, Window owner)
    {
        // A fresh ContextMenu is built on every call and opened directly through IsOpen, so it
        // appears above the anchor on a normal click rather than needing a right-click.
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top
        };
        menu.Items.Add(MenuEntry("\uE90F", "Fix something", "Something broken or not working right", () => ReportProblem(owner)));
        menu.Items.Add(MenuEntry("\uE939", "Feedback", "Ideas, likes and dislikes", () => SendFeedback(owner)));
        menu.IsOpen = true;
    }

    /// <summary>
    /// The header shows the glyph beside a bold title and a dimmed subtitle; click is invoked with
    /// no arguments from the item's Click event.
    /// </summary>
    private static MenuItem MenuEntry(string glyph, string title, string sub, Action click)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        header.Children.Add(Ui.Glyph(glyph, 14, Ui.Res("Accent")));
        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = sub, Foreground = Ui.Res("FgDim"), FontSize = 11 });
        header.Children.Add(text);
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    // ---------------------------------------------------------------- reports

    public static void ReportProblem(Window owner, string? context = null)
    {
        // When the optional context argument is non-null it is added as its own Context line; an
        // empty string still adds the line.
        var w = new FormWindow("Fix something", "Tell us what went wrong and we'll look into it. The more detail, the faster it gets fixed.",
            "\uE90F", Color.FromRgb(0xFB, 0x71, 0x85), "Send report", 500);
        var what = w.AddField("What went wrong?", "", false, "e.g. The app freezes when I add Fractal Noise", 200);
        var steps = w.AddField("How can we make it happen? (optional)", "", true,
            "1. Open a project\n2. Add a text layer\n3. …", 4000);
        var email = w.AddField("Your email, if you'd like a reply (optional)", "", false, "you@example.com", 200);
        var includeInfo = w.AddCheck("Include system details (Windows version, memory, screen, MEditor version)", true);
        w.AddNote("Next you choose how to send it: email (" + Email + ") or WhatsApp (" + Phone + "). The report is filled in for you.");
        // The validator returns a message while the trimmed problem text is shorter than four
        // characters and null otherwise, so "ok" fails and "lags" passes.
        w.Validate = () => what.Text.Trim().Length < 4 ? "Describe the problem in a few words." : null;
        // Nothing is built, saved or sent when the form is dismissed.
        if (!w.Ask(owner)) return;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("MEditor problem report");
        sb.AppendLine(new string('=', 40));
        sb.AppendLine($"Problem: {what.Text.Trim()}");
        // Optional sections are appended only when their field still has text after trimming, and
        // each one is preceded by a blank line.
        if (steps.Text.Trim().Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Steps:");
            sb.AppendLine(steps.Text.Trim());
        }
        if (context != null) { sb.AppendLine(); sb.AppendLine($"Context: {context}"); }
        if (email.Text.Trim().Length > 0) { sb.AppendLine(); sb.AppendLine($"Reply to: {email.Text.Trim()}"); }
        // IsChecked is a nullable bool, so comparing it with true treats the indeterminate state
        // as unchecked.
        if (includeInfo.IsChecked == true)
        {
            sb.AppendLine();
            sb.Append(SystemInfo());
        }
        // The trimmed problem text also serves as the message subject.
        Deliver(owner, "Problem", what.Text.Trim(), sb.ToString());
    }

    public static void SendFeedback(Window owner)
    {
        var w = new FormWindow("Feedback", "What do you love, what's missing, what would make MEditor better?", "\uE939",
            Color.FromRgb(0x7C, 0x83, 0xFF), "Send feedback", 500);
        // AddStars returns a function rather than a value, so each call to rating() reads the
        // current star count; 0 means no rating was picked.
        var rating = w.AddStars("How do you like MEditor so far?", 0);
        var msg = w.AddField("Your feedback", "", true, "I'd love a…", 4000);
        var email = w.AddField("Your email, if you'd like a reply (optional)", "", false, "you@example.com", 200);
        // The form passes if a rating is picked or the message has at least three trimmed
        // characters.
        w.Validate = () => (msg.Text.Trim().Length < 3 && rating() == 0) ? "Pick a rating or write a few words." : null;
        if (!w.Ask(owner)) return;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("MEditor feedback");
        sb.AppendLine(new string('=', 40));
        // A rating of 3 gives three filled stars, two empty stars and then (3/5).
        if (rating() > 0) sb.AppendLine($"Rating: {new string('★', rating())}{new string('☆', 5 - rating())} ({rating()}/5)");
        if (msg.Text.Trim().Length > 0) { sb.AppendLine(); sb.AppendLine(msg.Text.Trim()); }
        if (email.Text.Trim().Length > 0) { sb.AppendLine(); sb.AppendLine($"Reply to: {email.Text.Trim()}"); }
        sb.AppendLine();
        // Feedback always ends with the app name, version and OS description; only problem reports
        // let the user leave out system details.
        sb.AppendLine($"{AppInfo.Name} {AppInfo.Version}  ·  {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");
        // The subject shows the rating when one was picked and otherwise falls back to the kind
        // name.
        string subject = rating() > 0 ? $"{rating()}/5 stars" : "Feedback";
        Deliver(owner, "Feedback", subject, sb.ToString());
    }

    /// <summary>Saves the report to Documents and offers to email/WhatsApp it, pre-filled.</summary>
    private static void Deliver(Window owner, string kind, string subject, string body)
    {
        // file stays null if any step of saving fails. That makes Show file do nothing, drops the
        // saved-copy note and leaves out the saved-on-PC line from the preview.
        string? file = null;
        try
        {
            System.IO.Directory.CreateDirectory(ReportsDir);
            // Time parts are joined with hyphens because colons are invalid in Windows file names.
            // Two reports of the same kind made in the same second get the same name, and the
            // later write replaces the earlier one.
            file = System.IO.Path.Combine(ReportsDir, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + kind + ".txt");
            System.IO.File.WriteAllText(file, body, System.Text.Encoding.UTF8);
        }
        catch { file = null; }
        bool onClipboard = true;
        // Clipboard success is tracked so that the dialog footnote and the fallback warnings
        // mention a clipboard copy only when it exists.
        try { Clipboard.SetText(body); } catch { onClipboard = false; }

        // Only the text passed in the URIs is shortened. Bodies over 1500 characters are cut to
        // the first 1500 plus an ellipsis line, while the file and the clipboard keep the full
        // body.
        string preview = body.Length > 1500 ? body.Substring(0, 1500) + "\n…" + (file != null ? "\n(Full report saved on my PC.)" : "") : body;
        // The loop shows the choice dialog again after Show file or a failed launch; it ends after
        // a successful launch or when any other choice is returned.
        while (true)
        {
            // The returned string is compared with the button ids below, and any id other than
            // email, whatsapp or folder ends the loop.
            string action = Dlg.Show(owner, DlgKind.Info, "Send your report",
                "Choose how to send it to MEditor support. The message is filled in for you, just press Send." +
                "\n\nEmail: " + Email + "\nWhatsApp: " + Phone,
                new[]
                {
                    new DlgButton("folder", "Show file", false, Secondary: true, Close: false),
                    new DlgButton("cancel", "Later", false, Secondary: false, Close: false),
                    new DlgButton("whatsapp", "WhatsApp", false, Secondary: false, Close: false),
                    new DlgButton("email", "Email", Default: true, Secondary: false, Close: false)
                }, "cancel", null,
                file != null ? "A copy is saved in Documents\\MEditor Support" + (onClipboard ? " and on your clipboard." : ".")
                : onClipboard ? "A copy is on your clipboard." : null);
            // Subject and body are percent-encoded with EscapeDataString, so spaces become %20 and
            // newlines %0A, which keeps the report intact inside the mailto query and the WhatsApp
            // text parameter.
            string? uri = action switch
            {
                "email" => $"mailto:{Email}?subject={Uri.EscapeDataString("[MEditor " + kind + "] " + subject)}&body={Uri.EscapeDataString(preview)}",
                "whatsapp" => "https://wa.me/" + PhoneDigits + "?text=" + Uri.EscapeDataString($"[MEditor {kind}] {subject}\n\n{preview}"),
                _ => null
            };
            if (action == "folder")
            {
                // Without a saved file there is nothing to reveal, so the dialog simply appears
                // again.
                if (file == null) continue;
                // explorer.exe with /select opens the folder with the report highlighted; the path
                // is quoted because the folder name and the timestamp contain spaces.
                try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); } catch { }
                continue;
            }
            if (uri == null) return;
            try
            {
                // UseShellExecute hands the URI to whatever handler is registered for its scheme.
                // If the start throws, the catch below shows a warning and the loop offers the
                // choices again.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                Dlg.Info(owner, "Thanks!", action == "email"
                    ? "Your email app is open with the report filled in. Just press Send."
                    : "WhatsApp is opening with the report filled in. Just press Send.");
            }
            catch
            {
                Dlg.Warning(owner, action == "email" ? "No email app found" : "Couldn't open WhatsApp",
                    action == "email"
                    ? (onClipboard ? "The report is on your clipboard. Paste it into an email to " : "Send the report by email to ") + Email + ", or try WhatsApp."
                    : (onClipboard ? "The report is on your clipboard. Paste it into WhatsApp to " : "Send the report on WhatsApp to ") + Phone + ", or try email.");
                continue;
            }
            // This is reached only after a successful launch and the thank-you message.
            break;
        }
    }

    /// <summary>
    /// Builds one line per fact; only the memory query is guarded, and a failure there just leaves
    /// out that line.
    /// </summary>
    private static string SystemInfo()
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine("System");
        s.AppendLine($"  App: {AppInfo.Name} {AppInfo.Version}");
        s.AppendLine($"  Windows: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        s.AppendLine($"  .NET: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        // Dividing by 2^30 converts bytes to binary gigabytes shown with at most one decimal; for
        // example, 17179869184 bytes prints 16 GB.
        try { s.AppendLine($"  Memory: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1.073741824e9:0.#} GB"); } catch { }
        s.AppendLine($"  CPU cores: {Environment.ProcessorCount}");
        // SystemParameters reports device-independent units, so a 1920-pixel-wide screen at 150%
        // scaling prints 1280, hence the scaled label.
        s.AppendLine($"  Screen: {SystemParameters.PrimaryScreenWidth:0} × {SystemParameters.PrimaryScreenHeight:0} (scaled)");
        s.AppendLine($"  AI model: {(AiModels.Installed ? "installed" : "not downloaded")}");
        s.AppendLine($"  Glass UI: {(Glass.Supported ? "on" : "off (needs Windows 11)")}");
        s.AppendLine($"  Language: {System.Globalization.CultureInfo.CurrentUICulture.Name}");
        return s.ToString();
    }
}
