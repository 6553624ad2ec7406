/*
 * Builds the start window shown before the editor: a fixed sidebar with new, open and demo
 * actions, Home and Learn navigation, a settings dialog and an optional ffmpeg status badge, plus
 * a right-hand area whose content is swapped whole by ShowHomeView or ShowLearnView. Every way of
 * starting work funnels into Pick, which stores a StartChoice in Result and then closes the
 * window, so the caller reads Result after the window closes and finds null if it closed without a
 * choice. The Home view rebuilds itself from scratch whenever its autosave or recent lists change.
 * The only state carried across rebuilds is the duration text box, which Duration() reads for
 * every new blank project.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace MotionStudio;

/// <summary>Welcome screen: create, open, recover or learn.</summary>
public class HomeWindow : Window
{
    /// <summary>
    /// Preset canvas size in pixels and frame rate. Name and Tag are display text only, while W and
    /// H also set the thumbnail shape and the ratio label in FormatCard.
    /// </summary>
    record Format(string Name, string Tag, int W, int H, double Fps);

    /// <summary>
    /// The order here is the order of the preset cards in the Home view. Each card yields a blank
    /// StartChoice from W, H and Fps plus the current duration box value.
    /// </summary>
    static readonly Format[] Formats = new[]
    {
        new Format("Full HD", "YouTube, presentations",     1920, 1080, 30),
        new Format("HD 720p", "Light and fast",             1280,  720, 30),
        new Format("4K UHD",  "High resolution",            3840, 2160, 30),
        new Format("Square",  "Instagram post",             1080, 1080, 30),
        new Format("Vertical","Reels, TikTok, Shorts",      1080, 1920, 30),
        new Format("Cinema",  "2.39 : 1 widescreen, 24 fps", 1920, 804, 24),
    };

    /// <summary>
    /// One entry is picked at random each time the Home view is built, so the tip also changes on
    /// every rebuild, not only at launch.
    /// </summary>
    static readonly string[] Tips =
    {
        "Drag any property name in the Inspector left or right to scrub its value. Hold Shift to go faster.",
        "Select several layers and press Ctrl+Shift+C to pre-compose them into one composition.",
        "Press F1 anywhere in the editor to see every keyboard shortcut.",
        "Animations like Pop In or Typewriter add real keyframes, so you can tweak them afterwards.",
        "Ctrl+Alt+S saves the current frame as a PNG with a transparent background.",
        "Turn on the checkerboard (Ctrl+Shift+B) to see which parts of your comp are transparent.",
        "J and K jump between keyframes; I and O jump to the selected layer's start and end.",
        "Double-click a layer name in the timeline to rename it.",
        "Drag layers right in the preview. Hold Shift to move along one axis only.",
        "Press F9 to turn keyframes into Easy Ease, or Ctrl+Alt+H for Hold keyframes.",
        "B and N set the work area. Playback loops there and export renders just that part.",
        "Put a shape above a layer and set the layer's Track matte to Alpha to cut it into that shape.",
    };

    /// <summary>
    /// Stays null unless Pick runs. Escape, the title-bar close button or any other close without a
    /// choice leaves it null.
    /// </summary>
    public StartChoice? Result { get; private set; }
    /// <summary>
    /// Null means ffmpeg availability is unknown, and no status badge is drawn. True or false
    /// selects the ready badge or the missing badge.
    /// </summary>
    private readonly bool? ffmpeg;
    private readonly Button navHome, navLearn;
    /// <summary>
    /// Right-hand column. Its Content is replaced whole on every view switch, so nothing built
    /// inside it survives a switch except what durationBox still references.
    /// </summary>
    private readonly ContentControl main = new();
    /// <summary>
    /// ffmpegFound feeds the sidebar badge. canCancel decides whether Escape may close the window
    /// without making a choice.
    /// </summary>
    public HomeWindow(bool? ffmpegFound, bool canCancel)
    {
        ffmpeg = ffmpegFound;
        Title = $"{AppInfo.Name} — Home";
        Icon = Ui.AppIcon;
        DarkChrome.Apply(this);
        Width = 1180; Height = 760; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Res("Bg"); Foreground = Ui.Res("Fg");
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        UseLayoutRounding = true;

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        // The brand, actions and nav panels are docked to the top in that order. The bottom stack
        // is added last, so it fills what remains, and its Bottom alignment pins it to the foot of
        // the sidebar.
        var side = new DockPanel { Margin = new Thickness(18, 22, 18, 18) };
        // brand
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 26) };
        brand.Children.Add(Ui.Logo(38));
        var brandText = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(new TextBlock { Text = AppInfo.Name, FontSize = 16, FontWeight = FontWeights.SemiBold });
        brandText.Children.Add(new TextBlock { Text = "Version " + AppInfo.Version, FontSize = 11, Foreground = Ui.Res("FgDim") });
        brand.Children.Add(brandText);
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);

        var actions = new StackPanel();
        // Settings are read once here, so this button's label and click use the defaults as they
        // were when the window opened. The Ctrl+N handler below re-reads them at key time instead.
        var settings = AppSettings.Current;
        actions.Children.Add(SideButton("\uE710", "New project", $"{settings.NewWidth} × {settings.NewHeight}, {settings.NewFps:0.##} fps  (Ctrl+N)", true, () =>
            Pick(new StartChoice { Kind = "blank", Width = settings.NewWidth, Height = settings.NewHeight, Fps = settings.NewFps, Duration = Duration() })));
        actions.Children.Add(SideButton("\uE8E5", "Open project…", "Open a .msproj file  (Ctrl+O)", false, OpenFile));
        actions.Children.Add(SideButton("\uE768", "Open demo project", "A small animated example to explore", false, () => Pick(new StartChoice { Kind = "demo" })));
        DockPanel.SetDock(actions, Dock.Top);
        side.Children.Add(actions);

        var nav = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
        nav.Children.Add(new TextBlock { Text = "BROWSE", Style = Ui.St("Caption"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(6, 0, 0, 6) });
        // Only Home and Learn are kept as fields because SetNav highlights exactly those two.
        // Settings opens a modal dialog and never becomes the active item.
        navHome = NavButton("\uE80F", "Home", ShowHomeView); navLearn = NavButton("\uE7BE", "Learn", ShowLearnView);
        nav.Children.Add(navHome); nav.Children.Add(navLearn);
        nav.Children.Add(NavButton("\uE713", "Settings", () => { new SettingsWindow(this).ShowDialog(); }));
        DockPanel.SetDock(nav, Dock.Top);
        side.Children.Add(nav);

        var bottom = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        bottom.Children.Add(Support.HomeButton(this));
        // The badge appears only when availability is known. Both its tint and its icon colour
        // switch on the same flag, so the ready and missing states stay visually consistent.
        if (ffmpeg is not null)
        {
            var status = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7, 10, 7),
                Background = new SolidColorBrush(ffmpeg.Value ? Color.FromArgb(35, 52, 211, 153) : Color.FromArgb(35, 251, 191, 36)),
                ToolTip = ffmpeg.Value ? "Video import and MP4 export are available." : "Install it to import videos and export MP4:  winget install Gyan.FFmpeg"
            };
            var si = new StackPanel { Orientation = Orientation.Horizontal };
            si.Children.Add(Ui.Glyph(ffmpeg.Value ? "\uE73E" : "\uE7BA", 12, new SolidColorBrush(ffmpeg.Value ? Color.FromRgb(52, 211, 153) : Color.FromRgb(251, 191, 36))));
            si.Children.Add(new TextBlock { Text = ffmpeg.Value ? "ffmpeg ready" : "ffmpeg not found", Margin = new Thickness(8, 0, 0, 0), FontSize = 12 });
            status.Child = si;
            bottom.Children.Add(status);
        }
        // Added last and with no Dock value, so under the DockPanel's default last-child fill it
        // takes all remaining height.
        side.Children.Add(bottom);

        root.Children.Add(new Border
        {
            Background = Ui.Res("Panel"),
            BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = side
        });
        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        Content = root;

        // Must run after main is in the tree and before any key press, because it also creates
        // durationBox, which Duration() reads.
        ShowHomeView();

        // A preview handler sees keys before child controls do. It returns early while any TextBox
        // has focus, so Ctrl+N or Ctrl+O typed in the duration or custom-size boxes is left to the
        // box.
        PreviewKeyDown += (_, e) =>
        {
            if (Keyboard.FocusedElement is TextBox) return;
            // Modifiers must equal Control exactly, so combinations such as Ctrl+Shift+N do not
            // start a project.
            if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
            { var d = AppSettings.Current; Pick(new StartChoice { Kind = "blank", Width = d.NewWidth, Height = d.NewHeight, Fps = d.NewFps, Duration = Duration() }); e.Handled = true; }
            else if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control) { OpenFile(); e.Handled = true; }
            else if (e.Key == Key.Escape && canCancel) { Close(); e.Handled = true; }
        };
        // The window starts fully transparent and fades to opaque over 220 ms once loaded. The
        // update check is also deferred to Loaded, so it starts only after the window is shown.
        Opacity = 0;
        Loaded += (_, _) =>
        {
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            Updates.CheckInBackground(this);
        };
        // Runs last so the scaling sees the width, height and minimum sizes set above.
        AppSettings.ScaleWindow(this);
    }

    /// <summary>
    /// Returns the duration box value in seconds. The text is parsed with the invariant culture, so
    /// a period is the decimal separator; the value must be above zero and is capped at 3600. For
    /// example, 45.5 gives 45.5, 5000 gives 3600, and 0 or unparsable text such as 1,5 gives the
    /// fallback of 10.
    /// </summary>
    double Duration()
    {
        return durationBox is not null && double.TryParse(durationBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? Math.Min(d, 3600) : 10;
    }
    /// <summary>
    /// Created in ShowHomeView and replaced on each rebuild, with the previous text carried
    /// forward. While the Learn view is shown, it still holds the last Home box, so the typed
    /// duration survives switching views.
    /// </summary>
    TextBox? durationBox;

    /// <summary>
    /// The single exit for every start action. Result must be set before Close, so that the caller
    /// sees it when the window returns.
    /// </summary>
    void Pick(StartChoice c) { Result = c; Close(); }
    /// <summary>
    /// A cancelled dialog returns false or null, which leaves the window open with no choice made.
    /// </summary>
    void OpenFile()
    {
        var dlg = new OpenFileDialog { Filter = "MEditor project|*.msproj" };
        if (dlg.ShowDialog(this) == true) Pick(new StartChoice { Kind = "open", Path = dlg.FileName });
    }

    /// <summary>
    /// Builds a sidebar button from an icon-font glyph and a label. When accent is false, the
    /// application's default Button style is looked up by type, so both branches assign a complete
    /// style.
    /// </summary>
    static Button SideButton(string glyph, string text, string tip, bool accent, Action click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(10, 0, 0, 0), FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal });
        var b = new Button
        {
            Style = accent ? Ui.St("AccentButton") : (Style)Application.Current.FindResource(typeof(Button)),
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 0, 0, 8), ToolTip = tip
        };
        b.Click += (_, _) => click();
        return b;
    }
    /// <summary>
    /// Like SideButton but uses the list-button style and no tooltip. Its background and foreground
    /// are later overridden by SetNav.
    /// </summary>
    static Button NavButton(string glyph, string text, Action click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(10, 0, 0, 0) });
        var b = new Button { Style = Ui.St("ListButton"), Content = content, Padding = new Thickness(10, 7, 10, 7) };
        b.Click += (_, _) => click();
        return b;
    }
    /// <summary>
    /// The active button gets the control background and full foreground; the other gets a
    /// transparent background and dimmed text. It is called first in each view builder, so the
    /// highlight matches the view being shown.
    /// </summary>
    void SetNav(Button active)
    {
        foreach (var b in new[] { navHome, navLearn })
        {
            b.Background = b == active ? Ui.Res("Control") : Brushes.Transparent;
            b.Foreground = b == active ? Ui.Res("Fg") : Ui.Res("FgDim");
        }
    }

    // --- HOME -----------------------------------------------------------

    static TextBlock Caption(string text) => new() { Text = text, Style = Ui.St("Caption"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 28, 0, 10) };

    /// <summary>
    /// Wraps content in a clickable tile. The width defaults to NaN, which WPF treats as automatic
    /// sizing. On hover the tile lifts 3 px and its border switches to the accent brush; on leave
    /// it animates back to 0. Each animation gives only a target value, so it starts from the
    /// current offset, and a quick enter-and-leave does not jump.
    /// </summary>
    static Border Card(UIElement content, Action click, double width = double.NaN, string? tip = null)
    {
        var card = new Border
        {
            Width = width, Background = Ui.Res("Panel2"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(12),
            Cursor = Cursors.Hand, Child = content, ToolTip = tip
        };
        var tt = new TranslateTransform();
        card.RenderTransform = tt;
        card.MouseEnter += (_, _) =>
        {
            card.BorderBrush = Ui.Res("Accent");
            tt.BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(-3, TimeSpan.FromMilliseconds(120)));
        };
        card.MouseLeave += (_, _) =>
        {
            card.BorderBrush = Ui.Res("Line");
            tt.BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(120)));
        };
        // A Border has no Click event, so the action fires on left-button release over the tile.
        card.MouseLeftButtonUp += (_, _) => click();
        return card;
    }

    /// <summary>
    /// Rebuilds the entire Home view and swaps it into main. It runs at startup, from the Home nav
    /// button, and after an autosave is discarded or a recent entry is removed, which is how those
    /// lists refresh.
    /// </summary>
    void ShowHomeView()
    {
        SetNav(navHome);
        var view = new StackPanel { Margin = new Thickness(40, 34, 40, 34) };
        var hour = DateTime.Now.Hour;
        // Hours 0–4 give Working late, 5–11 Good morning, 12–17 Good afternoon, and 18–23 Good
        // evening, all by local time.
        var greet = hour < 5 ? "Working late" : hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
        view.Children.Add(new TextBlock { Text = greet, FontSize = 28, FontWeight = FontWeights.SemiBold });
        view.Children.Add(new TextBlock { Text = "Start something new, or pick up where you left off.", Foreground = Ui.Res("FgDim"), FontSize = 14, Margin = new Thickness(0, 4, 0, 0) });

        var newHead = new DockPanel { Margin = new Thickness(0, 28, 0, 10) };
        var durBox = new StackPanel { Orientation = Orientation.Horizontal };
        durBox.Children.Add(new TextBlock { Text = "Duration", Foreground = Ui.Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // Keeps any text the user already typed when the view is rebuilt. Only on the first build
        // does the text come from the saved default duration, formatted with up to two decimals.
        durationBox = new TextBox { Text = durationBox?.Text ?? AppSettings.Current.NewDuration.ToString("0.##", CultureInfo.InvariantCulture), Width = 60 };
        durBox.Children.Add(durationBox);
        durBox.Children.Add(new TextBlock { Text = "sec", Foreground = Ui.Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        DockPanel.SetDock(durBox, Dock.Right);
        newHead.Children.Add(durBox);
        newHead.Children.Add(new TextBlock { Text = "NEW PROJECT", Style = Ui.St("Caption"), HorizontalAlignment = HorizontalAlignment.Left });
        view.Children.Add(newHead);

        var formats = new WrapPanel();
        // foreach declares a fresh f on each pass, so every lambda builds its own preset.
        // Duration() is evaluated at click time, so the box text at that moment is what counts.
        foreach (var f in Formats) formats.Children.Add(Card(FormatCard(f), () => Pick(new StartChoice { Kind = "blank", Width = f.W, Height = f.H, Fps = f.Fps, Duration = Duration() }), 176, $"{f.Name}: {f.W} × {f.H}, {f.Fps} fps"));
        formats.Children.Add(CustomCard());
        view.Children.Add(formats);

        // The recovery section is drawn only when at least one autosave exists, and at most the
        // first five are listed.
        var autosaves = ProjectFiles.ListAutoSaves();
        if (autosaves.Count > 0)
        {
            view.Children.Add(Caption("RECOVER UNSAVED WORK"));
            var recover = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(6), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(90, 251, 191, 36)), Background = new SolidColorBrush(Color.FromArgb(22, 251, 191, 36)) };
            var list = new StackPanel();
            foreach (var (path, source, save) in autosaves.Take(5))
            {
                var row = new DockPanel();
                var trash = new Button { Style = Ui.St("IconButton"), Content = Ui.Glyph("\uE74D", 11), ToolTip = "Discard this recovered work" };
                trash.Click += (_, _) =>
                {
                    // The autosave is deleted only after confirmation. The view is then rebuilt so
                    // the row disappears, along with the whole section if it was the last one.
                    if (Dlg.Confirm(this, "Discard recovered work?", "This unsaved work will be deleted for good.", "Discard", true))
                    { ProjectFiles.DeleteAutoSave(path); ShowHomeView(); }
                };
                DockPanel.SetDock(trash, Dock.Right); row.Children.Add(trash);
                row.Children.Add(new TextBlock { Text = Ago(save), Foreground = Ui.Res("FgDim"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0) });
                // row.Children[^1] is the time stamp just added. Because it is docked Right after
                // the trash button, it sits immediately to the left of the trash.
                DockPanel.SetDock(row.Children[^1], Dock.Right);
                var keyIcon = Ui.Glyph("\uE81C", 16, Ui.Res("Key"));
                keyIcon.Margin = new Thickness(4, 0, 12, 0);
                DockPanel.SetDock(keyIcon, Dock.Left);
                row.Children.Add(keyIcon);
                var txt = new StackPanel();
                // An autosave with no source file is labelled Untitled project; otherwise only the
                // source file name without its extension is shown.
                txt.Children.Add(new TextBlock { Text = source is not null ? Path.GetFileNameWithoutExtension(source) : "Untitled project", FontWeight = FontWeights.SemiBold });
                txt.Children.Add(new TextBlock { Text = "Auto-saved changes that were never saved · click to recover", Foreground = Ui.Res("FgDim"), FontSize = 11 });
                row.Children.Add(txt);
                var btn = new Button { Style = Ui.St("ListButton"), Content = row, Padding = new Thickness(8, 6, 4, 6) };
                // The recover choice carries the autosave's own path, not the source project path.
                btn.Click += (_, _) => Pick(new StartChoice { Kind = "recover", Path = path });
                list.Children.Add(btn);
            }
            recover.Child = list;
            view.Children.Add(recover);
        }

        view.Children.Add(Caption("RECENT PROJECTS"));
        // An empty list shows a placeholder box instead of rows.
        var recent = RecentProjects.Load();
        if (recent.Count == 0)
            view.Children.Add(new Border { BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(18),
                                           Child = new TextBlock { Text = "No recent projects yet. Projects you open or save will show up here.", Foreground = Ui.Res("FgDim") } });
        else
        {
            var list = new Border { Background = Ui.Res("Panel"), CornerRadius = new CornerRadius(10), Padding = new Thickness(6) };
            var rows = new StackPanel();
            foreach (var p in recent) rows.Children.Add(RecentRow(p));
            list.Child = rows;
            view.Children.Add(list);
        }

        var tip = Tips[new Random().Next(Tips.Length)];
        var tipIcon = Ui.Glyph("\uEA80", 16, Ui.Res("Key"));
        tipIcon.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(tipIcon, Dock.Left);
        var tipCard = new Border
        {
            Margin = new Thickness(0, 26, 0, 0), Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(10),
            Background = new LinearGradientBrush(Color.FromArgb(45, 91, 140, 255), Color.FromArgb(25, 236, 72, 153), 0),
            Child = new DockPanel
            {
                Children =
                {
                    tipIcon,
                    new TextBlock { Text = "Tip:  " + tip, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
                }
            }
        };
        view.Children.Add(tipCard);

        // Wrapped in a scroll viewer because the content can grow taller than the window, with up
        // to five autosaves plus the recent list and the tip.
        main.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = view };
    }

    /// <summary>
    /// Fits the format into a thumbnail box of at most 150 by 84, keeping the aspect ratio. For
    /// 1920×1080, min(150/1920, 84/1080) gives 0.0778 and a 149×84 box. For 1080×1920, 84/1920
    /// gives 0.04375 and a 47×84 box. For 1920×804, 150/1920 gives 0.078 and a 150×63 box, centred
    /// in a row that is 92 high.
    /// </summary>
    static UIElement FormatCard(Format f)
    {
        var panel = new StackPanel();
        var box = 150.0;
        var scale = Math.Min(box / f.W, 84.0 / f.H);
        var thumb = new Border
        {
            Width = f.W * scale, Height = f.H * scale,
            CornerRadius = new CornerRadius(4),
            Background = new LinearGradientBrush(Color.FromRgb(42, 58, 107), Color.FromRgb(91, 42, 94), 35),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = Ratio(f.W, f.H) ?? "", Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        panel.Children.Add(new Grid { Height = 92, Children = { thumb } });
        panel.Children.Add(new TextBlock { Text = f.Name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(new TextBlock { Text = $"{f.W} × {f.H} · {f.Fps:0} fps", Foreground = Ui.Res("FgDim"), FontSize = 11.5 });
        panel.Children.Add(new TextBlock { Text = f.Tag, Foreground = Ui.Res("FgDim"), FontSize = 11, Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis });
        return panel;
    }

    /// <summary>
    /// Ratios within 0.02 of 2.39 get the cinema label; for example, 1920/804 is 2.388. Other sizes
    /// are reduced by their greatest common divisor: 1920×1080 has a gcd of 120 and gives 16 : 9,
    /// 1080×1920 gives 9 : 16, and 1080×1080 gives 1 : 1.
    /// </summary>
    static string? Ratio(int w, int h)
    {
        if (Math.Abs(w / (double)h - 2.39) < 0.02) return "2.39 : 1";
        int gcd(int a, int b) => b == 0 ? a : gcd(b, a % b);
        var g = gcd(w, h); return $"{w / g} : {h / g}";
    }

    /// <summary>
    /// The input boxes start at 1920×1080 and 30 fps regardless of the saved defaults, and they are
    /// recreated, losing their text, on every Home rebuild.
    /// </summary>
    Border CustomCard()
    {
        var wBox = new TextBox { Text = "1920", Width = 64 };
        var hBox = new TextBox { Text = "1080", Width = 64 };
        var fpsBox = new TextBox { Text = "30", Width = 44 };
        var panel = new StackPanel();
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Height = 30, Children =
        {
            Ui.Glyph("\uE710", 12, Ui.Res("Accent")),
            new TextBlock { Text = "Custom", FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
        } });
        var size = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Children =
        {
            wBox, new TextBlock { Text = "×", Foreground = Ui.Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) }, hBox
        } };
        panel.Children.Add(size);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Children =
        {
            fpsBox, new TextBlock { Text = "fps", Foreground = Ui.Res("FgDim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) }
        } });
        var create = new Button { Content = "Create", Style = Ui.St("AccentButton"), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        create.Click += (_, _) =>
        {
            // Width and height are parsed as integers with the current culture; fps is parsed with
            // the invariant culture. Accepted sizes are rounded down to even numbers, so 1921
            // becomes 1920 and 17 becomes 16. Anything out of range or unparsable shows a warning
            // and keeps the window open.
            if (int.TryParse(wBox.Text, out var w) && int.TryParse(hBox.Text, out var h) && double.TryParse(fpsBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var fps)
                && w >= 16 && h >= 16 && w <= 8192 && h <= 8192 && fps >= 1 && fps <= 120)
                Pick(new StartChoice { Kind = "blank", Width = w - w % 2, Height = h - h % 2, Fps = fps, Duration = Duration() });
            else Dlg.Warning(this, "Check the size", "Width and height must be 16–8192 pixels and the frame rate 1–120.");
        };
        panel.Children.Add(create);
        // A plain Border rather than Card, so it has no hover lift and no whole-tile click, which
        // lets the text boxes take input; only the Create button starts a project.
        return new Border { Width = 176, Background = Ui.Res("Panel2"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
                           CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(12), Child = panel };
    }

    /// <summary>
    /// Builds one clickable recent-project row: a remove button and a time stamp on the right, a
    /// thumbnail or glyph on the left, and the name and folder in the middle.
    /// </summary>
    UIElement RecentRow(string path)
    {
        // Existence is checked once at build time for the dim look and label. The click handler
        // checks again because the file may disappear while the window is open.
        var exists = File.Exists(path);
        var row = new DockPanel();
        var remove = new Button { Style = Ui.St("IconButton"), Content = Ui.Glyph("\uE711", 9), ToolTip = "Remove from this list (the file is not deleted)" };
        // Removing an entry only drops it from the list; the view is rebuilt so the row goes away.
        remove.Click += (_, _) => { RecentProjects.Remove(path); ShowHomeView(); };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        var stamp = new TextBlock { Text = exists ? Ago(File.GetLastWriteTime(path)) : "missing", Foreground = Ui.Res("FgDim"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0) };
        DockPanel.SetDock(stamp, Dock.Right);
        row.Children.Add(stamp);
        FrameworkElement icon = Ui.Glyph("\uE8A5", 16, Ui.Res("Accent"));
        // A saved thumbnail beside the project replaces the glyph. If it is missing, the glyph is
        // widened to 72 so the text column lines up with rows that have thumbnails.
        var thumbPath = ProjectFiles.ThumbPath(path);
        if (File.Exists(thumbPath))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(thumbPath);
                // OnLoad reads the whole file during EndInit so the file is not held open
                // afterwards, and IgnoreImageCache makes a thumbnail rewritten at the same path
                // load fresh.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                icon = new Border { Width = 72, Height = 42, CornerRadius = new CornerRadius(5),
                    Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill },
                    BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1) };
            }
            catch { }
        }
        else icon.Width = 72;
        icon.Margin = new Thickness(2, 0, 14, 0);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = Path.GetFileNameWithoutExtension(path), FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = Path.GetDirectoryName(path) ?? "", Foreground = Ui.Res("FgDim"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
        row.Children.Add(text);
        var btn = new Button { Style = Ui.St("ListButton"), Content = row, Padding = new Thickness(8, 6, 4, 6), Opacity = exists ? 1 : 0.5,
                               ToolTip = exists ? path : "File not found: " + path };
        btn.Click += (_, _) =>
        {
            // For a file that has vanished, it offers to drop the entry instead of opening it and
            // returns in either case, so Pick never receives a missing path.
            if (!File.Exists(path)) { if (Dlg.Confirm(this, "Project not found", "That file no longer exists. Remove it from the recent list?", "Remove", false)) { RecentProjects.Remove(path); ShowHomeView(); } return; }
            Pick(new StartChoice { Kind = "open", Path = path });
        };
        return btn;
    }

    /// <summary>
    /// Turns a past time into a short relative label. For example, 30 seconds gives just now, 90
    /// minutes gives 1 h ago, 30 hours gives yesterday, and 3.9 days gives 3 days ago. A time in
    /// the future has a negative span and also reads just now.
    /// </summary>
    static string Ago(DateTime t)
    {
        var span = DateTime.Now - t;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} h ago";
        if (span.TotalDays < 2) return "yesterday";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays} days ago";
        // Seven days or more fall back to the date, with the month abbreviated in the current
        // culture.
        return t.ToString("d MMM yyyy");
    }

    // --- LEARN ----------------------------------------------------------

    void ShowLearnView()
    {
        // Builds the static Learn page and swaps it into main. Unlike the Home view, it has no
        // data source and looks the same on every call.
        SetNav(navLearn);
        var view = new StackPanel { Margin = new Thickness(40, 34, 40, 34) };
        view.Children.Add(new TextBlock { Text = "Learn the basics", FontSize = 28, FontWeight = FontWeights.SemiBold });
        view.Children.Add(new TextBlock { Text = "Six things that get you from blank canvas to finished video.", Foreground = Ui.Res("FgDim"), FontSize = 14, Margin = new Thickness(0, 4, 0, 18) });

        // Each step has an icon-font glyph, a title, body text and an ARGB hex colour used for its
        // icon tile.
        var steps = new (string Icon, string Title, string Body, string Hex)[]
        {
            ("\uE710", "Add layers", "Use the toolbar: Solid, Ellipse, Text, Gradient, Star, or import a picture (Ctrl+P) or video (Ctrl+I). The top layer in the timeline is drawn in front.", "#FF5B8CFF"),
            ("\uE81C", "Animate with keyframes", "Move the playhead, then click ◇ next to a property to set a keyframe. Change the value at another time and the motion is filled in between.", "#FFFBBF24"),
            ("\uE945", "One-click animations", "Pick Fade In, Pop In, Typewriter and more from the Animate menu or the Animations list. They add normal keyframes you can still edit.", "#FF2DD4BF"),
            ("\uE790", "Effects & presets", "Effects are grouped by category on the left. Stack them, reorder them, animate their settings, or apply a whole look with a preset.", "#FFF472B6"),
            ("\uE8B9", "Compositions", "Select layers and press Ctrl+Shift+C to group them. Double-click the group to edit inside it; the breadcrumb takes you back.", "#FF22D3EE"),
            ("\uE896", "Export", "Ctrl+E renders an MP4 (needs ffmpeg). Ctrl+Shift+E renders a PNG sequence, and Ctrl+Alt+S saves just the current frame.", "#FFA3E635"),
        };
        var grid = new WrapPanel();
        foreach (var (icon, title, body, hex) in steps)
        {
            // The opaque hex colour draws the glyph, and the same RGB at alpha 45 tints the tile
            // behind it.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var card = new StackPanel
            {
                Children =
                {
                    new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left,
                                 Background = new SolidColorBrush(Color.FromArgb(45, color.R, color.G, color.B)),
                                 Child = Ui.Glyph(icon, 16, new SolidColorBrush(color)) },
                    new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(0, 12, 0, 4) },
                    new TextBlock { Text = body, Foreground = Ui.Res("FgDim"), TextWrapping = TextWrapping.Wrap, LineHeight = 19 }
                }
            };
            grid.Children.Add(new Border
            {
                Width = 270, MinHeight = 180, Background = Ui.Res("Panel2"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(16), Child = card
            });
        }
        view.Children.Add(grid);
        var btn = new Button { Content = "Open the demo project", Style = Ui.St("AccentButton"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 8, 0, 0) };
        btn.Click += (_, _) => Pick(new StartChoice { Kind = "demo" });
        view.Children.Add(btn);
        main.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = view };
    }
}

/// <summary>What the Home screen chose: "blank" (a new project of the given size), "open" or
/// "recover" (the file at Path); anything else opens the demo project.</summary>
public class StartChoice
{
    /// <summary>
    /// Defaults to demo, so a StartChoice built with only Kind set to demo needs nothing else. The
    /// size, fps and duration defaults apply when a blank choice leaves them unset.
    /// </summary>
    public string Kind { get; set; } = "demo";
    public string? Path { get; set; }
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public double Fps { get; set; } = 30;
    public double Duration { get; set; } = 10;
}
