using Microsoft.Web.WebView2.Core;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TestMailServer.Mail;
using TestMailServer.Smtp;

namespace TestMailServer;

public partial class MainWindow : Window
{
    // NavigateToString kan HTML tot 2 MB aan — hoger slaan we via een bestand op.
    private const int MaxNavigateToStringBytes = 1_500_000;

    /// <summary>
    /// Field initializers run before the constructor, so the settings are loaded once and the store
    /// points at its folder before any handler fires.
    /// </summary>
    private readonly SmtpServer _server = new();
    private readonly MailStore _store = new(AppPaths.MailFolder);
    private readonly ObservableCollection<MailItem> _mails = new();
    private readonly AppSettings _settings = AppSettings.Load();

    private bool _webViewReady;
    private string? _pendingHtml;

    public MainWindow()
    {
        InitializeComponent();
        MailList.ItemsSource = _mails;
        PortBox.Text = _settings.Port.ToString();
        _server.MessageReceived += OnMessageReceived;
        // Hides the detail panel. The WebView is not ready yet, so the empty page is only kept as
        // pending HTML.
        ShowMail(null);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The server starts before the old mails are read. Mails arriving meanwhile are inserted
        // at the top, and the loaded, older ones are appended after them, so the list stays
        // newest-first.
        StartServer(_settings.Port);

        // Mails van eerdere sessies inlezen (op de achtergrond)
        var loaded = await Task.Run(_store.LoadAll);
        foreach (var item in loaded)
        {
            _mails.Add(item);
        }
        UpdateCounts();
        // Runs last; any HTML requested before this point is shown once the WebView is ready.
        await InitWebViewAsync();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _server.Dispose();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    // --- SMTP-server ---------------------------------------------------

    private void StartServer(int port)
    {
        try
        {
            _server.Start(port);
            StatusText.Text = $"Luistert op localhost:{port} (127.0.0.1 en ::1) — enkel lokale verbindingen, mails worden nooit doorgestuurd.";
            StatusText.Foreground = SystemColors.ControlTextBrush;
        }
        catch (SocketException ex)
        {
            StatusText.Text = $"Kan niet luisteren op poort {port}: {ex.Message}";
            StatusText.Foreground = Brushes.Firebrick;
        }
    }

    /// <summary>
    /// Save is not wrapped in a try, so a write failure reaches the server, which answers 451 (see
    /// SmtpTests). BeginInvoke does not make the SMTP session wait for the UI thread.
    /// </summary>
    private void OnMessageReceived(ReceivedMessage message)
    {
        // Draait op de achtergrond — alle UI-werk gebeurt op de dispatcher
        var item = _store.Save(message);
        Dispatcher.BeginInvoke(() =>
        {
            _mails.Insert(0, item);
            UpdateCounts();
            if (!IsActive)
            {
                FlashTaskbar();
            }
        });
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "Geef een poortnummer tussen 1 en 65535 op.", "TestMailServer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        StartServer(port);
        _settings.Port = port;
        _settings.Save();
    }

    // --- Mailbeheer ----------------------------------------------------

    private void MailList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With zero or several mails selected, nothing is shown and nothing is marked read.
        var selected = MailList.SelectedItems.Count == 1 ? (MailItem?)MailList.SelectedItem : null;
        ShowMail(selected);

        if (selected is { IsRead: false })
        {
            selected.IsRead = true;
            TrySaveMeta(selected);
            UpdateCounts();
        }
    }

    private void MailList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            DeleteSelected();
            e.Handled = true;
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        DeleteSelected();
    }

    private void DeleteSelected()
    {
        // The index is taken before deleting, so the item that moves into the same position gets
        // selected. Example: delete item 4 of 5, and Min(4, 3) selects the new last item.
        var index = MailList.SelectedIndex;
        // The list is copied first, because Delete removes items from _mails, which also changes
        // SelectedItems while it is being enumerated.
        foreach (var item in MailList.SelectedItems.Cast<MailItem>().ToList())
        {
            Delete(item);
        }
        if (_mails.Count > 0 && index >= 0)
        {
            MailList.SelectedIndex = Math.Min(index, _mails.Count - 1);
        }
        UpdateCounts();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (_mails.Count == 0)
        {
            return;
        }
        if (MessageBox.Show(this, $"Alle {_mails.Count} mails verwijderen?", "TestMailServer",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The list is copied because Delete removes from _mails while the loop runs.
        foreach (var item in _mails.ToList())
        {
            Delete(item);
        }
        UpdateCounts();
    }

    /// <summary>
    /// An I/O error while deleting the files is ignored. The mail still leaves the list.
    /// </summary>
    private void Delete(MailItem item)
    {
        try
        {
            _store.Delete(item);
        }
        catch (IOException)
        {
        }
        _mails.Remove(item);
    }

    private void MarkAllRead_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _mails.Where(m => !m.IsRead))
        {
            item.IsRead = true;
            TrySaveMeta(item);
        }
        UpdateCounts();
    }

    /// <summary>
    /// If saving fails, the read flag stays in memory only and is lost on the next start.
    /// </summary>
    private void TrySaveMeta(MailItem item)
    {
        try
        {
            _store.SaveMeta(item);
        }
        catch (IOException)
        {
        }
    }

    private void OpenEml_Click(object sender, RoutedEventArgs e)
    {
        if (MailList.SelectedItem is MailItem item)
        {
            OpenWithShell(item.FilePath);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenWithShell(_store.Folder);
    }

    private void UpdateCounts()
    {
        var unread = _mails.Count(m => !m.IsRead);
        CountText.Text = $"{_mails.Count} mails, {unread} ongelezen";
        Title = unread > 0 ? $"({unread}) TestMailServer" : "TestMailServer";
    }

    // --- Weergave van een mail -----------------------------------------

    private void ShowMail(MailItem? item)
    {
        if (item == null)
        {
            DetailPanel.Visibility = Visibility.Hidden;
            NavigateHtml(null);
            return;
        }

        MimeKit.MimeMessage message;
        try
        {
            message = item.LoadMessage();
        }
        catch (Exception ex)
        {
            DetailPanel.Visibility = Visibility.Hidden;
            StatusText.Text = "Kan mail niet lezen: " + ex.Message;
            return;
        }

        DetailPanel.Visibility = Visibility.Visible;

        SubjectText.Text = item.Subject;
        SetRow(FromRow, FromText, MailItem.FormatAddresses(message.From));
        SetRow(ToRow, ToText, MailItem.FormatAddresses(message.To));
        SetRow(CcRow, CcText, MailItem.FormatAddresses(message.Cc));
        SetRow(ReplyToRow, ReplyToText, MailItem.FormatAddresses(message.ReplyTo));
        // An empty envelope sender is shown as "<>", the SMTP null reverse-path.
        EnvelopeText.Text = (item.Meta.EnvelopeFrom.Length > 0 ? item.Meta.EnvelopeFrom : "<>")
            + "  →  " + string.Join(", ", item.Meta.EnvelopeTo);
        // A MinValue Date is treated as a missing Date header, and that part of the text is left
        // out.
        DateText.Text = $"ontvangen {item.ReceivedAt:dd/MM/yyyy HH:mm:ss}"
            + (message.Date != DateTimeOffset.MinValue ? $"   (Date-header: {message.Date:dd/MM/yyyy HH:mm:ss zzz})" : "");

        List<AttachmentInfo> attachments = [.. message.Attachments.Select(a => new AttachmentInfo(a))];
        AttachmentList.ItemsSource = attachments;
        AttachmentsRow.Visibility = attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        TextBodyBox.Text = message.TextBody ?? "(deze mail heeft geen tekstversie)";
        HtmlSourceBox.Text = message.HtmlBody ?? "(deze mail heeft geen HTML-versie)";
        SourceBox.Text = item.ReadSource();

        NavigateHtml(MailRenderer.BuildHtml(message));
    }

    private static void SetRow(FrameworkElement row, TextBox box, string value)
    {
        box.Text = value;
        row.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Attachment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AttachmentInfo attachment })
        {
            return;
        }
        try
        {
            // A fresh folder per click keeps the attachment's own name and avoids clashing with
            // earlier copies that may still be open.
            var folder = Path.Combine(Path.GetTempPath(), "TestMailServer", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, attachment.SafeFileName);
            using (var stream = File.Create(path))
            {
                attachment.WriteTo(stream);
            }
            OpenWithShell(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kan bijlage niet openen: " + ex.Message, "TestMailServer",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- WebView2 (HTML-weergave) --------------------------------------

    private async Task InitWebViewAsync()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewFolder);
            await HtmlView.EnsureCoreWebView2Async(environment);
            var webView = HtmlView.CoreWebView2;
            // The mail content is rendered without running its scripts.
            webView.Settings.IsScriptEnabled = false;   // mail-scripts uitschakelen
            webView.NavigationStarting += (_, args) =>
            {
                // Linkjes in de mail openen in de browser
                if (args.IsUserInitiated && IsExternalLink(args.Uri))
                {
                    args.Cancel = true;
                    OpenWithShell(args.Uri);
                }
            };
            webView.NewWindowRequested += (_, args) =>
            {
                // Always handled, so the WebView never opens its own window, even for links that
                // are not passed on.
                args.Handled = true;
                if (IsExternalLink(args.Uri))
                {
                    OpenWithShell(args.Uri);
                }
            };
            _webViewReady = true;
            if (_pendingHtml != null)
            {
                NavigateHtml(_pendingHtml);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "HTML-weergave niet beschikbaar (WebView2 runtime ontbreekt?): " + ex.Message;
            StatusText.Foreground = Brushes.Firebrick;
        }
    }

    private void NavigateHtml(string? html)
    {
        // Null clears the view with an empty page, so the previous mail does not stay visible.
        html ??= "<html><body></body></html>";
        if (!_webViewReady)
        {
            _pendingHtml = html;
            return;
        }
        _pendingHtml = null;

        // The limit is measured in UTF-8 bytes, not characters. For example, 600,000 three-byte
        // characters give 1,800,000 bytes and go through the file.
        if (System.Text.Encoding.UTF8.GetByteCount(html) < MaxNavigateToStringBytes)
        {
            HtmlView.NavigateToString(html);
            return;
        }

        // Te groot voor NavigateToString: als bestand wegschrijven en openen
        var path = Path.Combine(AppPaths.DataFolder, "preview.html");
        // The single preview file is overwritten each time. The BOM makes the WebView read it as
        // UTF-8.
        File.WriteAllText(path, html, new System.Text.UTF8Encoding(true));
        HtmlView.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
    }

    private static bool IsExternalLink(string? uri)
    {
        // Only http, https and mailto go to the shell; file: and other schemes never do.
        return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeMailto);
    }

    private static void OpenWithShell(string target)
    {
        try
        {
            // UseShellExecute is needed to open a file, folder or URL with its associated program
            // rather than start it as an executable.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Geen geassocieerd programma — niets te doen
        }
    }

    private void FlashTaskbar()
    {
        // FlashWindowEx requires Size to hold the struct size. The flags flash caption and taskbar
        // button until the window comes to the foreground.
        var info = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            Hwnd = new WindowInteropHelper(this).Handle,
            Flags = FlashAll | FlashTimerNoFg,
        };
        FlashWindowEx(ref info);
    }

    #region Win32 — taakbaarknipperen

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashWindowInfo info);

    /// <summary>
    /// The field order must match the Win32 FLASHWINFO layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWindowInfo
    {
        public uint Size;
        public IntPtr Hwnd;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    private const uint FlashAll = 3;
    private const uint FlashTimerNoFg = 12;

    #endregion
}
