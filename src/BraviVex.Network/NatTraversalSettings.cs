namespace BraviVex.Network;

/// <summary>
/// Configuration for NAT traversal and relay.
/// </summary>
public sealed class NatTraversalSettings
{
    /// <summary>
    /// Gets or sets whether this node should act as a relay server for others.
    /// Requires publicly accessible IP (not behind NAT).
    /// </summary>
    public bool EnableRelayServer { get; set; } = false;

    /// <summary>
    /// Gets or sets whether to enable automatic NAT detection.
    /// </summary>
    public bool EnableNatDetection { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to use relay nodes when direct connection fails.
    /// </summary>
    public bool EnableRelayClient { get; set; } = true;

    /// <summary>
    /// Gets or sets the list of relay multiaddrs to use.
    /// Format: /ip4/RELAY_IP/tcp/PORT/p2p/RELAY_PEER_ID/p2p-circuit
    /// </summary>
    public List<string> RelayNodes { get; set; } = new();

    /// <summary>
    /// Gets or sets the external IP detection service URL.
    /// Used to determine if we're behind NAT.
    /// </summary>
    public List<string> ExternalIpServices { get; set; } = new()
    {
        "https://api.ipify.org",
        "https://icanhazip.com",
        "https://checkip.amazonaws.com"
    };

    /// <summary>
    /// Gets or sets the interval in minutes to refresh external IP detection.
    /// </summary>
    public int RefreshIntervalMinutes { get; set; } = 30;

    /// <summary>
    /// Gets or sets maximum relay slots this node can provide.
    /// Only relevant if EnableRelayServer is true.
    /// </summary>
    public int MaxRelaySlots { get; set; } = 128;

    /// <summary>
    /// Gets or sets maximum relay duration in minutes for relayed connections.
    /// </summary>
    public int MaxRelayDurationMinutes { get; set; } = 120;

    /// <summary>
    /// Gets or sets maximum bytes per relayed connection.
    /// </summary>
    public long MaxRelayDataBytes { get; set; } = 128 * 1024 * 1024; // 128 MB
}
