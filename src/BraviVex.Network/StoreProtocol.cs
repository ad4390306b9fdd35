namespace BraviVex.Network;

using System.Text.Json.Serialization;

/// <summary>
/// Represents a store request from a client to a store node.
/// </summary>
public sealed record StoreRequest
{
    /// <summary>
    /// Gets or sets the message ID (must match the internal payload's message ID).
    /// </summary>
    public Guid MessageId { get; init; }

    /// <summary>
    /// Gets or sets the recipient's public key hash (for routing and authorization).
    /// </summary>
    public required byte[] RecipientKeyHash { get; init; }

    /// <summary>
    /// Gets or sets the encrypted message payload.
    /// </summary>
    public required byte[] Payload { get; init; }

    /// <summary>
    /// Gets or sets the client timestamp (Unix milliseconds, UTC).
    /// </summary>
    public long TimestampUnixMs { get; init; }

    /// <summary>
    /// Gets or sets the time-to-live in seconds. Node may enforce maximum TTL.
    /// </summary>
    public int TtlSeconds { get; init; }

    /// <summary>
    /// Gets or sets an optional digital signature over the store request headers
    /// to prevent relay abuse. Binds recipient, message ID, payload hash, timestamp, TTL.
    /// </summary>
    public byte[]? SenderSignature { get; init; }
}

/// <summary>
/// Represents a store response from a store node.
/// </summary>
public sealed record StoreResponse
{
    /// <summary>
    /// Gets or sets whether the store request was accepted.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets or sets an error message if the request failed.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Gets or sets the message ID assigned by the node (for confirmation).
    /// </summary>
    public Guid MessageId { get; init; }
}

/// <summary>
/// Represents a fetch request from a recipient to a store node.
/// </summary>
public sealed record FetchRequest
{
    /// <summary>
    /// Gets or sets the recipient's public key hash (for routing and authorization).
    /// </summary>
    public required byte[] RecipientKeyHash { get; init; }

    /// <summary>
    /// Gets or sets the "since" timestamp (Unix milliseconds) to fetch only new messages.
    /// 0 means fetch all available messages.
    /// </summary>
    public long SinceTimestampUnixMs { get; init; }

    /// <summary>
    /// Gets or sets the limit on the number of messages to return per fetch.
    /// </summary>
    public int Limit { get; init; } = 100;

    /// <summary>
    /// Gets or sets a signature/proof that the requesting recipient owns the key hash.
    /// Prevents unauthorized fetching.
    /// </summary>
    public byte[]? OwnershipProof { get; init; }
}

/// <summary>
/// Represents a fetch response from a store node.
/// </summary>
public sealed record FetchResponse
{
    /// <summary>
    /// Gets or sets the stored async messages available for the recipient.
    /// </summary>
    public IReadOnlyList<StoredNetworkMessage> Messages { get; init; } = Array.Empty<StoredNetworkMessage>();

    /// <summary>
    /// Gets or sets whether more messages are available (pagination hint).
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>
    /// Gets or sets an error message if the request failed.
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>
/// Network DTO for a stored async message returned by a store node.
/// </summary>
public sealed record StoredNetworkMessage
{
    /// <summary>
    /// Gets or sets the message ID.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets or sets the recipient's key hash.
    /// </summary>
    public required byte[] RecipientKeyHash { get; init; }

    /// <summary>
    /// Gets or sets the encrypted payload.
    /// </summary>
    public required byte[] Payload { get; init; }

    /// <summary>
    /// Gets or sets the original timestamp (Unix milliseconds).
    /// </summary>
    public long TimestampUnixMs { get; init; }

    /// <summary>
    /// Gets or sets the expiration time (Unix milliseconds).
    /// </summary>
    public long ExpiresAtUnixMs { get; init; }

    /// <summary>
    /// Gets or sets the sender's signature over the message.
    /// </summary>
    public byte[]? SenderSignature { get; init; }
}
