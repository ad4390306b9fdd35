using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;

namespace BraviVex.Spam;

/// <summary>
/// Hashcash-style proof-of-work using SHA-256 hash prefix matching.
/// The sender must find a nonce such that SHA256(messageHash || nonce || timestamp)
/// has at least N leading zero bits (where N is the difficulty).
/// </summary>
public sealed class HashcashProofOfWork : IProofOfWork
{
    /// <summary>
    /// Algorithm identifier for SHA-256 based Hashcash
    /// </summary>
    public const string AlgorithmName = "sha256";

    /// <summary>
    /// Maximum age allowed for a proof (prevents replay attempts)
    /// </summary>
    public static readonly TimeSpan MaxProofAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Default difficulty values for each trust level
    /// </summary>
    private static readonly Dictionary<TrustLevel, int> DefaultDifficulties = new()
    {
        [TrustLevel.Whitelisted] = 10,  // 2^10 = ~1,000 iterations
        [TrustLevel.Known] = 16,        // 2^16 = ~65,000 iterations
        [TrustLevel.Unknown] = 20,      // 2^20 = ~1,000,000 iterations
        [TrustLevel.Untrusted] = 22     // 2^22 = ~4,000,000 iterations
    };

    /// <inheritdoc />
    public string Algorithm => AlgorithmName;

    /// <inheritdoc />
    public async Task<ProofOfWorkResult> ComputeAsync(byte[] messageHash, int difficulty, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(messageHash);

        if (messageHash.Length != 32)
            throw new ArgumentException("Message hash must be 32 bytes (SHA-256)", nameof(messageHash));

        // Above 256 the hash has no more bits to test; below 1 any hash would pass.
        if (difficulty is < 1 or > 256)
            throw new ArgumentOutOfRangeException(nameof(difficulty), "Difficulty must be between 1 and 256");

        // Taken once before searching, so a long search still stamps the start time and counts
        // against the 24-hour age limit.
        var timestamp = DateTimeOffset.UtcNow;

        // Run on thread pool to avoid blocking
        return await Task.Run(() => ComputeCore(messageHash, difficulty, timestamp, ct), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Buffer layout is messageHash at 0, nonce at 32, timestamp at 40, all big-endian; Verify
    /// rebuilds exactly this layout.
    /// </summary>
    private ProofOfWorkResult ComputeCore(byte[] messageHash, int difficulty, DateTimeOffset timestamp, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        long iterations = 0;

        // Pre-compute timestamp bytes (big-endian)
        var timestampBytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(timestampBytes, timestamp.ToUnixTimeMilliseconds());

        // Pre-allocate buffer: messageHash (32) + nonce (8) + timestamp (8) = 48 bytes
        var buffer = new byte[48];
        messageHash.CopyTo(buffer, 0);
        // The timestamp is fixed for the whole search; only the nonce bytes change per iteration.
        timestampBytes.CopyTo(buffer, 40);

        var nonceSpan = buffer.AsSpan(32, 8);
        long nonce = 0;

        using var sha256 = SHA256.Create();

        while (!ct.IsCancellationRequested)
        {
            // Write nonce to buffer
            BinaryPrimitives.WriteInt64BigEndian(nonceSpan, nonce);

            // Compute hash
            var hash = sha256.ComputeHash(buffer);

            // Check for required leading zero bits
            if (HasLeadingZeroBits(hash, difficulty))
            {
                stopwatch.Stop();

                var nonceBytes = new byte[8];
                // The nonce is written big-endian so Verify can copy these bytes straight into
                // offset 32.
                BinaryPrimitives.WriteInt64BigEndian(nonceBytes, nonce);

                var proof = new ProofOfWork
                {
                    Algorithm = AlgorithmName,
                    Difficulty = difficulty,
                    Nonce = nonceBytes,
                    MessageHash = (byte[])messageHash.Clone(),
                    Timestamp = timestamp
                };

                // Iterations counts the successful attempt too, so a first-try hit reports 1.
                return new ProofOfWorkResult
                {
                    Proof = proof,
                    Iterations = iterations + 1,
                    Duration = stopwatch.Elapsed
                };
            }

            nonce++;
            iterations++;
        }

        // The loop exits only on cancellation; the explicit throw covers the compiler's need for a
        // return path.
        ct.ThrowIfCancellationRequested();
        throw new OperationCanceledException(ct);
    }

    /// <inheritdoc />
    public bool Verify(ProofOfWork proof, byte[] messageHash)
    {
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(messageHash);

        // Check algorithm matches
        if (!proof.Algorithm.Equals(AlgorithmName, StringComparison.OrdinalIgnoreCase))
            return false;

        // Check message hash matches
        if (proof.MessageHash.Length != messageHash.Length)
            return false;

        // The proof must be bound to this message; a valid proof for another hash is rejected.
        if (!proof.MessageHash.AsSpan().SequenceEqual(messageHash))
            return false;

        // Check nonce is valid (8 bytes)
        if (proof.Nonce.Length != 8)
            return false;

        // Check timestamp is not too old
        var age = DateTimeOffset.UtcNow - proof.Timestamp;
        // Negative age rejects proofs stamped in the future, so the sender's clock must not run
        // ahead of the verifier's.
        if (age > MaxProofAge || age < TimeSpan.Zero)
            return false;

        // Check difficulty is reasonable
        if (proof.Difficulty is < 1 or > 256)
            return false;

        // Reconstruct the hash
        var timestampBytes = new byte[8];
        // Uses milliseconds as ComputeCore does; sub-millisecond parts of Timestamp are dropped on
        // both sides.
        BinaryPrimitives.WriteInt64BigEndian(timestampBytes, proof.Timestamp.ToUnixTimeMilliseconds());

        var buffer = new byte[48];
        messageHash.CopyTo(buffer, 0);
        proof.Nonce.CopyTo(buffer, 32);
        timestampBytes.CopyTo(buffer, 40);

        var hash = SHA256.HashData(buffer);

        // Verify leading zero bits
        return HasLeadingZeroBits(hash, proof.Difficulty);
    }

    /// <inheritdoc />
    public int GetDifficultyForTrustLevel(TrustLevel trustLevel)
    {
        // Any trust level missing from the table gets the Unknown difficulty of 20.
        return DefaultDifficulties.TryGetValue(trustLevel, out var diff)
            ? diff
            : DefaultDifficulties[TrustLevel.Unknown];
    }

    /// <summary>
    /// Check if a hash has the required number of leading zero bits
    /// </summary>
    private static bool HasLeadingZeroBits(byte[] hash, int requiredZeroBits)
    {
        var fullBytes = requiredZeroBits / 8;
        var remainderBits = requiredZeroBits % 8;

        // Check full zero bytes
        for (var i = 0; i < fullBytes; i++)
        {
            if (hash[i] != 0)
                return false;
        }

        // Check remaining bits in the next byte
        if (remainderBits > 0 && fullBytes < hash.Length)
        {
            // Create a mask for the required bits
            var mask = (byte)(0xFF << (8 - remainderBits));
            // For difficulty 10: byte 0 must be zero and the mask for byte 1 is 0xC0, so its top
            // two bits must be clear.
            if ((hash[fullBytes] & mask) != 0)
                return false;
        }

        return true;
    }
}
