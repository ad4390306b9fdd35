namespace BraviVex.Network;

/// <summary>
/// Represents the current P2P network status.
/// </summary>
public sealed class NetworkStatus
{
    /// <summary>
    /// Gets whether the network service is connected.
    /// </summary>
    public bool IsConnected { get; init; }

    /// <summary>
    /// Gets the number of connected peers.
    /// </summary>
    public int PeerCount { get; init; }

    /// <summary>
    /// Gets the number of pending outbound messages.
    /// </summary>
    public int PendingMessages { get; init; }

    /// <summary>
    /// Gets the total messages received.
    /// </summary>
    public long MessagesReceived { get; init; }

    /// <summary>
    /// Gets the total messages sent.
    /// </summary>
    public long MessagesSent { get; init; }

    /// <summary>
    /// Gets a human-readable status message.
    /// </summary>
    public string? StatusMessage { get; init; }

    /// <summary>
    /// Gets the list of connected peer multiaddrs.
    /// </summary>
    public IReadOnlyList<string> ConnectedPeerAddresses { get; init; } = null!;
}
