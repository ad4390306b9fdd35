namespace BraviVex.Spam;

/// <summary>
/// A space-efficient probabilistic data structure for testing set membership.
/// Used for privacy-preserving whitelist checks - the Bloom filter can be
/// published and checked without revealing the actual whitelist contents.
/// </summary>
public sealed class BloomFilter
{
    private readonly byte[] _bits;
    private readonly int _hashCount;
    private readonly int _bitCount;
    private int _itemCount;

    /// <summary>
    /// Create a Bloom filter optimized for expected item count and false positive rate
    /// </summary>
    /// <param name="expectedItems">Expected number of items to be inserted</param>
    /// <param name="falsePositiveRate">Target false positive rate (0.01 = 1%)</param>
    public BloomFilter(int expectedItems, double falsePositiveRate = 0.01)
    {
        if (expectedItems <= 0)
            throw new ArgumentOutOfRangeException(nameof(expectedItems), "Must be positive");
        if (falsePositiveRate is <= 0 or >= 1)
            throw new ArgumentOutOfRangeException(nameof(falsePositiveRate), "Must be between 0 and 1");

        // Calculate optimal parameters
        // m = -n * ln(p) / (ln(2)^2)
        _bitCount = (int)Math.Ceiling(-expectedItems * Math.Log(falsePositiveRate) / Math.Pow(Math.Log(2), 2));
        // Ensure minimum size
        _bitCount = Math.Max(_bitCount, 64);

        // k = (m/n) * ln(2)
        _hashCount = (int)Math.Round((double)_bitCount / expectedItems * Math.Log(2));
        // Rounding can reach 0 when the floor of 64 bits is small next to a large expectedItems;
        // at least one index is needed or every lookup would pass.
        _hashCount = Math.Max(_hashCount, 1);

        // Rounds up to whole bytes, so the last byte may hold unused bits beyond _bitCount;
        // indices never reach them because of the modulo.
        _bits = new byte[(_bitCount + 7) / 8];
    }

    /// <summary>
    /// Create a Bloom filter from serialized data
    /// </summary>
    public BloomFilter(byte[] data, int hashCount, int itemCount, int bitCount = 0)
    {
        _bits = data ?? throw new ArgumentNullException(nameof(data));
        _hashCount = hashCount;
        // A zero bitCount falls back to the whole buffer; a filter built with a bitCount that is
        // not a multiple of 8 must pass it back here, or the modulo changes and lookups miss.
        _bitCount = bitCount > 0 ? bitCount : data.Length * 8;
        _itemCount = itemCount;
    }

    /// <summary>
    /// Number of bits in the filter
    /// </summary>
    public int BitCount => _bitCount;

    /// <summary>
    /// Number of hash functions used
    /// </summary>
    public int HashCount => _hashCount;

    /// <summary>
    /// Number of items added
    /// </summary>
    public int ItemCount => _itemCount;

    /// <summary>
    /// Current estimated false positive rate
    /// </summary>
    public double EstimatedFalsePositiveRate
    {
        get
        {
            // With nothing added every bit is clear, so no lookup can report a false match.
            if (_itemCount == 0) return 0;
            // (1 - e^(-kn/m))^k
            var exponent = (-_hashCount * _itemCount) / (double)_bitCount;
            return Math.Pow(1 - Math.Exp(exponent), _hashCount);
        }
    }

    /// <summary>
    /// Add an item to the filter
    /// </summary>
    /// <param name="item">Item to add (will be hashed)</param>
    public void Add(byte[] item)
    {
        ArgumentNullException.ThrowIfNull(item);

        foreach (var index in GetHashIndices(item))
            SetBit(index);

        // Counts calls, not distinct items; adding the same item twice raises the count and so the
        // estimated rate.
        _itemCount++;
    }

    /// <summary>
    /// Add an item to the filter
    /// </summary>
    /// <param name="item">String item to add</param>
    public void Add(string item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Add(System.Text.Encoding.UTF8.GetBytes(item));
    }

    /// <summary>
    /// Check if an item might be in the filter
    /// </summary>
    /// <param name="item">Item to check</param>
    /// <returns>True if item might be in set, false if definitely not</returns>
    public bool MightContain(byte[] item)
    {
        ArgumentNullException.ThrowIfNull(item);

        foreach (var index in GetHashIndices(item))
        {
            if (!GetBit(index))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Check if an item might be in the filter
    /// </summary>
    /// <param name="item">String item to check</param>
    /// <returns>True if item might be in set, false if definitely not</returns>
    public bool MightContain(string item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return MightContain(System.Text.Encoding.UTF8.GetBytes(item));
    }

    /// <summary>
    /// Serialize the filter for storage or transmission
    /// </summary>
    public byte[] ToBytes()
    {
        // Returns a copy so callers cannot change the live bit array.
        var result = new byte[_bits.Length];
        Array.Copy(_bits, result, _bits.Length);
        return result;
    }

    /// <summary>
    /// Serialize the filter with metadata
    /// </summary>
    public (byte[] Data, int HashCount, int ItemCount, int BitCount) Serialize()
    {
        return (ToBytes(), _hashCount, _itemCount, _bitCount);
    }

    /// <summary>
    /// Clear all bits (reset the filter)
    /// </summary>
    public void Clear()
    {
        Array.Clear(_bits);
        // Hash count and size stay as built; only contents and count reset.
        _itemCount = 0;
    }

    private IEnumerable<int> GetHashIndices(byte[] item)
    {
        // Use double hashing: h(i) = h1 + i * h2
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        // The first 16 bytes of the digest give two independent 64-bit values for double hashing.
        var hash = sha256.ComputeHash(item);

        var h1 = BitConverter.ToUInt64(hash, 0);
        var h2 = BitConverter.ToUInt64(hash, 8);

        for (var i = 0; i < _hashCount; i++)
        {
            // Unsigned arithmetic wraps on overflow rather than throwing, and the modulo keeps
            // each index below _bitCount, which fits in int.
            var index = (int)((h1 + (ulong)i * h2) % (ulong)_bitCount);
            yield return index;
        }
    }

    private void SetBit(int index)
    {
        var byteIndex = index / 8;
        var bitIndex = index % 8;
        // Bit 0 of a byte is the least significant bit; serialized data must keep this layout.
        _bits[byteIndex] |= (byte)(1 << bitIndex);
    }

    private bool GetBit(int index)
    {
        var byteIndex = index / 8;
        var bitIndex = index % 8;
        return (_bits[byteIndex] & (1 << bitIndex)) != 0;
    }
}
