namespace BraviVex.Network;

/// <summary>
/// Settings of the libp2p network adapter.
/// </summary>
public sealed class LibP2pSettings
{
    /// <summary>Multiaddresses to listen on, such as /ip4/0.0.0.0/tcp/4001.</summary>
    public List<string> ListenAddresses { get; set; } = new();

    /// <summary>Multiaddresses (with /p2p/&lt;PeerId&gt;) dialled at start.</summary>
    public List<string> BootstrapPeers { get; set; } = new();

    public bool EnableMdns { get; set; } = true;

    /// <summary>URL of a JSON array of bootstrap peers, refreshed by peer maintenance.</summary>
    public string? BootstrapPeersUrl { get; set; }

    /// <summary>Message lifetime when a message gives none (as BraviVexOptions.MessageTtlDays).</summary>
    public TimeSpan DefaultMessageTtl { get; set; } = TimeSpan.FromDays(7);

    public string? PeerCachePath { get; set; }

    /// <summary>How long one dial may take.</summary>
    public int BootstrapTimeoutSeconds { get; set; } = 10;

    /// <summary>Peer maintenance dials bootstrap peers until this many are connected.</summary>
    public int TargetPeerCount { get; set; } = 8;

    public int BootstrapRefreshSeconds { get; set; } = 60;

    public NatTraversalSettings NatTraversal { get; set; } = new();

    /// <summary>Bound of the peer cache (as FilePeerCache).</summary>
    public int MaxCachedPeers { get; set; } = 100;

    /// <summary>Identity to use instead of a persisted or new one.</summary>
    public Nethermind.Libp2p.Core.Identity? InitialIdentity { get; set; }

    /// <summary>Where the libp2p private key is kept, so the PeerId stays the same across runs.</summary>
    public string? LibP2pIdentityPath { get; set; }

    /// <summary>Used when LibP2pIdentityPath is not set.</summary>
    public string? IdentityStoragePath { get; set; }
}
