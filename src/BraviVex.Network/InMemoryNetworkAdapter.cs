using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using BraviVex.Identity;

namespace BraviVex.Network;

/// <summary>
/// In-memory implementation of the network adapter for local testing and development.
/// </summary>
/// <remarks>
/// <para>
/// This implementation stores messages in memory and provides a local message bus.
/// Messages published to a recipient key hash can be received by subscribers
/// listening on that key.
/// </para>
/// <para>
/// This adapter is useful for:
/// </para>
/// <list type="bullet">
///   <item><description>Unit testing without network dependencies</description></item>
///   <item><description>Local development and debugging</description></item>
///   <item><description>Demonstrating the protocol flow</description></item>
/// </list>
/// </remarks>
public sealed class InMemoryNetworkAdapter : INetworkAdapter
{
    /// <summary>One channel per running subscription, with the recipient key it listens on.</summary>
    private readonly ConcurrentDictionary<Channel<NetworkMessage>, string> _subscriptions = new();
    private readonly ConcurrentDictionary<Guid, NetworkMessage> _messages = new();
    private readonly ConcurrentDictionary<string, IdentityRecord> _identityRecords = new();
    private readonly TimeSpan _defaultTtl;

    /// <summary>
    /// Creates a new in-memory network adapter.
    /// </summary>
    /// <param name="defaultTtl">Default TTL for messages without explicit TTL.</param>
    public InMemoryNetworkAdapter(TimeSpan? defaultTtl = null)
    {
        _defaultTtl = defaultTtl ?? TimeSpan.FromHours(24);
    }

    /// <inheritdoc />
    public Task PublishMessageAsync(NetworkMessage message, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Assign defaults
        var msg = message with
        {
            Id = message.Id == Guid.Empty ? Guid.NewGuid() : message.Id,
            Timestamp = message.Timestamp == default ? DateTimeOffset.UtcNow : message.Timestamp,
            TTL = message.TTL == TimeSpan.Zero ? _defaultTtl : message.TTL
        };

        // Store message
        if (!_messages.TryAdd(msg.Id, msg))
        {
            return Task.CompletedTask;
        }

        // Notify subscribers
        var keyHashHex = Convert.ToHexString(msg.RecipientKeyHash);
        foreach (var (channel, key) in _subscriptions)
        {
            // With no subscriber yet, the message is only stored; a later subscriber picks it up
            // from the replay of stored messages.
            if (key == keyHashHex)
                channel.Writer.TryWrite(msg);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<NetworkMessage> SubscribeAsync(
        byte[] recipientKeyHash,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var keyHashHex = Convert.ToHexString(recipientKeyHash);

        // Each subscription has its own channel, so every subscriber gets every live message, and
        // the channel goes away when the subscription ends.
        var channel = Channel.CreateUnbounded<NetworkMessage>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false
        });
        _subscriptions[channel] = keyHashHex;
        try
        {
            // First, emit any existing matching messages
            var replayed = new HashSet<Guid>();
            foreach (var msg in _messages.Values)
            {
                if (msg.RecipientKeyHash.SequenceEqual(recipientKeyHash) && !msg.IsExpired)
                {
                    replayed.Add(msg.Id);
                    yield return msg;
                }
            }

            // Then listen for new messages; one published during the replay is not given twice.
            await foreach (var msg in channel.Reader.ReadAllAsync(ct))
            {
                // Expiry is checked again on read, since a message may expire while waiting in the
                // channel.
                if (!msg.IsExpired && !replayed.Contains(msg.Id))
                {
                    yield return msg;
                }
            }
        }
        finally
        {
            _subscriptions.TryRemove(channel, out _);
        }
    }

    /// <inheritdoc />
    public Task<NetworkStatus> GetStatusAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        return Task.FromResult(new NetworkStatus
        {
            IsConnected = true,
            PeerCount = 1, // Always "connected" to in-memory bus
            PendingMessages = _messages.Count,
            StatusMessage = "In-memory adapter (local only)"
        });
    }

    /// <summary>
    /// Clears all stored messages.
    /// Useful for test cleanup.
    /// </summary>
    public void Clear()
    {
        _messages.Clear();
        foreach (var channel in _subscriptions.Keys)
        {
            // Completing the writers ends any active ReadAllAsync loops, so running subscriptions
            // finish instead of hanging on a channel no longer in the dictionary.
            channel.Writer.TryComplete();
        }
        _subscriptions.Clear();
    }

    /// <summary>
    /// Gets the count of stored messages.
    /// </summary>
    public int MessageCount => _messages.Count;

    /// <summary>
    /// Gets the count of active subscriptions.
    /// </summary>
    public int SubscriptionCount => _subscriptions.Count;

    /// <summary>
    /// Removes expired messages from storage.
    /// </summary>
    /// <returns>Number of messages removed.</returns>
    public int PurgeExpiredMessages()
    {
        // The key list is collected first so removal does not run while the dictionary is being
        // enumerated.
        var expired = _messages.Where(kvp => kvp.Value.IsExpired).Select(kvp => kvp.Key).ToList();
        foreach (var key in expired)
        {
            _messages.TryRemove(key, out _);
        }
        return expired.Count;
    }

    /// <inheritdoc />
    public Task PublishIdentityRecordAsync(IdentityRecord record, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        
        // Records are checked on publish and again on fetch; an invalid one throws here rather
        // than being stored.
        if (!record.VerifySignature())
        {
            throw new InvalidOperationException("Identity record has invalid signature");
        }
        
        var keyHashHex = Convert.ToHexString(record.KeyHash);
        // A later record for the same key hash replaces the earlier one.
        _identityRecords[keyHashHex] = record;
        
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IdentityRecord?> FetchIdentityRecordAsync(byte[] keyHash, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        
        var keyHashHex = Convert.ToHexString(keyHash);
        
        if (_identityRecords.TryGetValue(keyHashHex, out var record))
        {
            // Check expiry
            if (record.IsExpired())
            {
                _identityRecords.TryRemove(keyHashHex, out _);
                return Task.FromResult<IdentityRecord?>(null);
            }
            
            // Verify signature
            if (!record.VerifySignature())
            {
                _identityRecords.TryRemove(keyHashHex, out _);
                return Task.FromResult<IdentityRecord?>(null);
            }
            
            return Task.FromResult<IdentityRecord?>(record);
        }
        
        return Task.FromResult<IdentityRecord?>(null);
    }

    /// <summary>
    /// Gets the count of stored identity records.
    /// </summary>
    public int IdentityRecordCount => _identityRecords.Count;
}
