using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using TestMailServer.Smtp;

namespace TestMailServer.Tests;

internal static class TestSupport
{
    /// AppPaths follows LocalApplicationData (XDG_DATA_HOME on Linux): keep the tests' settings in a temp folder.
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempFolder());

    public static string NewTempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "TestMailServer.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// Starts the server on a free loopback port.
    public static SmtpServer StartServer()
    {
        // Port 0 makes the OS pick a free loopback port. The probe is stopped so the server can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new SmtpServer();
        server.Start(port);
        return server;
    }

    public static ReceivedMessage Received(string data, string from = "from@test", params string[] to) =>
        new(Encoding.UTF8.GetBytes(data), from, to, "client", new IPEndPoint(IPAddress.Loopback, 0));
}

/// A bare SMTP client over TCP: sends a line, returns the reply's lines.
internal sealed class SmtpTestClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly StreamReader _reader;

    public SmtpTestClient(int port)
    {
        // A missing reply fails the test after 10 seconds instead of hanging.
        _tcp = new TcpClient { ReceiveTimeout = 10_000 };
        _tcp.Connect(IPAddress.Loopback, port);
        _stream = _tcp.GetStream();
        _reader = new StreamReader(_stream, Encoding.ASCII);
        Assert.StartsWith("220", Read());
    }

    public string Send(string line)
    {
        Write(line + "\r\n");
        return Read();
    }

    /// MAIL FROM, RCPT TO and DATA, up to the 354 that asks for the message.
    public void BeginData()
    {
        Send("MAIL FROM:<app@test>");
        Send("RCPT TO:<a@test>");
        Assert.StartsWith("354", Send("DATA"));
    }

    public void Write(string text) => _stream.Write(Encoding.UTF8.GetBytes(text));

    public void Write(byte[] bytes) => _stream.Write(bytes);

    private string Read()
    {
        var reply = new StringBuilder();
        string? line;
        do
        {
            // A closed connection throws instead of returning a partial reply.
            line = _reader.ReadLine() ?? throw new IOException("connection closed");
            reply.AppendLine(line);
        } while (line.Length > 3 && line[3] == '-');
        return reply.ToString();
    }

    public void Dispose() => _tcp.Dispose();
}
