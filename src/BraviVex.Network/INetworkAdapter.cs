#nullable enable

using BraviVex.Identity;

namespace BraviVex.Network;

/// <summary>
/// Interface for the P2P network layer.
/// </summary>
public interface INetworkAdapter
{
    /// <summary>
    /// Publishes a message to the network.
    /// The message will be routed to peers subscribed to the recipient's topic.
    /// </summary>
    /// <param name="message">The message to publish.</param>
    /// <param name="ct">Cancellation token.</param>
    Task PublishMessageAsync(NetworkMessage message, CancellationToken ct = default);

    /// <summary>
    /// Subscribes to messages for a specific recipient (usually our own key).
    /// The async enumerable will yield messages as they arrive.
    /// </summary>
    /// <param name="recipientKeyHash">Our signing key hash.</param>
    /// <param name="ct">Cancellation token to stop subscription.</param>
    IAsyncEnumerable<NetworkMessage> SubscribeAsync(byte[] recipientKeyHash, CancellationToken ct = default);

    /// <summary>
    /// Gets the current network connectivity status.
    /// </summary>
    Task<NetworkStatus> GetStatusAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Publishes an identity record to the network for discovery via DHT.
    /// </summary>
    /// <param name="record">The identity record to publish.</param>
    /// <param name="ct">Cancellation token.</param>
    Task PublishIdentityRecordAsync(IdentityRecord record, CancellationToken ct = default);
    
    /// <summary>
    /// Fetches an identity record from the network via DHT.
    /// </summary>
    /// <param name="keyHash">The key hash to look up.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The identity record if found, null otherwise.</returns>
    Task<IdentityRecord?> FetchIdentityRecordAsync(byte[] keyHash, CancellationToken ct = default);
}

/// <summary>
/// NAT type detected by network layer.
/// </summary>
public enum NatType
{
    /// <summary>
    /// Unknown is the first member and therefore the default value of NatType.
    /// </summary>
    Unknown,
    Public,
    PortForwarded,
    Private,
    Symmetric
}

/// <summary>
/// Interface for store node operations.
/// </summary>
public interface IStoreNode
{
    /// <summary>
    /// Stores a message for an offline recipient.
    /// </summary>
    Task<StoreResponse> StoreMessageAsync(StoreRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Fetches pending messages for a recipient.
    /// </summary>
    Task<FetchResponse> FetchMessagesAsync(FetchRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Acknowledges receipt of messages.
    /// </summary>
    Task<AckResponse> AcknowledgeMessagesAsync(AckRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Cleans up expired messages.
    /// </summary>
    Task<int> CleanupExpiredAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Gets storage statistics.
    /// </summary>
    Task<StoreNodeStats> GetStatsAsync(CancellationToken ct = default);
}

/// <summary>
/// Client interface for interacting with store nodes.
/// </summary>
public interface IStoreNodeClient
{
    /// <summary>
    /// Stores a message on available store nodes for offline delivery.
    /// </summary>
    Task<bool> StoreForOfflineAsync(NetworkMessage message, CancellationToken ct = default);
    
    /// <summary>
    /// Fetches pending messages from store nodes.
    /// </summary>
    IAsyncEnumerable<NetworkMessage> FetchPendingAsync(byte[] recipientKeyHash, DateTimeOffset? sinceTimestamp = null, CancellationToken ct = default);
    
    /// <summary>
    /// Acknowledges receipt of messages.
    /// </summary>
    Task<int> AcknowledgeAsync(byte[] recipientKeyHash, IEnumerable<Guid> messageIds, CancellationToken ct = default);
}

/// <summary>
/// Maintains a local cache of known peer addresses for persistence across restarts.
/// </summary>
public interface IPeerCache
{
    /// <summary>
    /// Loads cached peer addresses.
    /// </summary>
    Task<IReadOnlyList<string>> LoadPeersAsync(CancellationToken ct = default);
    
    /// <summary>
    /// Saves peer addresses to cache.
    /// </summary>
    Task SavePeersAsync(IEnumerable<string> peerAddresses, CancellationToken ct = default);
    
    /// <summary>
    /// Adds a single peer to the cache.
    /// </summary>
    Task AddPeerAsync(string peerAddress, CancellationToken ct = default);
    
    /// <summary>
    /// Removes a peer from the cache (e.g., if unreachable).
    /// </summary>
    Task RemovePeerAsync(string peerAddress, CancellationToken ct = default);
    
    /// <summary>
    /// Clears all cached peers.
    /// </summary>
    Task ClearAsync(CancellationToken ct = default);
}
