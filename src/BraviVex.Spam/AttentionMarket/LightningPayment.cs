namespace BraviVex.Spam.AttentionMarket;

/// <summary>
/// Represents a Lightning Network invoice for payment.
/// </summary>
public sealed record LightningInvoice
{
    /// <summary>The BOLT11 encoded invoice string.</summary>
    public string Bolt11 { get; init; } = "";

    /// <summary>Payment hash (32 bytes) - this is the proof-of-payment commitment.</summary>
    public byte[] PaymentHash { get; init; } = [];

    /// <summary>Invoice amount in satoshis.</summary>
    public ulong AmountSats { get; init; }

    /// <summary>When the invoice expires.</summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Invoice description/memo.</summary>
    public string? Memo { get; init; }

    /// <summary>True if the invoice has expired.</summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt;

    /// <summary>Time remaining until expiration.</summary>
    public TimeSpan TimeRemaining => IsExpired ? TimeSpan.Zero : ExpiresAt - DateTimeOffset.UtcNow;
}

/// <summary>
/// Result of a Lightning payment.
/// </summary>
public sealed record PaymentResult
{
    /// <summary>True if payment was successful.</summary>
    public bool Success { get; init; }

    /// <summary>Payment preimage (32 bytes) if successful.</summary>
    public byte[] Preimage { get; init; } = [];

    /// <summary>Amount paid in satoshis.</summary>
    public ulong AmountSats { get; init; }

    /// <summary>When the payment was completed.</summary>
    public DateTimeOffset? PaidAt { get; init; }

    /// <summary>Error message if payment failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Creates a successful payment result.
    /// </summary>
    public static PaymentResult Paid(byte[] preimage, ulong amountSats) => new()
    {
        Success = true,
        Preimage = preimage,
        AmountSats = amountSats,
        PaidAt = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Creates a failed payment result.
    /// </summary>
    public static PaymentResult Failed(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };

    /// <summary>
    /// Creates a timeout payment result.
    /// </summary>
    public static PaymentResult Timeout() => new()
    {
        Success = false,
        ErrorMessage = "Payment timeout - invoice expired"
    };
}
