/*
 * Builds plain-text RFC 2822 messages as strings, either from a decrypted message or from loose
 * fields, always with a single text/plain UTF-8 body and 8bit transfer encoding. Both builders
 * write headers through the same helpers. Addresses without an '@' get @bravivex.local appended,
 * and header values lose their line breaks and are wrapped as a base64 encoded word when they
 * contain non-ASCII characters. ToRfc2822 also adds BraviVex headers for the sender key, the
 * signature result and any extra message headers, skipping names that clash with the standard
 * header set.
 */
using System.Text;
using BraviVex.Crypto;

namespace BraviVex.Gateway;

/// <summary>
/// Converts BraviVex messages to SMTP/POP3 compatible RFC 822 format.
/// </summary>
public static class MessageConverter
{
    /// <summary>
    /// Converts a PlaintextMessage to RFC 2822/MIME format.
    /// </summary>
    public static string ToRfc2822(
        PlaintextMessage message,
        string senderAddress,
        string recipientAddress,
        byte[]? senderPublicKey = null,
        bool signatureValid = true)
    {
        var sb = new StringBuilder();
        
        // Headers - use @bravivex.local for normalization
        sb.AppendLine($"From: {EnsureLocalDomain(senderAddress)}");
        sb.AppendLine($"To: {EnsureLocalDomain(recipientAddress)}");
        sb.AppendLine($"Subject: {EncodeHeaderValue(message.Subject)}");
        sb.AppendLine($"Date: {MimeKit.Utils.DateUtils.FormatDate(message.Timestamp)}");
        // The message id becomes the local part of the Message-ID, always under the bravivex.local
        // domain.
        sb.AppendLine($"Message-ID: <{message.Id}@bravivex.local>");
        
        // Include sender public key for authenticity verification
        if (senderPublicKey is not null)
        {
            // The raw key bytes are written as base64, so the header stays ASCII.
            sb.AppendLine($"X-BraviVex-Sender-Key: {Convert.ToBase64String(senderPublicKey)}");
        }
        
        // Include signature validity
        sb.AppendLine($"X-BraviVex-Signature-Valid: {signatureValid.ToString().ToLowerInvariant()}");
        
        // Custom BraviVex headers
        sb.AppendLine($"X-BraviVex-Version: 1");
        
        // Additional headers from message
        foreach (var header in message.Headers)
        {
            // Names that match a standard header, ignoring case, are dropped. The rest are written
            // with an X-BraviVex- prefix, so a message header can never duplicate or replace From,
            // Subject or the MIME headers above.
            if (!IsReservedHeader(header.Key))
            {
                sb.AppendLine($"X-BraviVex-{SanitizeHeaderName(header.Key)}: {EncodeHeaderValue(header.Value)}");
            }
        }
        
        // MIME headers
        sb.AppendLine("MIME-Version: 1.0");
        sb.AppendLine("Content-Type: text/plain; charset=utf-8");
        sb.AppendLine("Content-Transfer-Encoding: 8bit");
        // The empty line ends the header block; everything after it is the body, appended
        // unchanged.
        sb.AppendLine();
        
        // Body
        sb.Append(message.Body);
        
        return sb.ToString();
    }

    /// <summary>
    /// Creates RFC 2822 from raw components.
    /// </summary>
    public static string CreateRfc2822(
        string from,
        string to,
        string subject,
        string body,
        DateTimeOffset timestamp,
        Guid messageId)
    {
        var sb = new StringBuilder();
        
        sb.AppendLine($"From: {EnsureLocalDomain(from)}");
        sb.AppendLine($"To: {EnsureLocalDomain(to)}");
        sb.AppendLine($"Subject: {EncodeHeaderValue(subject)}");
        sb.AppendLine($"Date: {MimeKit.Utils.DateUtils.FormatDate(timestamp)}");
        sb.AppendLine($"Message-ID: <{messageId}@bravivex.local>");
        sb.AppendLine("MIME-Version: 1.0");
        sb.AppendLine("Content-Type: text/plain; charset=utf-8");
        sb.AppendLine("Content-Transfer-Encoding: 8bit");
        sb.AppendLine();
        sb.Append(body);
        
        return sb.ToString();
    }

    /// <summary>
    /// Empty or null values are returned unchanged. Otherwise line breaks become spaces, and a
    /// value with any character above 127 is base64-encoded as a whole into one UTF-8 encoded word,
    /// for example "=?UTF-8?B?...?=".
    /// </summary>
    private static string EncodeHeaderValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Header values must stay on a single line
        value = RemoveLineBreaks(value);
            
        // Check if encoding is needed (non-ASCII characters)
        if (!value.Any(c => c > 127))
            return value;
            
        // Use UTF-8 Base64 encoding
        var bytes = Encoding.UTF8.GetBytes(value);
        var encoded = Convert.ToBase64String(bytes);
        return $"=?UTF-8?B?{encoded}?=";
    }

    private static string RemoveLineBreaks(string value)
    {
        // CRLF is replaced first so that it becomes one space, not two. For example, "a\r\nb"
        // becomes "a b".
        return value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Removes control characters, whitespace and colons, so that the name cannot end the field
    /// name early or break the line. For example, "X Foo:Bar" becomes "XFooBar".
    /// </summary>
    private static string SanitizeHeaderName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        // Field names consist of printable characters other than colon
        return new string(name.Where(c => !char.IsControl(c) && !char.IsWhiteSpace(c) && c != ':').ToArray());
    }

    private static bool IsReservedHeader(string headerName)
    {
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "From",
            "To",
            "Cc",
            "Bcc",
            "Subject",
            "Date",
            "Message-ID",
            "MIME-Version",
            "Content-Type",
            "Content-Transfer-Encoding",
            "Reply-To",
            "Sender",
            "Return-Path"
        };
        
        return reserved.Contains(headerName);
    }

    private static string EnsureLocalDomain(string address)
    {
        if (string.IsNullOrEmpty(address))
            return address;

        address = RemoveLineBreaks(address);
            
        // If already has a domain, return as-is
        if (address.Contains('@'))
            return address;
            
        // Add @bravivex.local
        return $"{address}@bravivex.local";
    }
}
