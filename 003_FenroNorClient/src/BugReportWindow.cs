/*
 * Collects a bug report from the player and posts it to the game server as one binary body.
 * Attachments arrive through the file dialog, drag and drop, or Ctrl+V, and every route ends in
 * Add. Add checks the limits through Fits before an item joins the observable collection that
 * drives the list and the summary. OnSend validates the text and builds a BugReport with an
 * optional tail of the session log. It then runs the blocking Post on a worker thread while
 * _sending locks out edits, removals and closing, and Show reports every outcome in one status
 * line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using FenroNor.Protocol;

namespace FenroNor.Client;

/// <summary>
/// What the report window needs to know, captured when it opens.
/// </summary>
internal sealed class BugReportContext
{
    public string Url = "";
    public Guid PlayerId;
    /// <summary>
    /// When this is null, OnSend refuses to build a report at all.
    /// </summary>
    public byte[]? Token;
    /// <summary>The client, build, mod, game and Windows versions, so they are never left to be typed.</summary>
    public string? Info;
    /// <summary>Returns the log to include, called on demand so it includes what
    /// happened after the window opened.</summary>
    public Func<string>? SessionLog;
}

/// <summary>
/// One attachment held fully in memory; its bytes are read when it is added, so later changes to
/// the file on disk are not sent.
/// </summary>
internal sealed class AttachmentItem
{
    public string Name { get; set; } = "";
    public byte[] Data = Array.Empty<byte>();
    public string SizeText => BugReportWindow.Size(Data.Length);
}

public partial class BugReportWindow : Window
{
    private const int MaxAttachments = 10;
    private const long MaxAttachmentBytes = 15L * 1024 * 1024;
    /// <summary>
    /// The total cap is tighter than ten files at the per-file cap, so Fits checks both; the
    /// session log is limited separately and not counted here.
    /// </summary>
    private const long MaxTotalAttachmentBytes = 20L * 1024 * 1024;
    private const int MaxLogBytes = 1024 * 1024;

    /// <summary>
    /// One client is shared by every window; when the three-minute timeout expires, the request
    /// fails with TaskCanceledException, which Post turns into the timed-out message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    private readonly BugReportContext _context;
    private readonly ObservableCollection<AttachmentItem> _files = new();
    /// <summary>
    /// Numbers pasted screenshots so their names differ; it is never reset or reused after a
    /// removal.
    /// </summary>
    private int _pasted;
    /// <summary>
    /// True only while Post runs; drop, paste, removal and cancel all check it, and SetSending
    /// disables the buttons to match.
    /// </summary>
    private bool _sending;

    internal BugReportWindow(BugReportContext context)
    {
        _context = context;
        InitializeComponent();
        FileList.ItemsSource = _files;
        // An empty collection raises no event, so the summary and placeholder are also set once by
        // hand.
        _files.CollectionChanged += (_, _) => UpdateFiles();
        UpdateFiles();
        Loaded += (_, _) => TitleBox.Focus();
    }

    internal static string Size(long bytes)
    {
        // Rounds up to whole KB with a minimum of 1: 0 bytes gives 1 KB and 1025 bytes gives
        // (1025+1023)/1024 = 2 KB. From 1 MiB up it shows one decimal in MB, e.g. 15728640 gives
        // 15.0 MB.
        if (bytes < 1024L * 1024) return $"{Math.Max(1, (bytes + 1023) / 1024)} KB";
        return $"{(bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)} MB";
    }

    /// <summary>
    /// Recomputed by summing on every use, so it always matches the current list.
    /// </summary>
    private long Total => _files.Sum(f => (long)f.Data.Length);

    private void UpdateFiles()
    {
        NoFiles.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AttachmentSummary.Text = _files.Count == 0
            ? $"up to {Size(MaxTotalAttachmentBytes)}"
            : $"{_files.Count} {(_files.Count == 1 ? "file" : "files")}, {Size(Total)} of {Size(MaxTotalAttachmentBytes)}";
    }

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Attach screenshots or logs",
            Multiselect = true,
            Filter = "Screenshots and logs|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.txt;*.log|All files|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dialog.ShowDialog(this) == true) AddFiles(dialog.FileNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Offers a copy only for file drops and only while not sending; the event is marked
        // handled so this choice is the one used.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_sending
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_sending) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Any Ctrl+V counts, even with other modifiers; the event stays unhandled unless an image
        // or file list is taken, so plain text still pastes into the text boxes.
        if (_sending || e.Key != Key.V || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        try
        {
            if (Clipboard.ContainsImage())
            {
                var image = Clipboard.GetImage();
                if (image is null) return;
                // Re-encodes whatever bitmap the clipboard holds as PNG, so a pasted image always
                // becomes a .png attachment.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using var ms = new MemoryStream();
                encoder.Save(ms);
                // The counter advances before Add checks limits, so a rejected paste still uses up
                // a number.
                _pasted++;
                Add($"pasted-screenshot-{_pasted}.png", ms.ToArray());
                e.Handled = true;
            }
            else if (Clipboard.ContainsFileDropList())
            {
                AddFiles(Clipboard.GetFileDropList().Cast<string>().ToArray());
                e.Handled = true;
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            Show("Could not read the clipboard. Try again, or save the screenshot and add the file.", problem: true);
        }
    }

    private void AddFiles(string[] paths)
    {
        foreach (var path in paths)
        {
            string name = Path.GetFileName(path);
            if (!BugReport.IsAllowedFile(name))
            {
                Show($"{name} was not added: only screenshots (png, jpg, gif, bmp, webp) and text logs (txt, log).", problem: true);
                continue;
            }
            try
            {
                var info = new FileInfo(path);
                // A path that no longer exists is skipped without a message.
                if (!info.Exists) continue;
                // Checking the reported length first avoids reading a file that is too large; Add
                // checks again with the bytes actually read.
                if (!Fits(name, info.Length)) continue;
                Add(name, File.ReadAllBytes(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Show($"Could not read {name}: {ex.Message}", problem: true);
            }
        }
    }

    /// <summary>
    /// Checks in order: count, per-file size, then total, and reports only the first failure. With
    /// 18 MB already attached, a 3 MB file fails the total check because 18 + 3 &gt; 20.
    /// </summary>
    private bool Fits(string name, long length)
    {
        if (_files.Count >= MaxAttachments)
        {
            Show($"{name} was not added: at most {MaxAttachments} files.", problem: true);
            return false;
        }
        if (length > MaxAttachmentBytes)
        {
            Show($"{name} ({Size(length)}) was not added: each file can be up to {Size(MaxAttachmentBytes)}.", problem: true);
            return false;
        }
        if (Total + length > MaxTotalAttachmentBytes)
        {
            Show($"{name} ({Size(length)}) was not added: attachments are limited to {Size(MaxTotalAttachmentBytes)} in total.", problem: true);
            return false;
        }
        return true;
    }

    private void Add(string name, byte[] data)
    {
        if (!Fits(name, data.Length)) return;
        _files.Add(new AttachmentItem { Name = name, Data = data });
        // Clears any earlier status message, including a rejection from an earlier file in the
        // same batch.
        Show("");
    }

    private void OnRemoveFile(object sender, RoutedEventArgs e)
    {
        // The template binds each remove button's Tag to its own item.
        if (sender is FrameworkElement { Tag: AttachmentItem item } && !_sending)
            _files.Remove(item);
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        string title = TitleBox.Text.Trim();
        string description = DescriptionBox.Text.Trim();
        if (title.Length == 0)
        {
            Show("Give the report a title.", problem: true);
            TitleBox.Focus();
            return;
        }
        // The length is counted after trimming, so padding with spaces does not pass.
        if (description.Length < 20)
        {
            Show("Describe the bug in a few sentences.", problem: true);
            DescriptionBox.Focus();
            return;
        }
        if (_context.Token is null)
        {
            Show("Connect to the server once before sending a report.", problem: true);
            return;
        }

        var report = new BugReport
        {
            PlayerId = _context.PlayerId,
            Token = _context.Token,
            Title = title,
            Description = description,
            Contact = ContactBox.Text.Trim(),
            Info = _context.Info ?? "",
        };
        if (IncludeLog.IsChecked == true && _context.SessionLog is { } callback)
        {
            // The callback runs now rather than when the window opened, so the log covers
            // everything up to the send.
            var log = Encoding.UTF8.GetBytes(callback());
            // Keeps only the last MaxLogBytes bytes: a 1.5 MB log loses its first 0.5 MB.
            if (log.Length > MaxLogBytes)
                log = log.Skip(log.Length - MaxLogBytes).ToArray();
            report.Log = log;
        }
        report.Attachments.AddRange(_files.Select(f => new BugAttachment { Name = f.Name, Data = f.Data }));

        SetSending(true);
        Show($"Sending{(Total > 1048576 ? $" {Size(Total)}" : "")}...");
        // Post blocks on synchronous waits, so it runs on a worker thread; the await resumes on
        // the UI thread, where the controls may be touched again.
        string? error = await Task.Run(() => Post(report.ToBytes()));
        SetSending(false);

        if (error is not null)
        {
            Show(error, problem: true);
            return;
        }
        Show("Report sent. Thank you!");
        // After success the form becomes read-only. AddButton is disabled again here because
        // SetSending(false) has just re-enabled it.
        SendButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = "CLOSE";
        TitleBox.IsEnabled = DescriptionBox.IsEnabled = ContactBox.IsEnabled = AddButton.IsEnabled = false;
        IncludeLog.IsEnabled = false;
    }

    /// <summary>Posts on a background thread and returns an error for the user, or null.</summary>
    private string? Post(byte[] body)
    {
        try
        {
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var response = Http.PostAsync(_context.Url, content).GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode) return null;
            string answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A short plain-text reply from the server is shown word for word. Otherwise, 413 gets
            // its own message, and any other status gives a generic message with the code.
            if (response.Content.Headers.ContentType?.MediaType == "text/plain"
                && answer.Length > 0 && answer.Length < 300)
                return answer.Trim();
            return response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge
                ? "The report is too large."
                : $"The server did not take the report ({(int)response.StatusCode}). Try again later.";
        }
        catch (TaskCanceledException) { return "Sending timed out. Check your connection and try again."; }
        catch (HttpRequestException) { return "Could not reach the server. Check your connection and try again."; }
    }

    private void SetSending(bool sending)
    {
        _sending = sending;
        SendButton.IsEnabled = !sending;
        AddButton.IsEnabled = !sending;
    }

    private void Show(string text, bool problem = false)
    {
        StatusText.Text = text;
        StatusText.Foreground = (Brush)FindResource(problem ? "RedHot" : "Gold");
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Both the close and cancel buttons are ignored during a send, so the window cannot close
        // while Post is running.
        if (!_sending) Close();
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // The window has no title bar, so dragging anywhere moves it; DragMove needs the left
        // button held down, which this check ensures.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
