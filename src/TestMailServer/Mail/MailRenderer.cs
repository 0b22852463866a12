using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;

namespace TestMailServer.Mail;

/// Builds the document for WebView2: the HTML body (cid: references swapped for data: URIs)
/// or an escaped pre block of the plain text. Always runs on the full stored .eml, since the list
/// only keeps headers in memory.
public static class MailRenderer
{
    public static string BuildHtml(MimeMessage message)
    {
        var html = message.HtmlBody;
        if (html is not null)
        {
            foreach (var part in message.BodyParts.OfType<MimePart>())
            {
                if (string.IsNullOrEmpty(part.ContentId) || part.Content is null) continue;
                var cid = "cid:" + part.ContentId;
                using var data = new MemoryStream();
                part.Content.DecodeTo(data);
                var uri = "data:" + part.ContentType.MimeType + ";base64," + Convert.ToBase64String(data.ToArray());
                // The evaluator returns uri as is, so a "$" in it is never read as a group
                // reference; IgnoreCase also swaps "CID:" spellings.
                html = Regex.Replace(html, Regex.Escape(cid), _ => uri, RegexOptions.IgnoreCase);
            }
            return html;
        }

        // With neither an HTML nor a text body this still yields a page, holding an empty pre
        // block.
        var text = message.TextBody ?? "";
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" +
            "<pre style=\"white-space:pre-wrap;font-family:Consolas,monospace;font-size:13px\">" +
            WebUtility.HtmlEncode(text) + "</pre></body></html>";
    }

}
