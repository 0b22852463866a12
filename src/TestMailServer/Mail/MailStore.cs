using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using MimeKit;
using TestMailServer.Smtp;

namespace TestMailServer.Mail;

/// A message stored on disk: the .eml is the source of truth, the .json next to it only
/// carries what is not part of the message itself (envelope + read status).
public sealed class MailMeta
{
    public DateTime ReceivedAt { get; set; }
    public string EnvelopeFrom { get; set; } = "";
    public List<string> EnvelopeTo { get; set; } = [];
    public string ClientName { get; set; } = "";
    public bool IsRead { get; set; }
}

/// A message as shown in the list/detail views. Headers are parsed once when loaded;
/// the full MIME tree is re-parsed from disk only when it is actually needed.
public sealed class MailItem : INotifyPropertyChanged
{
    /// The raw source view reads at most this much of a message (5 MB), without loading a
    /// multi-attachment message whole just to show its top.
    private const int MaxSourceBytes = 5 * 1024 * 1024;

    private bool _isRead;

    public required string FilePath { get; init; }
    public required MailMeta Meta { get; init; }
    public required string From { get; init; }
    public required string To { get; init; }
    public required string Subject { get; init; }
    public required long Size { get; init; }
    public required bool HasAttachments { get; init; }

    public DateTime ReceivedAt => Meta.ReceivedAt;
    /// Drawn as an attachment icon by the list view — empty when there is nothing attached.
    public string AttachmentMark => HasAttachments ? "📎" : "";
    /// Human-readable size for the list (KB/MB for anything bigger than a few bytes).
    public string SizeDisplay => Size switch
    {
        < 1024 => $"{Size} B",
        < 1024 * 1024 => $"{Size / 1024.0:0.#} KB",
        _ => $"{Size / 1024.0 / 1024.0:0.#} MB",
    };

    public bool IsRead
    {
        get => _isRead;
        set
        {
            if (_isRead == value) return;
            _isRead = value;
            // Only the in-memory meta changes here; it reaches the .json when SaveMeta is called.
            Meta.IsRead = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRead)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MimeMessage LoadMessage() => MimeMessage.Load(FilePath);

    /// The raw message source as text, capped at <see cref="MaxSourceBytes"/> — read straight off the
    /// .eml (the file as received, not the parsed-and-re-encoded tree).
    public string ReadSource()
    {
        using var file = File.OpenRead(FilePath);
        // The buffer is at most 5 MB even for larger files; a cut through a multi-byte UTF-8
        // sequence decodes to a replacement character.
        var buffer = new byte[Math.Min(file.Length, MaxSourceBytes)];
        file.ReadExactly(buffer);
        var text = Encoding.UTF8.GetString(buffer);
        return file.Length > MaxSourceBytes ? text + "\r\n\r\n[... afgekapt ...]" : text;
    }

    public static MailItem FromFile(string path, MailMeta meta)
    {
        var msg = MimeMessage.Load(path);
        // _isRead is set directly rather than through IsRead, so building the item raises no
        // PropertyChanged.
        return new MailItem
        {
            FilePath = path,
            Meta = meta,
            From = msg.From.Count > 0 ? FormatAddresses(msg.From) : meta.EnvelopeFrom,
            To = msg.To.Count > 0 ? FormatAddresses(msg.To) : string.Join(", ", meta.EnvelopeTo),
            Subject = string.IsNullOrWhiteSpace(msg.Subject) ? "(geen onderwerp)" : msg.Subject,
            Size = new FileInfo(path).Length,
            HasAttachments = msg.Attachments.Any(),
            _isRead = meta.IsRead,
        };
    }

    /// <summary>
    /// Yields "Name &lt;address&gt;", or the bare address when the name is blank; non-mailbox
    /// entries such as groups use their own ToString.
    /// </summary>
    public static string FormatAddresses(InternetAddressList list) =>
        string.Join(", ", list.Select(a => a is MailboxAddress ma
            ? (string.IsNullOrWhiteSpace(ma.Name) ? ma.Address : $"{ma.Name} <{ma.Address}>")
            : a.ToString()));
}

/// Folder layout under <see cref="Folder"/>: `<id>.eml` + `<id>.json` per message.
public sealed class MailStore
{
    public string Folder { get; }

    public MailStore(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
    }

    public MailItem Save(ReceivedMessage message)
    {
        // ReceivedAt is local time, and the file id below is built from it.
        var meta = new MailMeta
        {
            ReceivedAt = DateTime.Now,
            EnvelopeFrom = message.EnvelopeFrom,
            EnvelopeTo = message.EnvelopeTo.ToList(),
            ClientName = message.ClientName,
        };
        // Sorting by name gives arrival order; the eight GUID hex digits keep two messages saved
        // in the same millisecond from sharing a file.
        var id = $"{meta.ReceivedAt:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..8]}";
        var emlPath = Path.Combine(Folder, id + ".eml");
        File.WriteAllBytes(emlPath, message.Data);
        // The .eml goes first: if writing the .json fails, ReadMeta later falls back to the file
        // time and unread status.
        WriteMeta(emlPath, meta);
        return MailItem.FromFile(emlPath, meta);
    }

    public List<MailItem> LoadAll()
    {
        var items = new List<MailItem>();
        foreach (var emlPath in Directory.EnumerateFiles(Folder, "*.eml"))
        {
            try { items.Add(MailItem.FromFile(emlPath, ReadMeta(emlPath))); }
            catch (Exception) { /* corrupt file — skip it, keep the rest */ }
        }
        // Newest first.
        return items.OrderByDescending(i => i.ReceivedAt).ToList();
    }

    public void SaveMeta(MailItem item) => WriteMeta(item.FilePath, item.Meta);

    public void Delete(MailItem item)
    {
        File.Delete(item.FilePath);
        // File.Delete does not throw for a missing file, so an item without .json is still
        // removed; if the .eml delete throws, the .json stays.
        File.Delete(MetaPath(item.FilePath));
    }

    private static string MetaPath(string emlPath) => Path.ChangeExtension(emlPath, ".json");

    private static void WriteMeta(string emlPath, MailMeta meta) =>
        File.WriteAllText(MetaPath(emlPath), JsonSerializer.Serialize(meta));

    private static MailMeta ReadMeta(string emlPath)
    {
        try
        {
            var json = File.ReadAllText(MetaPath(emlPath));
            var meta = JsonSerializer.Deserialize<MailMeta>(json);
            // A .json holding just "null" deserializes to null and lands in the fallback too.
            if (meta is not null) return meta;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        // No/unreadable meta — fall back to file time, everything unread.
        return new MailMeta { ReceivedAt = File.GetLastWriteTime(emlPath) };
    }
}
