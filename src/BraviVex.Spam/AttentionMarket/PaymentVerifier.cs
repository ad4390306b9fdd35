using System.Collections.Concurrent;
using BraviVex.Identity;

namespace BraviVex.Spam.AttentionMarket;

/// <summary>
/// Result of verifying a payment proof.
/// </summary>
public sealed record PaymentVerificationResult
{
    /// <summary>True if payment is valid.</summary>
    public bool IsValid { get; init; }

    /// <summary>Verified amount in satoshis.</summary>
    public ulong VerifiedAmountSats { get; init; }

    /// <summary>Reduction factor to apply to PoW difficulty.</summary>
    public double ReductionFactor { get; init; }

    /// <summary>Error message if validation failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>The pricing configuration this was verified against.</summary>
    public AttentionPricing? AppliedPricing { get; init; }

    /// <summary>
    /// Creates a successful verification result.
    /// </summary>
    public static PaymentVerificationResult Success(ulong amountSats, double reductionFactor, AttentionPricing pricing) => new()
    {
        IsValid = true,
        VerifiedAmountSats = amountSats,
        ReductionFactor = reductionFactor,
        AppliedPricing = pricing
    };

    /// <summary>
    /// Creates a failed verification result.
    /// </summary>
    public static PaymentVerificationResult Failure(string message) => new()
    {
        IsValid = false,
        ErrorMessage = message
    };

    /// <summary>
    /// Creates a result indicating no pricing is enabled.
    /// </summary>
    public static PaymentVerificationResult NoPricingEnabled() => new()
    {
        IsValid = false,
        ErrorMessage = "Recipient does not accept paid messages"
    };
}

/// <summary>
/// In-memory implementation for testing and development.
/// </summary>
public sealed class InMemoryPaymentVerifier : IPaymentVerifier
{
    private readonly ConcurrentDictionary<string, AttentionPricing> _pricings = new();
    /// <summary>Payment hashes already accepted, for any recipient: one payment buys one message.</summary>
    private readonly HashSet<string> _usedPayments = [];
    private readonly TimeSpan _maxPaymentAge;

    public InMemoryPaymentVerifier(TimeSpan? maxPaymentAge = null)
    {
        // Proofs older than 24 hours are rejected when no age limit is supplied.
        _maxPaymentAge = maxPaymentAge ?? TimeSpan.FromHours(24);
    }

    public Task<PaymentVerificationResult> VerifyAsync(PaymentProof proof, byte[] recipientKeyHash, CancellationToken cancellationToken = default)
    {
        // Every method keys by lowercase hex, so the same key-hash bytes always reach the same
        // entry.
        var recipientKey = Convert.ToHexString(recipientKeyHash).ToLowerInvariant();

        // Check if recipient has pricing enabled
        if (!_pricings.TryGetValue(recipientKey, out var pricing) || !pricing.Enabled)
        {
            // A disabled pricing is treated the same as having no pricing at all.
            return Task.FromResult(PaymentVerificationResult.NoPricingEnabled());
        }

        // Validate proof structure
        var validation = proof.Validate(null, pricing.MinimumPriceSats, _maxPaymentAge);
        // Structure, minimum amount and age are checked before the hash is recorded, so a rejected
        // proof does not use up its payment hash.
        if (!validation.IsValid)
        {
            return Task.FromResult(PaymentVerificationResult.Failure(validation.ErrorMessage ?? "Invalid payment proof"));
        }

        // Check for double-use
        var paymentHashHex = Convert.ToHexString(proof.PaymentHash).ToLowerInvariant();
        // Used hashes are shared by all recipients, so a proof paid to one recipient cannot be
        // shown to others as well.
        // HashSet is not thread-safe. The lock makes the check and the add one step, so only one
        // of several concurrent calls with the same hash succeeds.
        lock (_usedPayments)
        {
            if (_usedPayments.Contains(paymentHashHex))
            {
                return Task.FromResult(PaymentVerificationResult.Failure("Payment proof has already been used"));
            }
            // Recorded hashes never expire. Only Clear or ClearUsedPayments removes them.
            _usedPayments.Add(paymentHashHex);
        }

        // An amount between the minimum and the price yields a partial factor, and anything at or
        // above the price yields 1.0.
        var reductionFactor = pricing.CalculateReductionFactor(proof.AmountSats);

        return Task.FromResult(PaymentVerificationResult.Success(proof.AmountSats, reductionFactor, pricing));
    }

    public Task<AttentionPricing?> GetPricingAsync(byte[] recipientKeyHash, CancellationToken cancellationToken = default)
    {
        var key = Convert.ToHexString(recipientKeyHash).ToLowerInvariant();
        return Task.FromResult(_pricings.TryGetValue(key, out var pricing) && pricing.Enabled ? pricing : null);
    }

    /// <summary>
    /// Sets pricing for a recipient (for testing).
    /// </summary>
    public void SetPricing(byte[] recipientKeyHash, AttentionPricing pricing)
    {
        var key = Convert.ToHexString(recipientKeyHash).ToLowerInvariant();
        _pricings[key] = pricing;
    }

    /// <summary>
    /// Removes pricing for a recipient (for testing).
    /// </summary>
    public void RemovePricing(byte[] recipientKeyHash)
    {
        var key = Convert.ToHexString(recipientKeyHash).ToLowerInvariant();
        _pricings.TryRemove(key, out _);
    }

    /// <summary>
    /// Clears all used payment records (for testing).
    /// </summary>
    public void ClearUsedPayments()
    {
        // After this call, previously accepted proofs can be accepted again.
        _usedPayments.Clear();
    }

    /// <summary>
    /// Clears all state (for testing).
    /// </summary>
    public void Clear()
    {
        _pricings.Clear();
        _usedPayments.Clear();
    }
}
