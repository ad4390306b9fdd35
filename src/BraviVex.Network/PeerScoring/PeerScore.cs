namespace BraviVex.Network.PeerScoring;

/// <summary>
/// Represents a peer's score for gossip behavior evaluation.
/// </summary>
public sealed record PeerScore
{
    /// <summary>The peer's unique identifier (Peer ID).</summary>
    public required string PeerId { get; init; }

    /// <summary>Number of good messages this peer has forwarded.</summary>
    public int GoodForwards { get; init; }

    /// <summary>Number of bad messages this peer has forwarded.</summary>
    public int BadForwards { get; init; }

    /// <summary>Current calculated score (goodForwards - badForwards * penalty).</summary>
    public int Score { get; init; }

    /// <summary>Whether the peer is currently banned.</summary>
    public bool IsBanned { get; init; }

    /// <summary>Timestamp of the last activity from this peer.</summary>
    public DateTimeOffset LastActivity { get; init; }

    /// <summary>Timestamp when the peer was banned (if applicable).</summary>
    public DateTimeOffset? BannedAt { get; init; }

    /// <summary>Ban expiry time if the peer is banned.</summary>
    public DateTimeOffset? BanExpiry { get; init; }

    /// <summary>Number of times this peer has been banned.</summary>
    public int BanCount { get; init; }
}
