using MimeKit;
using System.IO;

namespace TestMailServer;

/// <summary>
/// Een bijlage van een geparste mail, netjes weergebaar in de bijlagelijst.
/// </summary>
public sealed class AttachmentInfo
{
    private readonly MimeEntity _entity;

    public AttachmentInfo(MimeEntity entity)
    {
        _entity = entity;
        // Fixed fallback names mean several attachments can share one FileName.
        FileName = entity switch
        {
            MimePart part when !string.IsNullOrEmpty(part.FileName) => part.FileName,
            MessagePart => "bijgevoegd-bericht.eml",
            _ => "bijlage",
        };
    }

    public string FileName { get; }

    public string Label => "📎 " + FileName;

    /// <summary>
    /// Bestandsnaam zonder padcomponenten of tekens die niet mogen in een bestandsnaam.
    /// </summary>
    public string SafeFileName => string.Concat(Path.GetFileName(FileName)
        .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// De bijlage uitpakken naar een stream.
    /// </summary>
    public void WriteTo(Stream stream)
    {
        // Other entity types, or parts without content, write nothing to the stream.
        switch (_entity)
        {
            case MessagePart messagePart when messagePart.Message != null:
                // An attached message is written whole, headers included, matching the .eml name.
                messagePart.Message.WriteTo(stream);
                break;
            case MimePart part when part.Content != null:
                // DecodeTo undoes the transfer encoding, e.g. base64, so the stream receives the
                // original bytes.
                part.Content.DecodeTo(stream);
                break;
        }
    }
}
