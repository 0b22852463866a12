/*
 * Tests the mail store, the renderer, attachment handling and settings against temporary folders,
 * without an SMTP server. Mails enter through TestSupport.Received, which wraps raw text and an
 * envelope the way the server hands a message over. Each test builds its own MailStore on a fresh
 * folder. The settings test relies on TestSupport pointing the data folder at a temporary
 * directory before any test runs.
 */
using System.Text;
using MimeKit;
using TestMailServer.Mail;

namespace TestMailServer.Tests;

public class MailTests
{
    /// <summary>
    /// Serializes a MimeKit message to its wire text and saves it as if it arrived with the given
    /// envelope, so list fields can be checked against both the headers and the envelope.
    /// </summary>
    private static MailItem SaveMail(MailStore store, MimeMessage message, string from = "from@test", params string[] to)
    {
        using var data = new MemoryStream();
        message.WriteTo(data);
        return store.Save(TestSupport.Received(Encoding.UTF8.GetString(data.ToArray()), from, to));
    }

    [Fact]
    public void LoadAllIsNewestFirstSkipsCorruptMailsAndFallsBackWithoutMeta()
    {
        var store = new MailStore(TestSupport.NewTempFolder());
        var withMeta = store.Save(TestSupport.Received("Subject: met meta\r\n\r\nx\r\n"));
        var noMeta = store.Save(TestSupport.Received("Subject: zonder meta\r\n\r\nx\r\n"));
        var badMeta = store.Save(TestSupport.Received("Subject: kapotte meta\r\n\r\nx\r\n"));
        // The receive time is set two hours back and the mail is marked read; SaveMeta has to
        // persist both to the .json beside the .eml.
        withMeta.Meta.ReceivedAt = DateTime.Now.AddHours(-2);
        withMeta.IsRead = true;
        store.SaveMeta(withMeta);
        // Without its .json this mail must fall back to the .eml's last write time, here one hour
        // ago.
        File.Delete(Path.ChangeExtension(noMeta.FilePath, ".json"));
        File.SetLastWriteTime(noMeta.FilePath, DateTime.Now.AddHours(-1));
        // Unparsable meta with a file time three hours back: the expected order below shows that
        // the file time is used here as well.
        File.WriteAllText(Path.ChangeExtension(badMeta.FilePath, ".json"), "{ kapot");
        File.SetLastWriteTime(badMeta.FilePath, DateTime.Now.AddHours(-3));
        // An empty .eml must be skipped rather than break loading.
        File.WriteAllText(Path.Combine(store.Folder, "corrupt.eml"), "");

        // A new store on the same folder, so everything is read back from disk rather than from
        // the first instance.
        var loaded = new MailStore(store.Folder).LoadAll();

        // Newest first by receive time: -1h (no meta), -2h (meta), -3h (broken meta).
        Assert.Equal(["zonder meta", "met meta", "kapotte meta"], loaded.Select(m => m.Subject));
        Assert.Equal([false, true, false], loaded.Select(m => m.IsRead));
        Assert.Equal(File.GetLastWriteTime(noMeta.FilePath), loaded[0].ReceivedAt);
    }

    [Fact]
    public void DeleteRemovesTheEmlAndTheJson()
    {
        var store = new MailStore(TestSupport.NewTempFolder());
        store.Delete(store.Save(TestSupport.Received("Subject: weg\r\n\r\nx\r\n")));
        Assert.Empty(Directory.GetFiles(store.Folder));
    }

    [Fact]
    public void ListFieldsFallBackToTheEnvelope()
    {
        var store = new MailStore(TestSupport.NewTempFolder());
        // A whitespace-only subject and no From or To headers, so every list field has to come
        // from the envelope or a placeholder; the pdf part makes HasAttachments true.
        var bare = new MimeMessage { Subject = " ", Body = new Multipart("mixed")
        {
            new TextPart("plain") { Text = "tekst" },
            new MimePart("application", "pdf") { FileName = "a.pdf", Content = new MimeContent(new MemoryStream([1])) },
        } };
        var item = SaveMail(store, bare, "env@test", "x@test", "y@test");
        // Envelope recipients are joined with ", ".
        Assert.Equal(("env@test", "x@test, y@test", "(geen onderwerp)", true),
            (item.From, item.To, item.Subject, item.HasAttachments));

        // With From and To headers present, the headers win over the envelope; a mailbox without a
        // display name shows as the bare address.
        var full = new MimeMessage { Subject = "Hoi", Body = new TextPart("plain") { Text = "tekst" } };
        full.From.Add(new MailboxAddress("Jan", "jan@test"));
        full.To.Add(new MailboxAddress("", "piet@test"));
        item = SaveMail(store, full, "env@test", "x@test");
        Assert.Equal(("Jan <jan@test>", "piet@test", "Hoi", false),
            (item.From, item.To, item.Subject, item.HasAttachments));
    }

    [Fact]
    public void ReadSourceGivesTheFileAsReceivedAndCutsItAt5MB()
    {
        var store = new MailStore(TestSupport.NewTempFolder());
        const string raw = "subject:   zoals   ontvangen\r\n\r\nx\r\n";
        Assert.Equal(raw, store.Save(TestSupport.Received(raw)).ReadSource());

        // A 6 MiB body must be cut: the marker, preceded by a blank line, is searched from one
        // character before 5,242,880, so it must start exactly at 5 MiB.
        var big = store.Save(TestSupport.Received("Subject: groot\r\n\r\n" + new string('x', 6 * 1024 * 1024)));
        var source = big.ReadSource();
        Assert.Equal(5 * 1024 * 1024, source.IndexOf("\r\n\r\n[... afgekapt ...]", 5 * 1024 * 1024 - 1, StringComparison.Ordinal));
        Assert.EndsWith("[... afgekapt ...]", source);
    }

    [Fact]
    public void BuildHtmlInlinesCidPartsAndEscapesPlainText()
    {
        // The reference is written as upper-case "CID:", so the scheme must be matched without
        // regard to case.
        var builder = new BodyBuilder { HtmlBody = "<img src=\"CID:logo@test\">" };
        var image = builder.LinkedResources.Add("logo.png", new byte[] { 1, 2, 3 }, new ContentType("image", "png"));
        image.ContentId = "logo@test";
        var html = MailRenderer.BuildHtml(new MimeMessage { Body = builder.ToMessageBody() });
        // The img src is replaced by a data URI that carries the part's content type and its bytes
        // in base64.
        Assert.Equal("<img src=\"data:image/png;base64,AQID\">", html);

        // A plain-text body is wrapped in a pre element with <, > and & escaped.
        var text = MailRenderer.BuildHtml(new MimeMessage { Body = new TextPart("plain") { Text = "a <b> & c" } });
        Assert.Contains("<pre", text);
        Assert.Contains("a &lt;b&gt; &amp; c</pre>", text);
    }

    [Fact]
    public void AttachmentsAreWrittenDecodedUnderASafeName()
    {
        var file = new MimePart("application", "octet-stream")
        {
            FileName = "map/sub/na\0am.bin",
            Content = new MimeContent(new MemoryStream([0, 1, 2, 255])),
            ContentTransferEncoding = ContentEncoding.Base64,
        };
        // A round trip through WriteTo and Load leaves the part with base64-encoded content, as in
        // a received mail; AttachmentInfo.WriteTo must decode it back to the raw bytes.
        using var reparsed = new MemoryStream();
        file.WriteTo(reparsed);
        reparsed.Position = 0;
        var attachment = new AttachmentInfo(MimeEntity.Load(reparsed));
        // Directory parts of the name are dropped and the NUL character becomes an underscore.
        Assert.Equal("na_am.bin", attachment.SafeFileName);
        using var written = new MemoryStream();
        attachment.WriteTo(written);
        Assert.Equal([0, 1, 2, 255], written.ToArray());

        var inner = new MimeMessage { Subject = "Binnenin", Body = new TextPart("plain") { Text = "ingesloten" } };
        // An embedded message without a file name gets a fixed .eml name and is written as a
        // complete message that loads back.
        var message = new AttachmentInfo(new MessagePart { Message = inner });
        Assert.Equal("bijgevoegd-bericht.eml", message.SafeFileName);
        using var eml = new MemoryStream();
        message.WriteTo(eml);
        var copy = MimeMessage.Load(new MemoryStream(eml.ToArray()));
        Assert.Equal(("Binnenin", "ingesloten"), (copy.Subject, copy.TextBody?.TrimEnd()));
    }

    [Fact]
    public void SettingsDefaultToPort25AndKeepTheSavedPort()
    {
        // With no settings file in the temp data folder the default is 25, and an unreadable file
        // gives the default too.
        Assert.Equal(25, AppSettings.Load().Port);
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllText(AppPaths.SettingsFile, "geen json");
        Assert.Equal(25, AppSettings.Load().Port);

        new AppSettings { Port = 2525 }.Save();
        Assert.Equal(2525, AppSettings.Load().Port);
    }
}
