using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TestMailServer.Mail;

namespace TestMailServer.Smtp;

/// Accepts everything, writes nothing — every received e-mail is handed to the callback
/// and then forgotten on the server side.
///
/// <para>Everything is accepted: any sender, any recipient, any AUTH credentials. AUTH PLAIN and
/// AUTH LOGIN are offered but accept any blob — nothing is checked, no credentials are
/// kept. Only connections from the loopback address are served, and nothing is ever relayed.</para>
///
/// <para>SIZE is advertised and <see cref="SmtpSession"/> drains (without storing) anything over
/// it; TLS is not offered (the EHLO reply simply does not advertise STARTTLS), which is fine for a
/// local test tool.</para>
public sealed class SmtpServer : IDisposable
{
    /// 50 MB — advertised via SIZE; anything over it is drained without being stored (552).
    public const int MaxMessageSize = 50 * 1024 * 1024;

    /// An open connection counts as idle (and is dropped) after this long without activity.
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    public event Action<ReceivedMessage>? MessageReceived;

    public int Port { get; private set; }

    private readonly List<TcpListener> _listeners = [];
    private CancellationTokenSource? _cts;

    public void Start(int port)
    {
        // Restarting releases the previous listeners first, so Start can be called again with
        // another port.
        Stop();
        _cts = new CancellationTokenSource();
        var ipv4 = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
        ipv4.Start();
        _listeners.Add(ipv4);
        if (Socket.OSSupportsIPv6)
        {
            try
            {
                var ipv6 = new TcpListener(IPAddress.IPv6Loopback, port) { ExclusiveAddressUse = true };
                ipv6.Start();
                _listeners.Add(ipv6);
            }
            catch (SocketException) { /* IPv6 listener unavailable — IPv4 is enough. */ }
        }
        // Port changes only once the IPv4 listener is up; if that Start throws, the old value
        // stays.
        Port = port;
        foreach (var listener in _listeners)
            _ = AcceptLoopAsync(listener, _cts.Token);
    }

    public void Stop()
    {
        // Cancelling ends the accept loops; listener.Stop makes any pending accept throw, which
        // those loops also treat as an exit.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        foreach (var listener in _listeners)
            listener.Stop();
        _listeners.Clear();
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { if (ct.IsCancellationRequested) break; continue; }

            _ = Task.Run(() => HandleClient(client));
        }
    }

    private void HandleClient(TcpClient client)
    {
        using (client)
        {
            try
            {
                var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
                // A non-loopback peer is closed without even the 220 greeting.
                if (!IPAddress.IsLoopback(remote.Address))
                    return;

                // An idle client must not linger for the server's lifetime.
                client.SendTimeout = client.ReceiveTimeout = (int)IdleTimeout.TotalMilliseconds;
                using var stream = client.GetStream();
                new SmtpSession(stream, remote, OnMessage).Run();
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Raised on the session's thread-pool thread; an exception from a handler reaches Deliver's
    /// catch and becomes a 451.
    /// </summary>
    private void OnMessage(ReceivedMessage message) => MessageReceived?.Invoke(message);
}

/// Minimal SMTP: EHLO/HELO, AUTH (accepts anything), MAIL FROM (any sender), RCPT TO (any
/// recipient), DATA, RSET, NOOP, VRFY, HELP, QUIT. Everything is accepted, nothing is relayed.
internal sealed class SmtpSession
{
    private const int MaxCommandLength = 64 * 1024;             // longest SMTP command line (RFC 5321)
    private const int MaxRecipients = 1000;                     // per-transaction RCPT cap

    private static readonly byte[] CrLf = "\r\n"u8.ToArray();

    private readonly Stream _stream;
    private readonly BufferedStream _input;
    private readonly IPEndPoint _remote;
    private readonly Action<ReceivedMessage> _onMessage;
    private readonly MemoryStream _line = new();                // reused across commands
    private readonly List<string> _recipients = [];
    private string? _from;
    private string _clientName = "";

    public SmtpSession(Stream stream, IPEndPoint remote, Action<ReceivedMessage> onMessage)
    {
        _stream = stream;
        // Reads go byte by byte through this buffer; replies are written to _stream directly,
        // bypassing it.
        _input = new BufferedStream(stream, MaxCommandLength);
        _remote = remote;
        _onMessage = onMessage;
    }

    public void Run()
    {
        Reply("220 localhost TestMailServer ESMTP ready");

        while (true)
        {
            var line = ReadCommand();
            if (line is null) break;

            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line[..space]).ToUpperInvariant();
            var arg = space < 0 ? "" : line[(space + 1)..].Trim();

            switch (verb)
            {
                case "HELO":
                    _clientName = arg;
                    Reset();
                    Reply("250 localhost");
                    break;
                case "EHLO":
                    _clientName = arg;
                    Reset();
                    // No "STARTTLS" here: this tool offers no TLS, so the capability is not advertised.
                    Reply(
                        "250-localhost",
                        $"250-SIZE {SmtpServer.MaxMessageSize}",
                        "250-8BITMIME",
                        "250-SMTPUTF8",
                        "250-AUTH PLAIN LOGIN",
                        "250 HELP");
                    break;
                case "MAIL":
                    if (!TryGetPath(arg, "FROM:", out var from)) { Reply("501 Syntax: MAIL FROM:<address>"); break; }
                    // A new MAIL discards recipients of any earlier, unfinished transaction.
                    Reset();
                    _from = from;          // any sender, nothing is checked
                    Reply("250 OK");
                    break;
                case "RCPT":
                    if (_from is null) { Reply("503 Send MAIL FROM first"); break; }
                    if (!TryGetPath(arg, "TO:", out var to)) { Reply("501 Syntax: RCPT TO:<address>"); break; }
                    // 452 is a temporary refusal: recipients accepted so far stay and DATA can
                    // still proceed.
                    if (_recipients.Count >= MaxRecipients) { Reply("452 Too many recipients"); break; }
                    _recipients.Add(to);   // any recipient, nothing is relayed
                    Reply("250 OK");
                    break;
                case "DATA":
                    if (_from is null || _recipients.Count == 0) { Reply("503 Send MAIL FROM and RCPT TO first"); break; }
                    Reply("354 End data with <CR><LF>.<CR><LF>");
                    var data = ReadData();
                    if (data is null) return;    // connection lost mid-message — nothing to store
                    // ReadData returns an empty array after an over-limit message; the body was
                    // already drained, so the session stays in step.
                    if (data.Length == 0) Reply("552 Message exceeds maximum size");
                    else Deliver(data);
                    // Whether stored or rejected, the transaction ends here; the next message
                    // needs a fresh MAIL FROM.
                    Reset();
                    break;
                case "RSET":
                    Reset();
                    Reply("250 OK");
                    break;
                case "NOOP":
                    Reply("250 OK");
                    break;
                case "VRFY":
                    Reply("252 Cannot VRFY user, but will accept message");
                    break;
                case "HELP":
                    Reply("214 TestMailServer accepts everything and delivers nothing");
                    break;
                case "STARTTLS":
                    Reply("454 TLS not available");
                    break;
                case "AUTH":
                    // False only when the connection closed during the exchange.
                    if (!HandleAuth(arg)) return;  // client went silent mid-exchange
                    break;
                case "QUIT":
                    Reply("221 Bye");
                    return;
                default:
                    Reply("500 Command not recognized");
                    break;
            }
        }
    }

    /// Hand the message to the store, from memory. Accepted regardless of sender or recipient.
    private void Deliver(byte[] data)
    {
        try
        {
            // A copy of the recipients, because Reset clears the list right after delivery.
            _onMessage(new ReceivedMessage(data, _from ?? "", _recipients.ToList(), _clientName, _remote));
            Reply("250 OK: message accepted");
        }
        catch (Exception ex)
        {
            // 451 = local error; the sender may retry — better than pretending the mail is gone.
            Reply("451 Could not store message: " + ex.Message.ReplaceLineEndings(" "));
        }
    }

    private bool HandleAuth(string arg)
    {
        // Nothing is checked, no credentials are kept — always accepted once the
        // exchange is complete.
        var parts = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var method = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
        // With an initial response on the AUTH line, no 334 prompt is sent for it.
        var hasInitialResponse = parts.Length > 1;
        switch (method)
        {
            case "PLAIN":
                // Either the initial response came with the command, or "334 " is a bare
                // continuation prompt (RFC 4954). Both lines get skipped, never decoded.
                if (!hasInitialResponse)
                {
                    Reply("334 ");
                    if (ReadCommand() is null) return false;
                }
                break;
            case "LOGIN":
                // "334" is a base64-encoded server challenge per RFC 4954 — the username
                // prompt is base64("Username:"), the password prompt is base64("Password:").
                if (!hasInitialResponse)
                {
                    Reply("334 VXNlcm5hbWU6");   // "Username:"
                    if (ReadCommand() is null) return false;
                }
                Reply("334 UGFzc3dvcmQ6");       // "Password:"
                if (ReadCommand() is null) return false;
                break;
            default:
                Reply("504 Unrecognized authentication type");
                return true;
        }
        Reply("235 Authentication successful");
        return true;
    }

    private void Reset()
    {
        _from = null;
        _recipients.Clear();
    }

    /// Parses `FROM:<addr> ESMTP-params` / `TO:<addr>` (case-insensitive on the keyword);
    /// the address may be bracketed or not.
    private static bool TryGetPath(string arg, string prefix, out string address)
    {
        address = "";
        if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var rest = arg[prefix.Length..].Trim();
        if (rest.StartsWith('<'))
        {
            var close = rest.IndexOf('>');
            if (close < 0) return false;
            // "<>" yields an empty address; _from then is "" rather than null, so RCPT is still
            // allowed.
            address = rest[1..close];
        }
        else
        {
            var space = rest.IndexOf(' ');
            // Without brackets the address ends at the first space, dropping any ESMTP parameters.
            address = space < 0 ? rest : rest[..space];
        }
        return true;
    }

    /// Command reading — a line buffer that reuses its backing array, so hostile clients
    /// can't drip-feed makeshift big allocations (lines are capped at ~64 KB).
    private string? ReadCommand()
    {
        if (!ReadLine(MaxCommandLength)) return null;
        // GetBuffer returns the whole backing array; only the first Length bytes belong to this
        // line.
        return Encoding.UTF8.GetString(_line.GetBuffer(), 0, (int)_line.Length);
    }

    /// DATA section: lines until `<CR><LF>.<CR><LF>` (dot-stuffed per RFC 5321 4.5.2).
    /// Returns the message bytes with the leading dot of every dot-stuffed line removed — or an empty
    /// array when the message is over SIZE, in which case the caller replies 552. Null means the
    /// connection dropped mid-message and nothing should be stored.
    /// Bare LFs are normalized to CRLF so the stored .eml always has proper line endings.
    private byte[]? ReadData()
    {
        using var message = new MemoryStream();
        var overLimit = false;
        while (true)
        {
            // Uncapped: real header blocks (received chains, DKIM signatures, big raw
            // MIME parts) exceed 64 KB and SMTP has no line-length limit anyway.
            if (!ReadLine(int.MaxValue)) return null;
            var buf = _line.GetBuffer();
            var len = (int)_line.Length;
            // The CR is already stripped, so a lone "." is the end; a stuffed ".." line is not,
            // and loses one dot below.
            if (len == 1 && buf[0] == '.') break;      // terminator
            if (!overLimit)
            {
                // Example: "..foo" is stored as ".foo", and a stored "." can only come from "..".
                var start = len > 0 && buf[0] == '.' ? 1 : 0;   // dot-unstuffing
                message.Write(buf, start, len - start);
                message.Write(CrLf);                   // normalized: line + CRLF
                // Checked after each line, so the buffer may pass the limit by one line before it
                // is emptied; exactly MaxMessageSize bytes is still accepted.
                if (message.Length > SmtpServer.MaxMessageSize)
                {
                    overLimit = true;
                    // Reading continues to the terminator so the following bytes are read as
                    // commands again, not as message body.
                    message.SetLength(0);              // drop what arrived; keep reading to resync
                }
            }
        }
        return overLimit ? [] : message.ToArray();
    }

    /// One LF-terminated line into the reused buffer (CR+LF stripped);
    /// returns false on connection close. Bytes past <paramref name="maxLength"/> are
    /// read but not stored (an over-long header field must not poison the parser).
    private bool ReadLine(int maxLength)
    {
        _line.SetLength(0);
        while (true)
        {
            var b = _input.ReadByte();
            if (b < 0) return false;
            if (b == '\n') break;
            // Bytes past maxLength are still consumed up to the LF, keeping the next line aligned.
            if (_line.Length < maxLength) _line.WriteByte((byte)b);
        }
        // One trailing CR is stripped; a bare LF also ends a line, which is how bare LFs become
        // CRLF in ReadData.
        if (_line.Length > 0 && _line.GetBuffer()[_line.Length - 1] == '\r')
            _line.SetLength(_line.Length - 1);
        return true;
    }

    private void Reply(params string[] lines)
    {
        var text = string.Concat(lines.Select(l => l + "\r\n"));
        var bytes = Encoding.ASCII.GetBytes(text);
        _stream.Write(bytes);
        _stream.Flush();
    }
}
