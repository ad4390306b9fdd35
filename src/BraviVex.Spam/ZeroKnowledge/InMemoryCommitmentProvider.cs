/*
 * Keeps whitelist commitments in a process-local ConcurrentDictionary keyed by each recipient key
 * hash rendered as lowercase hex, so stores and lookups with equal bytes reach the same entry.
 * Nothing is persisted, and Clear drops every entry.
 */
using System.Collections.Concurrent;

namespace BraviVex.Spam.ZeroKnowledge;

public sealed class InMemoryCommitmentProvider : IWhitelistCommitmentProvider
{
    private readonly ConcurrentDictionary<string, WhitelistCommitment> _commitments = new();

    public Task<WhitelistCommitment?> GetCommitmentAsync(byte[] recipientKeyHash)
    {
        ArgumentNullException.ThrowIfNull(recipientKeyHash);

        // For the bytes 0xAB 0x01 the key is "ab01"; a key with no entry leaves commitment null,
        // which is returned as is.
        string key = Convert.ToHexString(recipientKeyHash).ToLowerInvariant();
        _commitments.TryGetValue(key, out WhitelistCommitment? commitment);
        return Task.FromResult(commitment);
    }

    public Task StoreCommitmentAsync(byte[] recipientKeyHash, WhitelistCommitment commitment)
    {
        ArgumentNullException.ThrowIfNull(recipientKeyHash);
        ArgumentNullException.ThrowIfNull(commitment);

        string key = Convert.ToHexString(recipientKeyHash).ToLowerInvariant();
        // Indexer assignment replaces any earlier commitment stored for the same hash.
        _commitments[key] = commitment;
        return Task.CompletedTask;
    }

    public int Count => _commitments.Count;

    public void Clear() => _commitments.Clear();
}
