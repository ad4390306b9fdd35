using BraviVex.Identity;

namespace BraviVex.Spam;

/// <summary>
/// Bloom filter-based whitelist for privacy-preserving trust lookups.
/// The Bloom filter can be published to allow recipients to check if they
/// might be whitelisted without revealing the actual contacts.
/// </summary>
public sealed class BloomFilterWhitelist : IWhitelistFilter
{
    private readonly IContactBook _contactBook;
    private readonly double _falsePositiveRate;
    private readonly object _lock = new();
    private BloomFilter? _filter;
    private HashSet<string>? _addresses;
    private int _whitelistCount;

    /// <summary>
    /// Create a whitelist filter with the specified false positive rate
    /// </summary>
    /// <param name="contactBook">Contact book to build whitelist from</param>
    /// <param name="falsePositiveRate">Target false positive rate (0.01 = 1%)</param>
    public BloomFilterWhitelist(IContactBook contactBook, double falsePositiveRate = 0.01)
    {
        _contactBook = contactBook ?? throw new ArgumentNullException(nameof(contactBook));
        if (falsePositiveRate is <= 0 or >= 1)
            throw new ArgumentOutOfRangeException(nameof(falsePositiveRate), "Must be between 0 and 1");
        _falsePositiveRate = falsePositiveRate;
    }

    /// <inheritdoc />
    public TrustLevel GetTrustLevel(string senderAddress)
    {
        // Empty or null addresses are never listed, so they short-circuit before any lock.
        if (string.IsNullOrEmpty(senderAddress))
            return TrustLevel.Unknown;

        // Note: Bloom filter may have false positives but never false negatives
        // So MightBeWhitelisted is a "probably not" answer
        if (!MightBeWhitelisted(senderAddress))
            return TrustLevel.Unknown;

        // The Bloom filter is just a quick pre-check; the definitive answer
        // comes from the exact set of contact addresses
        return IsListed(senderAddress) ? TrustLevel.Whitelisted : TrustLevel.Unknown;
    }

    /// <inheritdoc />
    public TrustLevel GetTrustLevel(byte[] senderSigningKey)
    {
        if (senderSigningKey == null || senderSigningKey.Length == 0)
            return TrustLevel.Unknown;

        // The filter rejects most unknown keys before the address is derived.
        if (!MightBeWhitelisted(senderSigningKey))
            return TrustLevel.Unknown;

        string address;
        try
        {
            // Any failure building an address from the key is treated as not listed rather than
            // thrown.
            address = new BraviVexAddress(senderSigningKey).Address;
        }
        catch
        {
            return TrustLevel.Unknown;
        }

        return IsListed(address) ? TrustLevel.Whitelisted : TrustLevel.Unknown;
    }

    private bool IsListed(string address)
    {
        lock (_lock)
        {
            // A null set means the last rebuild found no contacts; that counts as not listed.
            return _addresses?.Contains(address) == true;
        }
    }

    /// <summary>
    /// Check if an address might be whitelisted (fast, no false negatives)
    /// </summary>
    /// <param name="senderAddress">BraviVex address to check</param>
    /// <returns>True if might be whitelisted, false if definitely not</returns>
    public bool MightBeWhitelisted(string senderAddress)
    {
        if (string.IsNullOrEmpty(senderAddress))
            return false;

        lock (_lock)
        {
            // Reads under the lock because RebuildAsync replaces _filter; without it a reader
            // could see a filter mid-build.
            return _filter?.MightContain(senderAddress) == true;
        }
    }

    /// <summary>
    /// Check if a signing key might be whitelisted (fast, no false negatives)
    /// </summary>
    /// <param name="senderSigningKey">Public signing key to check</param>
    /// <returns>True if might be whitelisted, false if definitely not</returns>
    public bool MightBeWhitelisted(byte[] senderSigningKey)
    {
        if (senderSigningKey == null || senderSigningKey.Length == 0)
            return false;

        // Derive address from key for lookup
        try
        {
            return MightBeWhitelisted(new BraviVexAddress(senderSigningKey).Address);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuild the Bloom filter from the contact book
    /// </summary>
    public async Task RebuildAsync()
    {
        // Fetched outside the lock so the awaited call never holds it; only the swap of filter and
        // set is locked.
        var contacts = await _contactBook.GetAllContactsAsync().ConfigureAwait(false);

        lock (_lock)
        {
            // Counts every contact, including those with empty addresses that are skipped below,
            // so WhitelistCount can exceed what the filter holds.
            _whitelistCount = contacts.Count;

            if (_whitelistCount == 0)
            {
                // BloomFilter rejects zero expected items, so an empty contact book clears both
                // structures instead.
                _filter = null;
                _addresses = null;
                return;
            }

            // Sized from the full contact count, so skipped empty addresses only make the filter
            // larger than needed.
            _filter = new BloomFilter(_whitelistCount, _falsePositiveRate);
            // Ordinal comparison means addresses differing only in case are distinct, matching the
            // byte-exact hashing in the filter.
            _addresses = new HashSet<string>(StringComparer.Ordinal);

            foreach (var contact in contacts)
            {
                // Add by address (primary identifier)
                if (!string.IsNullOrEmpty(contact.Address))
                {
                    _filter.Add(contact.Address);
                    _addresses.Add(contact.Address);
                }
            }
        }
    }

    /// <summary>
    /// Get the current filter's estimated false positive rate
    /// </summary>
    public double EstimatedFalsePositiveRate
    {
        get
        {
            lock (_lock)
            {
                return _filter?.EstimatedFalsePositiveRate ?? 0;
            }
        }
    }

    /// <summary>
    /// Number of whitelisted addresses in the filter
    /// </summary>
    public int WhitelistCount
    {
        get
        {
            lock (_lock)
            {
                return _whitelistCount;
            }
        }
    }

    /// <summary>
    /// Get the serialized Bloom filter for publishing
    /// </summary>
    /// <returns>Serialized filter data, or null if not built</returns>
    public (byte[] Data, int HashCount, int ItemCount, int BitCount)? GetSerializedFilter()
    {
        lock (_lock)
        {
            return _filter?.Serialize();
        }
    }

    /// <summary>
    /// Get statistics about the current filter
    /// </summary>
    public BloomFilterStats GetStats()
    {
        lock (_lock)
        {
            if (_filter == null)
            {
                return new BloomFilterStats
                {
                    IsBuilt = false,
                    WhitelistCount = 0,
                    BitCount = 0,
                    HashCount = 0,
                    EstimatedFalsePositiveRate = 0,
                    MemoryBytes = 0
                };
            }

            // Memory counts only the bit array, rounded up to whole bytes.
            return new BloomFilterStats
            {
                IsBuilt = true,
                WhitelistCount = _whitelistCount,
                BitCount = _filter.BitCount,
                HashCount = _filter.HashCount,
                EstimatedFalsePositiveRate = _filter.EstimatedFalsePositiveRate,
                MemoryBytes = (_filter.BitCount + 7) / 8
            };
        }
    }
}

/// <summary>
/// Bloom filter statistics
/// </summary>
public sealed class BloomFilterStats
{
    /// <summary>Whether the filter has been built</summary>
    public bool IsBuilt { get; init; }

    /// <summary>Number of whitelisted addresses</summary>
    public int WhitelistCount { get; init; }

    /// <summary>Number of bits in the filter</summary>
    public int BitCount { get; init; }

    /// <summary>Number of hash functions</summary>
    public int HashCount { get; init; }

    /// <summary>Estimated false positive rate</summary>
    public double EstimatedFalsePositiveRate { get; init; }

    /// <summary>Memory used by the filter in bytes</summary>
    public int MemoryBytes { get; init; }
}
