/*
 * Drives a real SmtpServer on a loopback port through SmtpTestClient, sending raw command lines
 * and checking the reply codes. Delivery is observed through the server's MessageReceived event,
 * either passed to a MailStore so the written files can be checked or collected in a queue. Each
 * test starts its own server on a free port.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using TestMailServer.Mail;
using TestMailServer.Smtp;

namespace TestMailServer.Tests;

public class SmtpTests
{
    [Fact]
    public void ReceivedMailIsStoredAsEmlAndJsonWithItsEnvelope()
    {
        var store = new MailStore(TestSupport.NewTempFolder());
        using var server = TestSupport.StartServer();
        server.MessageReceived += message => store.Save(message);   // as MainWindow.OnMessageReceived

        // The client is disposed after QUIT, before the files are inspected.
        using (var client = new SmtpTestClient(server.Port))
        {
            Assert.Contains("250-AUTH PLAIN LOGIN", client.Send("EHLO tester"));
            // A SIZE parameter after the reverse path is accepted.
            Assert.StartsWith("250", client.Send("MAIL FROM:<app@test> SIZE=100"));
            Assert.StartsWith("250", client.Send("RCPT TO:<a@test>"));
            // A recipient without angle brackets is accepted as well; the meta stores both as bare
            // addresses.
            Assert.StartsWith("250", client.Send("RCPT TO:b@test"));
            Assert.StartsWith("354", client.Send("DATA"));
            // The doubled leading dot is unstuffed to one, and the lone "." line ends the data
            // without being stored.
            Assert.StartsWith("250", client.Send("Subject: Hallo\r\n\r\n..punt\r\n."));
            Assert.StartsWith("221", client.Send("QUIT"));
        }

        var eml = Assert.Single(Directory.GetFiles(store.Folder, "*.eml"));
        Assert.Equal("Subject: Hallo\r\n\r\n.punt\r\n", File.ReadAllText(eml));
        var meta = JsonSerializer.Deserialize<MailMeta>(File.ReadAllText(Path.ChangeExtension(eml, ".json")))!;
        Assert.Equal("app@test", meta.EnvelopeFrom);
        Assert.Equal(["a@test", "b@test"], meta.EnvelopeTo);
        // ClientName is taken from the EHLO argument.
        Assert.Equal("tester", meta.ClientName);
        Assert.False(meta.IsRead);
    }

    [Fact]
    public void CommandsOutOfOrderOrUnknownAreRefusedAndAuthAcceptsAnything()
    {
        using var server = TestSupport.StartServer();
        using var client = new SmtpTestClient(server.Port);
        client.Send("HELO tester");
        // RCPT before MAIL is out of sequence (503); MAIL without "FROM:" is a syntax error (501).
        Assert.StartsWith("503", client.Send("RCPT TO:<a@test>"));
        Assert.StartsWith("501", client.Send("MAIL <app@test>"));
        client.Send("MAIL FROM:<app@test>");
        Assert.StartsWith("503", client.Send("DATA"));
        client.Send("RCPT TO:<a@test>");
        // RSET drops the sender and the recipients, so RCPT is out of sequence again.
        Assert.StartsWith("250", client.Send("RSET"));
        Assert.StartsWith("503", client.Send("RCPT TO:<a@test>"));
        Assert.StartsWith("500", client.Send("FOO"));
        Assert.StartsWith("454", client.Send("STARTTLS"));

        // AUTH PLAIN with credentials on the line succeeds at once; without them a 334 asks for
        // them on the next line. Any credentials are accepted.
        Assert.StartsWith("235", client.Send("AUTH PLAIN AHVzZXIAcGFzcw=="));
        Assert.StartsWith("334", client.Send("AUTH PLAIN"));
        Assert.StartsWith("235", client.Send("AHVzZXIAcGFzcw=="));
        // AUTH LOGIN gives two 334 prompts before the 235; an unsupported mechanism gets 504.
        Assert.StartsWith("334 VXNlcm5hbWU6", client.Send("AUTH LOGIN"));
        Assert.StartsWith("334 UGFzc3dvcmQ6", client.Send("dXNlcg=="));
        Assert.StartsWith("235", client.Send("cGFzcw=="));
        Assert.StartsWith("504", client.Send("AUTH CRAM-MD5"));
        Assert.StartsWith("250", client.Send("NOOP"));
    }

    [Fact]
    public void DataIsDeliveredOnlyWhenCompleteAndWithinTheSizeLimit()
    {
        var delivered = new ConcurrentQueue<ReceivedMessage>();
        using var server = TestSupport.StartServer();
        server.MessageReceived += delivered.Enqueue;

        // This connection closes in the middle of DATA without the terminating dot; the empty
        // queue checked below shows it was not delivered.
        using (var dropped = new SmtpTestClient(server.Port))
        {
            dropped.BeginData();
            dropped.Write("Subject: half\r\n\r\nnever ended\r\n");
        }

        using var client = new SmtpTestClient(server.Port);
        client.BeginData();
        // Each line is 1,024 bytes, and the loop stops only once more than MaxMessageSize bytes
        // have been sent, so the message goes over the limit by at most one line.
        var line = Encoding.ASCII.GetBytes(new string('x', 1022) + "\r\n");
        for (var sent = 0; sent <= SmtpServer.MaxMessageSize; sent += line.Length)
        {
            client.Write(line);
        }
        Assert.StartsWith("552", client.Send("."));
        Assert.Empty(delivered);

        // The same session can start a new transaction after the 552.
        client.BeginData();
        // Bare LF line endings are delivered normalized to CRLF.
        Assert.StartsWith("250", client.Send("Subject: kaal\n\nregel\n."));
        Assert.Equal("Subject: kaal\r\n\r\nregel\r\n", Encoding.UTF8.GetString(Assert.Single(delivered).Data));
    }

    [Fact]
    public void AStoreThatCannotWriteIsAnswered451AndTheSessionGoesOn()
    {
        var folder = TestSupport.NewTempFolder();
        var store = new MailStore(folder);
        // The folder is removed after the store is created, so saving fails; the server answers
        // 451 and keeps the session open for the next MAIL.
        Directory.Delete(folder);
        using var server = TestSupport.StartServer();
        server.MessageReceived += message => store.Save(message);

        using var client = new SmtpTestClient(server.Port);
        client.BeginData();
        Assert.StartsWith("451", client.Send("Subject: x\r\n\r\ny\r\n."));
        Assert.StartsWith("250", client.Send("MAIL FROM:<app@test>"));
    }
}
