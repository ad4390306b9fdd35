namespace BraviVex.Network.NetworkValidation;

/// <summary>
/// Result of validating a message at the network layer.
/// </summary>
public sealed record NetworkValidationResult
{
    /// <summary>Whether the message passed validation.</summary>
    public bool IsValid { get; init; }

    /// <summary>Rejection reason if validation failed.</summary>
    public NetworkRejectionReason? RejectionReason { get; init; }

    /// <summary>Detailed rejection message for logging/monitoring.</summary>
    public string? Details { get; init; }

    /// <summary>The parsed PoW challenge (for storage).</summary>
    public object? ParsedPoW { get; init; }

    /// <summary>The verified PoW difficulty.</summary>
    public int? VerifiedDifficulty { get; init; }

    /// <summary>Whether the message had a valid ZK proof (enabling reduced PoW).</summary>
    public bool HasValidZkProof { get; init; }

    /// <summary>Whether the message had a valid payment (enabling optional reduced PoW).</summary>
    public bool HasValidPayment { get; init; }

    /// <summary>Verified payment amount in satoshis (if payment was valid).</summary>
    public ulong? VerifiedPaymentSats { get; init; }

    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    public static NetworkValidationResult Success(
        int difficulty,
        bool hasValidZkProof = false,
        bool hasValidPayment = false,
        ulong? verifiedPaymentSats = null) => new()
    {
        IsValid = true,
        VerifiedDifficulty = difficulty,
        HasValidZkProof = hasValidZkProof,
        HasValidPayment = hasValidPayment,
        VerifiedPaymentSats = verifiedPaymentSats
    };

    /// <summary>
    /// Creates a failure result.
    /// </summary>
    public static NetworkValidationResult Failure(NetworkRejectionReason reason, string? details = null) => new()
    {
        IsValid = false,
        RejectionReason = reason,
        Details = details
    };
}
