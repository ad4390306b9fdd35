/*
 * Keeps messages for recipients in process memory until they are acknowledged or their
 * time-to-live runs out. Two structures are kept in step: a concurrent map from message ID to
 * message, and an index from the hex form of a recipient key hash to the set of that recipient's
 * message IDs. Storing adds to the map first and to the index second, and adds to a running byte
 * total. Acknowledging and cleanup remove from the map first, then subtract the payload size and
 * drop the ID from the index. Fetching reads the index to find IDs and the map to find bodies.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace BraviVex.Network;

/// <summary>
/// In-memory store node for testing and development.
/// Stores encrypted messages with TTL-based expiration.
/// </summary>
public sealed class InMemoryStoreNode : IStoreNode
{
    /// <summary>
    /// Primary store keyed by message ID; a message leaves it only through acknowledgement by its
    /// own recipient or through expiry cleanup.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, StoredNetworkMessage> _messages = new();
    /// <summary>
    /// The HashSet values are not thread-safe, so every read or change of a set, and every add or
    /// remove of a key, happens inside a lock on _indexLock.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<Guid>> _recipientIndex = new();
    private readonly object _indexLock = new();
    private readonly ILogger<InMemoryStoreNode>? _logger;
    private readonly int _maxMessagesPerRecipient;
    private readonly long _maxStorageSizeBytes;
    /// <summary>
    /// Sum of stored payload lengths in bytes, changed only through Interlocked so updates from
    /// concurrent calls are not lost.
    /// </summary>
    private long _currentStorageSize;

    /// <summary>
    /// With the defaults the byte cap is 100 * 1024 * 1024 = 104,857,600 bytes, and each recipient
    /// may hold 1000 messages.
    /// </summary>
    public InMemoryStoreNode(
        int maxMessagesPerRecipient = 1000,
        long maxStorageSizeBytes = 100 * 1024 * 1024, // 100MB
        ILogger<InMemoryStoreNode>? logger = null)
    {
        _maxMessagesPerRecipient = maxMessagesPerRecipient;
        _maxStorageSizeBytes = maxStorageSizeBytes;
        _logger = logger;
    }

    public Task<StoreResponse> StoreMessageAsync(StoreRequest request, CancellationToken ct = default)
    {
        // Any exception inside is logged and turned into a failed response rather than thrown to
        // the caller.
        try
        {
            // Validate
            if (request.RecipientKeyHash == null || request.RecipientKeyHash.Length != 20)
                return Task.FromResult(new StoreResponse { Success = false, Error = "Invalid recipient key hash", MessageId = request.MessageId });

            if (request.Payload == null || request.Payload.Length == 0)
                return Task.FromResult(new StoreResponse { Success = false, Error = "Empty payload", MessageId = request.MessageId });

            // Only payload bytes count toward the storage cap; IDs, keys and signatures are not
            // counted.
            var messageSize = request.Payload.Length;

            // Check storage limits
            if (Interlocked.Read(ref _currentStorageSize) + messageSize > _maxStorageSizeBytes)
                return Task.FromResult(new StoreResponse { Success = false, Error = "Store node storage limit reached", MessageId = request.MessageId });

            // Convert.ToHexString gives uppercase hex, so the bytes 0x0A 0xFF start the key as
            // "0AFF"; the same conversion is used in every method so keys match.
            var recipientKey = Convert.ToHexString(request.RecipientKeyHash);

            // Check per-recipient limit
            lock (_indexLock)
            {
                // A recipient with no entry yet has no messages and always passes this check.
                if (_recipientIndex.TryGetValue(recipientKey, out var recipientMessages))
                {
                    if (recipientMessages.Count >= _maxMessagesPerRecipient)
                        return Task.FromResult(new StoreResponse { Success = false, Error = "Recipient message limit reached", MessageId = request.MessageId });
                }
            }

            // Create stored message
            var messageId = request.MessageId == Guid.Empty ? Guid.NewGuid() : request.MessageId;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var timestamp = request.TimestampUnixMs == 0 ? now : request.TimestampUnixMs;
            // Example: a timestamp of 1,000,000 ms with a TTL of 60 s gives an expiry of 1,060,000
            // ms. A caller-supplied timestamp far in the past can push this to or below now.
            var expiresAt = timestamp + (request.TtlSeconds * 1000L);

            if (expiresAt <= now)
                return Task.FromResult(new StoreResponse { Success = false, Error = "Message already expired", MessageId = messageId });

            var storedMessage = new StoredNetworkMessage
            {
                Id = messageId,
                RecipientKeyHash = request.RecipientKeyHash,
                Payload = request.Payload,
                TimestampUnixMs = timestamp,
                ExpiresAtUnixMs = expiresAt,
                SenderSignature = request.SenderSignature
            };

            // A duplicate ID is rejected before the index and byte total are touched, so a refused
            // store leaves both unchanged.
            if (!_messages.TryAdd(messageId, storedMessage))
                return Task.FromResult(new StoreResponse { Success = false, Error = "Message ID already exists", MessageId = messageId });

            // Update index
            lock (_indexLock)
            {
                // GetOrAdd creates the set on the recipient's first message; it runs under the
                // lock so it cannot race the removal of an emptied set.
                var recipientMessages = _recipientIndex.GetOrAdd(recipientKey, _ => new HashSet<Guid>());
                recipientMessages.Add(messageId);
            }

            // The byte total is raised only after the message is in both the map and the index.
            Interlocked.Add(ref _currentStorageSize, messageSize);

            _logger?.LogDebug("Stored message {MessageId} for recipient {Recipient}", messageId, recipientKey);

            return Task.FromResult(new StoreResponse { Success = true, MessageId = messageId });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to store message");
            return Task.FromResult(new StoreResponse { Success = false, Error = ex.Message, MessageId = request.MessageId });
        }
    }

    public Task<FetchResponse> FetchMessagesAsync(FetchRequest request, CancellationToken ct = default)
    {
        try
        {
            // A rejected fetch carries only Error; Messages and HasMore stay at their defaults.
            if (request.RecipientKeyHash == null || request.RecipientKeyHash.Length != 20)
                return Task.FromResult(new FetchResponse { Error = "Invalid recipient key hash" });

            var recipientKey = Convert.ToHexString(request.RecipientKeyHash);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Lock only for index snapshot
            List<Guid> messageIds;
            // The IDs are copied under the lock so the LINQ query below can run without holding it
            // while stores and deletes change the set.
            lock (_indexLock)
            {
                if (!_recipientIndex.TryGetValue(recipientKey, out var recipientMessages))
                    return Task.FromResult(new FetchResponse { Messages = [] });
                messageIds = [.. recipientMessages];
            }

            // IDs whose messages were removed since the snapshot yield null and are dropped, as
            // are expired messages and those not newer than SinceTimestampUnixMs, which is
            // exclusive.
            var messages = messageIds
                .Select(id => _messages.TryGetValue(id, out var msg) ? msg : null)
                .Where(msg => msg != null && 
                             msg.ExpiresAtUnixMs > now && 
                             msg.TimestampUnixMs > request.SinceTimestampUnixMs)
                .OrderBy(msg => msg!.TimestampUnixMs)
                .Take(request.Limit + 1) // Take one extra to check HasMore
                .ToList();

            // Example: with Limit 10 and 11 matches, HasMore is true and the first 10 by timestamp
            // are returned; with exactly 10, HasMore is false.
            var hasMore = messages.Count > request.Limit;
            var resultMessages = messages.Take(request.Limit).ToList()!;

            _logger?.LogDebug("Fetched {Count} messages for recipient {Recipient}", resultMessages.Count, recipientKey);

            return Task.FromResult(new FetchResponse 
            { 
                Messages = resultMessages, 
                HasMore = hasMore 
            });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to fetch messages");
            return Task.FromResult(new FetchResponse { Error = ex.Message });
        }
    }

    public Task<AckResponse> AcknowledgeMessagesAsync(AckRequest request, CancellationToken ct = default)
    {
        try
        {
            if (request.RecipientKeyHash == null || request.RecipientKeyHash.Length != 20)
                return Task.FromResult(new AckResponse { Success = false, Error = "Invalid recipient key hash" });

            var recipientKey = Convert.ToHexString(request.RecipientKeyHash);
            var deletedCount = 0;

            // IDs that are unknown or already removed are skipped silently.
            foreach (var messageId in request.MessageIds)
            {
                // The message is removed first and then checked; one stored for a different
                // recipient is added back under the same ID and not counted.
                if (_messages.TryRemove(messageId, out var message))
                {
                    // Verify the recipient matches
                    if (Convert.ToHexString(message.RecipientKeyHash) == recipientKey)
                    {
                        deletedCount++;
                        // The negative add undoes the amount added when the message was stored.
                        Interlocked.Add(ref _currentStorageSize, -message.Payload.Length);

                        lock (_indexLock)
                        {
                            if (_recipientIndex.TryGetValue(recipientKey, out var recipientMessages))
                            {
                                recipientMessages.Remove(messageId);
                                // Empty sets are removed so UniqueRecipients in the stats counts
                                // only recipients that still hold messages.
                                if (recipientMessages.Count == 0)
                                    _recipientIndex.TryRemove(recipientKey, out _);
                            }
                        }
                    }
                    else
                    {
                        // Put it back - wrong recipient
                        _messages.TryAdd(messageId, message);
                    }
                }
            }

            _logger?.LogDebug("Acknowledged {Count} messages for recipient {Recipient}", deletedCount, recipientKey);

            // Success is true even when nothing was deleted; DeletedCount tells how many messages
            // matched.
            return Task.FromResult(new AckResponse { Success = true, DeletedCount = deletedCount });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to acknowledge messages");
            return Task.FromResult(new AckResponse { Success = false, Error = ex.Message });
        }
    }

    public Task<int> CleanupExpiredAsync(CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The expired IDs are collected first so that removal does not happen while the dictionary
        // is being enumerated.
        var expiredIds = _messages
            .Where(kvp => kvp.Value.ExpiresAtUnixMs <= now)
            .Select(kvp => kvp.Key)
            .ToList();

        var deletedCount = 0;
        foreach (var messageId in expiredIds)
        {
            // TryRemove fails when an acknowledgement already removed the message, so its size is
            // never subtracted twice.
            if (_messages.TryRemove(messageId, out var message))
            {
                deletedCount++;
                Interlocked.Add(ref _currentStorageSize, -message.Payload.Length);

                var recipientKey = Convert.ToHexString(message.RecipientKeyHash);
                lock (_indexLock)
                {
                    if (_recipientIndex.TryGetValue(recipientKey, out var recipientMessages))
                    {
                        recipientMessages.Remove(messageId);
                        if (recipientMessages.Count == 0)
                            _recipientIndex.TryRemove(recipientKey, out _);
                    }
                }
            }
        }

        if (deletedCount > 0)
            _logger?.LogInformation("Cleaned up {Count} expired messages", deletedCount);

        return Task.FromResult(deletedCount);
    }

    public Task<StoreNodeStats> GetStatsAsync(CancellationToken ct = default)
    {
        DateTimeOffset? oldest = null;
        if (_messages.Count > 0)
        {
            // Min over a concurrent snapshot; a purge racing this call can make it report a
            // message that is already gone, or find none left.
            var minTimestamp = _messages.Values.Min(m => (long?)m.TimestampUnixMs);
            // Min over nullable values returns null when the snapshot turned out empty, and that
            // leaves OldestMessage null.
            oldest = minTimestamp is long ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
        }

        // Each figure is read separately, without a lock, so under concurrent changes they may not
        // describe one single moment.
        return Task.FromResult(new StoreNodeStats
        {
            TotalMessages = _messages.Count,
            TotalSizeBytes = Interlocked.Read(ref _currentStorageSize),
            UniqueRecipients = _recipientIndex.Count,
            OldestMessage = oldest
        });
    }
}

/// <summary>
/// Statistics for a store node.
/// </summary>
public sealed record StoreNodeStats
{
    public int TotalMessages { get; init; }
    /// <summary>
    /// Comes from the running payload total, so it counts payload bytes only.
    /// </summary>
    public long TotalSizeBytes { get; init; }
    public int UniqueRecipients { get; init; }
    /// <summary>
    /// Null when the node holds no messages.
    /// </summary>
    public DateTimeOffset? OldestMessage { get; init; }
}
