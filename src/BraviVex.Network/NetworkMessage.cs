namespace BraviVex.Network;

/// <summary>
/// Represents a message published over the P2P network.
/// </summary>
public sealed record NetworkMessage
{
    /// <summary>
    /// Gets the unique message identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the SHA256 hash of the recipient's public key (for routing).
    /// </summary>
    public required byte[] RecipientKeyHash { get; init; }

    /// <summary>
    /// Gets the encrypted payload.
    /// </summary>
    public required byte[] Payload { get; init; }

    /// <summary>
    /// Gets the timestamp when the message was created.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Gets the TTL (time to live) for the message.
    /// </summary>
    public TimeSpan TTL { get; init; }

    /// <summary>
    /// Gets whether the message has expired.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow > Timestamp + TTL;
}
