/*
 * Builds and shows the modal About dialog, along with the helpers it uses. BuildAboutWindow
 * assembles the dialog in code as stacked cards: a header, a details table, an update check,
 * contact actions and a footer. Its buttons are wired to OpenUrl, CopyText, MailTo and BugDetails.
 * The update check runs FetchUpdate, which passes the JSON to ReadUpdate, and its result is held
 * in a local variable that both update buttons' handlers capture. The file also holds small
 * handlers for About, Undo, Redo and the log pane toggle.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Cytaren.Formats;
using Cytaren.Ops;

namespace ScaleCut.App;

public partial class StudioWindow
{
    /// <summary>「情報」ウィンドウ: アプリの紹介・作者・バージョン・更新確認・お問い合わせを持つ。</summary>
    Window BuildAboutWindow()
    {
        // Every section below is appended to this one stack in turn, so the order of the Add calls
        // is the top-to-bottom order on screen.
        var w = new StackPanel { Width = 460 };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        // The header is a rounded accent tile holding an icon glyph, followed by a stack with the
        // title and the version.
        head.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(11),
            Background = Th.B("Accent"),
            Child = new TextBlock { Text = "\uE8C6", FontFamily = Icons, FontSize = 24, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        var names = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock { Text = "Scale & Cut Studio", Style = St("Title") });
        names.Children.Add(new TextBlock { Text = "Version " + AppVersion, Style = St("Muted"), FontSize = 12.5 });
        head.Children.Add(names);
        w.Children.Add(head);

        w.Children.Add(new TextBlock
        {
            Text = "Scales Bambu Studio projects, cuts oversized models into plate-sized pieces or even tiles with pins, keys or screw joints and color-matched seams, and packs them onto plates.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Th.B("InkSoft"),
            Margin = new Thickness(0, 0, 0, 14)
        });

        // 作成者・バージョン・発行日・エンジン・実行環境の表。
        var grid = new Grid();
        // The label column is fixed at 110 units and the value column takes the rest of the
        // 460-unit width, so long values such as the runtime string wrap instead of widening the
        // dialog.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each inner array is a label/value pair; the runtime value joins the framework
        // description with the process architecture in lower case, for example "x64".
        string[][] rows =
        {
            new[] { "Created by", "Alex Morgan" },
            new[] { "Version", AppVersion },
            new[] { "Build date", BuildDate },
            new[] { "Engine", "Cytaren 3D Studio " + EngineVersion },
            new[] { "Runtime", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription + ", " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant() },
        };
        // For each row i, an auto-height grid row is added, the label stays in column 0 by default
        // and the value goes to column 1; only row 0's value is semibold.
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var k = new TextBlock { Text = rows[i][0], Style = St("Muted"), FontSize = 12.5, Margin = new Thickness(0, 3, 0, 3) };
            var t = new TextBlock { Text = rows[i][1], FontWeight = i == 0 ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 3, 0, 3), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(k, i); Grid.SetRow(t, i); Grid.SetColumn(t, 1);
            grid.Children.Add(k); grid.Children.Add(t);
        }
        w.Children.Add(new Border { Style = St("Card"), Child = grid, Margin = new Thickness(0, 0, 0, 10) });

        // 更新確認。
        var upd = new StackPanel();
        upd.Children.Add(new TextBlock { Text = "Updates", Style = St("Section") });
        var updRow = new WrapPanel();
        var checkBtn = new Button { Content = "Check for updates", Style = St("Primary"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 10, 4) };
        updRow.Children.Add(checkBtn);
        var here = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        here.Inlines.Add(Link("tools.example/scale-cut-studio", () => OpenUrl(PageUrl), "Open the Scale & Cut Studio page"));
        updRow.Children.Add(here);
        upd.Children.Add(updRow);
        var updText = new TextBlock { Style = St("Muted"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Text = "You have version " + AppVersion + "." };
        upd.Children.Add(updText);
        var getBtn = new Button { Style = St("Chip"), Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        upd.Children.Add(getBtn);
        // Set only by the check handler and read by the get button, so it stays null until a check
        // has run and succeeded.
        UpdateInfo? found = null;
        getBtn.Click += (_, _) => { if (found != null) OpenUrl(found.Page); };
        checkBtn.Click += async (_, _) =>
        {
            // Disabling the button during the await stops a second click from starting an
            // overlapping request; it is re-enabled whatever the outcome.
            checkBtn.IsEnabled = false;
            updText.Text = "Checking tools.example …";
            // The get button is hidden again so that a result from an earlier check is not shown
            // during a new one.
            getBtn.Visibility = Visibility.Collapsed;
            found = await FetchUpdate();
            checkBtn.IsEnabled = true;
            // Null means FetchUpdate caught an error (no connection, a timeout, bad JSON), not
            // that no update exists.
            if (found == null)
            {
                updText.Text = "Could not check right now (no connection, or the page is not answering). The page above always has the latest version.";
                return;
            }
            // Newer is also false when either version string fails to parse, so that case is
            // reported as already having the latest version.
            if (!found.Newer)
            {
                updText.Text = "You have the latest version, " + AppVersion + ".";
                return;
            }
            // Release notes are appended only when the response carried a non-empty notes string.
            updText.Text = "Version " + found.Version + " is out (you have " + AppVersion + ")." + (found.Notes.Length > 0 ? " " + found.Notes : "");
            getBtn.Content = "Get version " + found.Version;
            getBtn.Visibility = Visibility.Visible;
        };
        w.Children.Add(new Border { Style = St("Card"), Child = upd, Margin = new Thickness(0, 0, 0, 10) });

        // 質問・不具合報告・機能要望。
        var bug = new StackPanel();
        bug.Children.Add(new TextBlock { Text = "Questions, bugs and ideas", Style = St("Section") });
        bug.Children.Add(new TextBlock { Text = "Have a question, found a bug, or want the app to do something new? Get in touch - every message is read.", TextWrapping = TextWrapping.Wrap, Foreground = Th.B("InkSoft"), Margin = new Thickness(0, -2, 0, 8) });
        var btns = new WrapPanel();
        Btn(btns, "Ask a question", (_, _) => OpenUrl(MailTo("question")), null, "\uE897",
            "Write an email (the app version is filled in)");
        // The details are copied before the mail client opens so they are already on the clipboard
        // when the compose window appears; the email opens even if the copy fails.
        Btn(btns, "Report a bug", (_, _) =>
        {
            CopyText(BugDetails());
            OpenUrl(MailTo("bug"));
        }, null, "\uEBE8", "Write an email; the details a bug report needs are copied too, ready to paste");
        Btn(btns, "Request a feature", (_, _) => OpenUrl(MailTo("feature")), null, "\uE710",
            "Write an email about what you would like the app to do");
        bug.Children.Add(btns);
        var mailRow = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Th.B("InkSoft"), Margin = new Thickness(0, 2, 0, 0) };
        mailRow.Inlines.Add(new Run("Email "));
        // Clicking the address opens the same question template as the "Ask a question" button.
        mailRow.Inlines.Add(Link(ContactEmail, () => OpenUrl(MailTo("question")), "Write an email"));
        mailRow.Inlines.Add(new Run("."));
        bug.Children.Add(mailRow);
        var copy = new Button { Content = "Copy details for a bug report", Style = St("Ghost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-8, 6, 0, 0), ToolTip = "Copies the version, Windows, Bambu Studio, the open project and the last errors, to paste into your email" };
        // The label changes only when CopyText reports success; after a failed copy it keeps its
        // original text.
        copy.Click += (_, _) => { if (CopyText(BugDetails())) copy.Content = "Copied - paste it into your email"; };
        bug.Children.Add(copy);
        w.Children.Add(new Border { Style = St("Card"), Child = bug, Margin = new Thickness(0, 0, 0, 10) });

        w.Children.Add(new TextBlock
        {
            Text = "The app goes online only when you check for updates: it reads one small file from tools.example and sends nothing about you. Bambu Studio is a trademark of Bambu Lab; this app is not made or endorsed by Bambu Lab.",
            TextWrapping = TextWrapping.Wrap,
            Style = St("Muted"),
            FontSize = 11.5,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var foot = new DockPanel();
        // IsDefault and IsCancel let both Enter and Escape activate Close.
        var ok = new Button { Content = "Close", Style = St("Primary"), Padding = new Thickness(18, 6, 18, 6), IsDefault = true, IsCancel = true };
        DockPanel.SetDock(ok, Dock.Right);
        foot.Children.Add(ok);
        foot.Children.Add(new TextBlock { Text = "© 2026 Alex Morgan", Style = St("Muted"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        w.Children.Add(foot);

        // SizeToContent fits the window to the 460-unit stack plus the border padding, and
        // NoResize keeps it at that size.
        var win = new Window
        {
            Title = "About Scale & Cut Studio",
            Content = new Border { Padding = new Thickness(28, 24, 28, 22), Background = Th.B("Ground"), Child = w },
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = Th.B("Ground"),
            FontFamily = FontFamily,
            FontSize = 13,
            Foreground = Th.B("Ink"),
            UseLayoutRounding = true
        };
        // Owner is set only once the main window is loaded, because WPF refuses an Owner window
        // that has not been shown; CenterOwner depends on that owner.
        if (IsLoaded) { win.Owner = this; win.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        ok.Click += (_, _) => win.Close();
        return win;
    }

    /// <summary>アクセント色のハイパーリンク。クリック時の例外はログに残す。</summary>
    Hyperlink Link(string text, System.Action click, string tip)
    {
        // The run text is what the user sees, while the click action decides what opens, so the
        // shown text and the opened target can differ.
        var l = new Hyperlink(new Run(text))
        {
            Foreground = Th.B("Accent"),
            ToolTip = tip
        };
        // Wrapping the action means an exception from OpenUrl or similar calls is logged instead
        // of escaping the click event handler.
        l.Click += (_, _) => { try { click(); } catch (System.Exception ex) { App.LogError(ex); } };
        return l;
    }

    /// <summary>
    /// Returns whether the clipboard accepted the text.
    /// </summary>
    static bool CopyText(string s)
    {
        // クリップボードは他プロセスの占有で一時的に開けないことがあるから数回待って試す。最後も失敗ならログに残す。
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(s);
                return true;
            }
            catch (System.Exception ex)
            {
                // Attempts 0 to 2 each sleep 60 ms after a failure, and only attempt 3 logs its
                // exception before the loop ends and false is returned. In the worst case this
                // blocks the calling thread for about 180 ms.
                if (attempt == 3) App.LogError(ex);
                else System.Threading.Thread.Sleep(60);
            }
        }
        return false;
    }

    /// <summary>
    /// One-line signature with the app and engine versions and the OS description, appended after
    /// "--" at the foot of every mail template.
    /// </summary>
    static string SystemLine() =>
        "Scale & Cut Studio " + AppVersion + " (engine " + EngineVersion + ") on " + System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    /// <summary>
    /// "bug" and "feature" get their own templates; "question" and any other value fall through to
    /// the default question template.
    /// </summary>
    static string MailTo(string kind)
    {
        string subject, body;
        switch (kind)
        {
            case "bug":
                subject = "Scale & Cut Studio " + AppVersion + ": bug report";
                // Lines are joined with CRLF; blank sections are left for the user to fill in
                // above the signature.
                body = "Hi Alex,\r\n\r\n" +
                       "What I did:\r\n\r\n" +
                       "What happened:\r\n\r\n" +
                       "What I expected:\r\n\r\n" +
                       "(The app's details are on the clipboard - paste them here. Attaching the project .3mf and the saved job helps too.)\r\n\r\n" +
                       "--\r\n" + SystemLine();
                break;
            case "feature":
                subject = "Scale & Cut Studio " + AppVersion + ": feature request";
                body = "Hi Alex,\r\n\r\n" +
                       "What I would like the app to do:\r\n\r\n" +
                       "What I would use it for:\r\n\r\n" +
                       "--\r\n" + SystemLine();
                break;
            default:
                subject = "Scale & Cut Studio " + AppVersion + ": question";
                body = "Hi Alex,\r\n\r\n" +
                       "(your question)\r\n\r\n" +
                       "--\r\n" + SystemLine();
                break;
        }
        // EscapeDataString percent-encodes the subject and body, so CRLF becomes %0D%0A and spaces
        // become %20, keeping the whole mailto query string valid.
        return "mailto:" + ContactEmail + "?subject=" + System.Uri.EscapeDataString(subject) + "&body=" + System.Uri.EscapeDataString(body);
    }

    /// <summary>連絡時に見てほしい情報: バージョン、Windows、.NET、Bambu Studio とその版/パス、開いている
    /// プロジェクト、設定、最後の結果、最近のエラー。</summary>
    string BugDetails()
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine("Scale & Cut Studio " + AppVersion + ", built " + BuildDate + ", engine Cytaren " + EngineVersion);
        s.AppendLine("Windows: " + System.Runtime.InteropServices.RuntimeInformation.OSDescription + " (" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture + ")");
        s.AppendLine(".NET: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        // The path from job is used when that file exists; otherwise the engine's default
        // executable path is used, and a null path is treated as empty so File.Exists gets a
        // string.
        string exe = System.IO.File.Exists(job.BambuStudioPath ?? "") ? job.BambuStudioPath : Cytaren.Formats.BambuStudio.Exe;
        string bsVer = "";
        // A failure reading the version resource leaves bsVer empty, so the line below still shows
        // the path, just without a version in parentheses.
        try { if (System.IO.File.Exists(exe)) bsVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? ""; } catch { }
        s.AppendLine("Bambu Studio: " + (System.IO.File.Exists(exe) ? exe + (bsVer.Length > 0 ? " (" + bsVer + ")" : "") : "not found"));
        // The project and job lines are written only when ws is set; otherwise the report skips
        // from the environment lines to the last run.
        if (ws != null)
        {
            // Reports the object count, how many are included and how many have at least one cut
            // plane; the trailing note is added only when the printer data lacks settings.
            s.AppendLine(string.Format(IC, "Project: {0}, {1}, {2} objects ({3} included, {4} with cuts){5}",
                System.IO.Path.GetFileName(ws.SourcePath), string.IsNullOrEmpty(ws.Printer.Preset) ? "unknown printer" : ws.Printer.Preset,
                objectRows.Count, objectRows.Count(r => r.Include), objectRows.Count(r => r.Plan.Planes.Count > 0),
                ws.Printer.HasSettings ? "" : ", not saved by Bambu Studio"));
            s.AppendLine(string.Format(IC, "Job: scale {0:0.##} ({1}), connector {2}, plan {3}, orientation {4}, supports {5}",
                job.ScaleValue, job.ScaleMode, job.Connector, job.PlanMode, job.Orientation, job.SupportMode));
        }
        // At most the first five warnings are listed, joined with " | ", which keeps the copied
        // text short while still showing the total count.
        if (lastResult != null)
            s.AppendLine(string.Format(IC, "Last run: {0} pieces on {1} plates, {2} warning(s){3}",
                lastResult.Pieces.Count, lastResult.Plates, lastResult.Warnings.Count,
                lastResult.Warnings.Count > 0 ? ": " + string.Join(" | ", lastResult.Warnings.Take(5)) : ""));
        // Errors reading the log are swallowed, so an unreadable log only drops this section and
        // never stops the report from being returned.
        try
        {
            string log = System.IO.Path.Combine(appDir, "errors.log");
            if (System.IO.File.Exists(log))
            {
                string[] lines = System.IO.File.ReadAllLines(log);
                s.AppendLine("Last errors (" + log + "):");
                // Keeps only the last 30 lines: a 45-line log skips 15, while a log of 30 lines or
                // fewer skips none.
                foreach (var line in lines.Skip(System.Math.Max(0, lines.Length - 30)))
                    s.AppendLine("  " + line);
            }
            else
                s.AppendLine("No errors logged.");
        }
        catch { }
        return s.ToString();
    }

    /// <summary>
    /// Parses the update JSON and compares its version with the current one; any parse or property
    /// error propagates to the caller.
    /// </summary>
    static UpdateInfo? ReadUpdate(string json, string current)
    {
        // Parse throws on malformed JSON; FetchUpdate's catch turns that into a null result.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        // GetProperty throws when "version" is missing, and GetString throws when it is not a
        // string or null; both also end as null in FetchUpdate.
        var info = new UpdateInfo { Version = (root.GetProperty("version").GetString() ?? "").Trim() };
        if (root.TryGetProperty("page", out var page) && page.ValueKind == System.Text.Json.JsonValueKind.String)
            if (page.GetString()!.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                info.Page = page.GetString()!;
        if (root.TryGetProperty("notes", out var notes) && notes.ValueKind == System.Text.Json.JsonValueKind.String)
            info.Notes = notes.GetString()!.Trim();
        // System.Version compares component by component, so "1.4.10" against "1.4.2" is newer. A
        // string like "1.5-beta" does not parse, which makes Newer false.
        info.Newer = System.Version.TryParse(info.Version, out var v) && System.Version.TryParse(current, out var c) && v > c;
        return info;
    }

    static async System.Threading.Tasks.Task<UpdateInfo?> FetchUpdate()
    {
        try
        {
            // Each check creates its own client with a 10-second timeout and disposes of it when
            // the method ends.
            using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ScaleCutStudio/" + AppVersion);
            // GetStringAsync throws on a non-success status, so an error page never reaches
            // ReadUpdate.
            string json = await http.GetStringAsync(VersionUrl);
            // Any exception, from the request, the timeout or ReadUpdate, is caught below and
            // returned as null.
            return ReadUpdate(json, AppVersion);
        }
        catch { return null; }
    }

    /// <summary>
    /// A fresh dialog is built on each click, so update-check state never carries over between
    /// openings; ShowDialog blocks until it closes.
    /// </summary>
    void About_Click(object sender, RoutedEventArgs e) => BuildAboutWindow().ShowDialog();
    void Undo_Click(object sender, RoutedEventArgs e) => Undo();
    void Redo_Click(object sender, RoutedEventArgs e) => Redo();

    void LogToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The pane is visible only when IsChecked is exactly true, which covers both false and
        // null.
        LogPane.Visibility = LogToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // FlushLog runs before ScrollToEnd so the scroll happens after whatever text the flush
        // adds to the box.
        if (LogToggle.IsChecked == true) { FlushLog(); LogBox.ScrollToEnd(); }
    }
}
