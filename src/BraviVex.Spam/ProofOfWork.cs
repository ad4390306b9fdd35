namespace BraviVex.Spam;

/// <summary>
/// Proof-of-work for email anti-spam
/// </summary>
public sealed record ProofOfWork
{
    /// <summary>
    /// Algorithm identifier for PoW computation
    /// </summary>
    public required string Algorithm { get; init; }

    /// <summary>
    /// Difficulty level (number of leading zero bits required)
    /// </summary>
    public required int Difficulty { get; init; }

    /// <summary>
    /// Nonce that satisfies the difficulty requirement
    /// </summary>
    public required byte[] Nonce { get; init; }

    /// <summary>
    /// SHA-256 hash of the canonical message
    /// </summary>
    public required byte[] MessageHash { get; init; }

    /// <summary>
    /// When the proof was created
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
}
