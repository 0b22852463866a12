using System.Net;

namespace TestMailServer.Smtp;

/// <summary>
/// Een volledig ontvangen e-mailbericht samen met de envelop waarmee het bericht binnenkwam.
/// </summary>
/// <param name="Data">De ruwe inhoud van het bericht.</param>
/// <param name="EnvelopeFrom">Het adres uit de MAIL FROM-opdracht.</param>
/// <param name="EnvelopeTo">De adressen uit de RCPT TO-opdrachten.</param>
/// <param name="ClientName">De naam die de client heeft doorgegeven bij HELO/EHLO.</param>
/// <param name="RemoteEndPoint">Het adres/de poort van de client.</param>
public sealed record ReceivedMessage(
    byte[] Data,
    string EnvelopeFrom,
    IReadOnlyList<string> EnvelopeTo,
    string ClientName,
    IPEndPoint RemoteEndPoint);
