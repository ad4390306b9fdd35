namespace BraviVex.Spam;

/// <summary>
/// Proof of work service interface for computing and verifying PoW tokens.
/// </summary>
public interface IProofOfWork
{
    /// <summary>
    /// Computes a proof of work token.
    /// </summary>
    Task<ProofOfWorkResult> ComputeAsync(byte[] messageHash, int difficulty, CancellationToken ct = default);

    /// <summary>
    /// Verifies a proof of work token.
    /// </summary>
    bool Verify(ProofOfWork proof, byte[] messageHash);

    /// <summary>
    /// Gets the recommended difficulty for a given trust level.
    /// </summary>
    int GetDifficultyForTrustLevel(TrustLevel trustLevel);

    /// <summary>
    /// Algorithm identifier (e.g., "sha256", "scrypt").
    /// </summary>
    string Algorithm { get; }
}

/// <summary>
/// Bloom filter interface for whitelist checking (may have false positives but no false negatives).
/// </summary>
public interface IWhitelistFilter
{
    /// <summary>
    /// Gets the trust level for a sender address.
    /// </summary>
    TrustLevel GetTrustLevel(string senderAddress);

    /// <summary>
    /// Gets the trust level for a sender signing key.
    /// </summary>
    TrustLevel GetTrustLevel(byte[] senderSigningKey);

    /// <summary>
    /// Checks if an address might be whitelisted (may have false positives).
    /// </summary>
    bool MightBeWhitelisted(string senderAddress);

    /// <summary>
    /// Checks if a sender signing key might be whitelisted.
    /// </summary>
    bool MightBeWhitelisted(byte[] senderSigningKey);

    /// <summary>
    /// Rebuilds the filter from current contacts.
    /// </summary>
    Task RebuildAsync();

    /// <summary>
    /// Gets the estimated false positive rate.
    /// </summary>
    double EstimatedFalsePositiveRate { get; }

    /// <summary>
    /// Number of whitelisted addresses in the filter.
    /// </summary>
    int WhitelistCount { get; }
}

/// <summary>
/// Trust level for sender classification.
/// </summary>
public enum TrustLevel
{
    /// <summary>Whitelisted contact.</summary>
    Whitelisted = 0,
    /// <summary>Known sender address but not in whitelist.</summary>
    Known = 1,
    /// <summary>Unknown address.</summary>
    Unknown = 2,
    /// <summary>Explicitly untrusted.</summary>
    Untrusted = 3
}
