using BraviVex.Core;

namespace BraviVex.Crypto;

/// <summary>
/// Represents an email attachment with encryption support
/// </summary>
public sealed class Attachment
{
    /// <summary>
    /// The filename of the attachment
    /// </summary>
    public required string Filename { get; init; }
    
    /// <summary>
    /// The MIME content type (e.g., "application/pdf", "image/png")
    /// </summary>
    public required string ContentType { get; init; }
    
    /// <summary>
    /// The binary data of the attachment
    /// </summary>
    public required byte[] Data { get; init; }
    
    /// <summary>
    /// Content-ID for inline attachments (e.g., embedded images in HTML)
    /// </summary>
    public string? ContentId { get; init; }
    
    /// <summary>
    /// Whether this attachment is inline (part of email content) or a regular attachment
    /// </summary>
    public bool IsInline { get; init; }
    
    /// <summary>
    /// Size of the attachment in bytes
    /// </summary>
    public int Size => Data.Length;
}
