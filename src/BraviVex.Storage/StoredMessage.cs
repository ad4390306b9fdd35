/*
 * Holds one stored message's addresses, body, flags, sender checks and attachments as immutable
 * records, with the attachment flag derived from the list rather than kept as its own value.
 */
namespace BraviVex.Storage;

/// <summary>
/// A received or sent message as kept in the message store.
/// </summary>
public sealed record StoredMessage
{
    public Guid Id { get; init; }

    /// <summary>Per-store sequential UID, assigned by the store (IMAP UID).</summary>
    public int Uid { get; init; }

    public MessageFolder Folder { get; init; }
    public required string FromAddress { get; init; }
    public string? FromDisplayName { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a message built without recipients reads as zero addresses
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> ToAddresses { get; init; } = [];
    public string? Subject { get; init; }
    public string Body { get; init; } = "";
    public DateTimeOffset ReceivedAt { get; init; }
    public DateTimeOffset? SentAt { get; init; }
    public string? ThreadId { get; init; }
    public bool IsRead { get; init; }
    public bool IsFlagged { get; init; }
    public bool IsAnswered { get; init; }
    public bool IsDeleted { get; init; }
    /// <summary>
    /// Nullable, so null is a third state apart from true and false.
    /// </summary>
    public bool? SignatureValid { get; init; }
    public int? PowDifficulty { get; init; }
    public bool SenderKeyCompromised { get; init; }
    public string? SenderKeyStatus { get; init; }
    public IReadOnlyList<StoredAttachment> Attachments { get; init; } = [];
    /// <summary>
    /// Computed on each read from Attachments, so it cannot drift from the list; the empty default
    /// gives false.
    /// </summary>
    public bool HasAttachments => Attachments.Count > 0;
}

/// <summary>
/// An attachment of a stored message.
/// </summary>
public sealed record StoredAttachment
{
    public Guid Id { get; init; }
    public Guid MessageId { get; init; }
    public required string Filename { get; init; }
    public required string ContentType { get; init; }
    /// <summary>
    /// Required at creation, so every attachment is built with its content bytes.
    /// </summary>
    public required byte[] Data { get; init; }
    public string? ContentId { get; init; }
    public bool IsInline { get; init; }
}
