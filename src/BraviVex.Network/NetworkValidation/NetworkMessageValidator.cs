/*
 * Decides whether an incoming network message is accepted by running a fixed series of checks and
 * returning the first failure as a NetworkValidationResult. ValidateAsync runs them in order:
 * expiry, payload parsing, proof of work, timestamp window, then signature. On success it returns
 * only the proof-of-work result, which carries the difficulty, ZK and payment outcomes. The
 * required work starts at the configured minimum. A ZK whitelist proof, checked against the
 * recipient's registered commitment, can lower it, and a verified payment can lower it further or
 * waive it. Both reductions fail soft: an error in either is logged and leaves the stricter
 * requirement in place.
 */
using BraviVex.Crypto;
using BraviVex.Spam;
using BraviVex.Spam.AttentionMarket;
using BraviVex.Spam.ZeroKnowledge;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BraviVex.Network.NetworkValidation;

/// <summary>
/// Validates incoming messages at the network layer.
/// Performs lightweight validation before accepting messages for storage.
/// This is the second line of defense - after GossipSub mesh validation.
/// </summary>
/// <remarks>
/// Network validation checks:
/// 1. PoW algorithm support (required)
/// 2. PoW difficulty meets minimum threshold (reduced with ZK proof or payment)
/// 3. Message timestamp is within acceptable range (prevents replay attacks)
/// 4. Structural validation (payload can be parsed)
/// 5. Signature present and valid format
/// 6. ZK proof membership in sender's whitelist (optional, reduces PoW burden)
///
/// Note: Full cryptographic validation happens at the application layer.
/// This validator focuses on fast, network-level spam filtering.
/// </remarks>
public sealed class NetworkMessageValidator : INetworkMessageValidator
{
    private readonly IMessageCrypto _messageCrypto;
    private readonly IProofOfWork _proofOfWork;
    /// <summary>
    /// When null, payment proofs carried by messages are ignored and never lower the difficulty.
    /// </summary>
    private readonly IPaymentVerifier? _paymentVerifier;
    /// <summary>
    /// When null, VerifyZkProofAsync always returns false, so no ZK proof ever earns the reduced
    /// difficulty.
    /// </summary>
    private readonly IWhitelistCommitmentProvider? _commitmentProvider;
    private readonly int _minDifficulty;
    /// <summary>
    /// Replaces _minDifficulty after a valid ZK proof; the constructor does not check how it
    /// compares with the minimum.
    /// </summary>
    private readonly int _reducedDifficulty;
    /// <summary>
    /// Oldest timestamp age accepted; defaults to 24 hours when the constructor gets null.
    /// </summary>
    private readonly TimeSpan _maxMessageAge;
    private readonly ILogger<NetworkMessageValidator> _logger;

    /// <summary>
    /// Default reduced difficulty when ZK proof is present.
    /// </summary>
    public const int DefaultReducedDifficulty = 5;

    /// <summary>
    /// Creates a new network message validator.
    /// </summary>
    /// <param name="messageCrypto">Message cryptography service for signature verification.</param>
    /// <param name="proofOfWork">PoW service for difficulty verification.</param>
    /// <param name="minDifficulty">Minimum required PoW difficulty when no bypass is available.</param>
    /// <param name="reducedDifficulty">Minimum PoW difficulty when ZK proof is present.</param>
    /// <param name="maxMessageAge">Maximum age for message timestamps.</param>
    /// <param name="paymentVerifier">Optional payment verifier for PoW bypass (Public Presence Principle).</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="commitmentProvider">Recipients' registered whitelist commitments; without it no ZK proof counts.</param>
    public NetworkMessageValidator(
        IMessageCrypto messageCrypto,
        IProofOfWork proofOfWork,
        int minDifficulty = 10,
        int reducedDifficulty = DefaultReducedDifficulty,
        TimeSpan? maxMessageAge = null,
        IPaymentVerifier? paymentVerifier = null,
        ILogger<NetworkMessageValidator>? logger = null,
        IWhitelistCommitmentProvider? commitmentProvider = null)
    {
        // Only messageCrypto and proofOfWork are required; every other dependency is either
        // defaulted here or checked where it is used.
        _messageCrypto = messageCrypto ?? throw new ArgumentNullException(nameof(messageCrypto));
        _proofOfWork = proofOfWork ?? throw new ArgumentNullException(nameof(proofOfWork));
        _paymentVerifier = paymentVerifier; // Can be null — checked at usage site
        _minDifficulty = minDifficulty;
        _reducedDifficulty = reducedDifficulty;
        _maxMessageAge = maxMessageAge ?? TimeSpan.FromHours(24);
        // A no-op logger stands in for null, so the helpers can log without null checks.
        _logger = logger ?? NullLogger<NetworkMessageValidator>.Instance;
        _commitmentProvider = commitmentProvider;
    }

    /// <inheritdoc/>
    public async Task<NetworkValidationResult> ValidateAsync(NetworkMessage message)
    {
        // 1. Check expiration first (cheapest check, no parsing needed)
        if (message.IsExpired)
        {
            // Expiry is decided by the message itself, before any payload bytes are parsed.
            _logger.LogDebug("Message {Id} rejected: expired", message.Id);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.ExpiredMessage,
                "Message TTL has expired");
        }

        // 2. Parse the payload
        var parsed = NetworkPayloadParser.TryParse(message.Payload);
        if (parsed is null)
        {
            _logger.LogDebug("Message {Id} rejected: malformed payload", message.Id);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.MalformedPayload,
                "Failed to parse message payload");
        }

        // 3. Validate PoW algorithm and difficulty (async for payment verification)
        var powResult = await ValidateProofOfWorkAsync(message.Id, parsed).ConfigureAwait(false);
        // The first failing step ends validation, so timestamp and signature are checked only for
        // messages whose work requirement is met.
        if (!powResult.IsValid)
        {
            return powResult;
        }

        // 4. Check timestamp is within acceptable range
        var timestampResult = ValidateTimestamp(message.Id, parsed);
        if (!timestampResult.IsValid)
        {
            return timestampResult;
        }

        // 5. Validate signature is present and sender keys are valid format
        var signatureResult = ValidateSignature(message.Id, parsed.Message);
        if (!signatureResult.IsValid)
        {
            return signatureResult;
        }

        _logger.LogDebug(
            "Message {Id} passed network validation (PoW difficulty: {Difficulty})",
            message.Id, parsed.Pow.Difficulty);

        // The PoW result is returned rather than a fresh success so the caller receives the
        // difficulty, ZK flag and payment amount; the timestamp and signature results only carry a
        // placeholder difficulty of 0.
        return powResult;
    }

    /// <summary>
    /// Rejects a missing or different algorithm name (compared ignoring case), then works out the
    /// required difficulty. That requirement starts at _minDifficulty, becomes _reducedDifficulty
    /// after a valid ZK proof, and is then scaled by any verified payment. The claimed difficulty
    /// is compared with it, and the hash is checked unless the requirement ended at 0.
    /// </summary>
    private async Task<NetworkValidationResult> ValidateProofOfWorkAsync(Guid messageId, ParsedPayload parsed)
    {
        // Check algorithm is supported
        if (string.IsNullOrEmpty(parsed.Pow.Algorithm) ||
            !parsed.Pow.Algorithm.Equals(_proofOfWork.Algorithm, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug(
                "Message {Id} rejected: unsupported PoW algorithm {Algo}",
                messageId, parsed.Pow.Algorithm);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.InvalidPoW,
                $"Unsupported PoW algorithm: {parsed.Pow.Algorithm}");
        }

        // Determine required difficulty based on available bypasses
        // Priority: Payment (full) > ZK Proof (reduced) > Payment (partial) > Normal PoW
        var requiredDifficulty = _minDifficulty;
        // These flags and the amount go into the success result and choose the wording of an
        // InsufficientPoW rejection.
        var hasValidZkProof = false;
        var hasValidPayment = false;
        ulong? verifiedPaymentSats = null;

        // Check ZK proof (enables reduced PoW if valid)
        if (parsed.HasZkProof)
        {
            // An invalid or unverifiable proof is not a rejection; it only leaves the full minimum
            // in force.
            hasValidZkProof = await VerifyZkProofAsync(messageId, parsed).ConfigureAwait(false);
            if (hasValidZkProof)
            {
                requiredDifficulty = _reducedDifficulty;
                _logger.LogDebug(
                    "Message {Id}: valid ZK proof, using reduced difficulty {Difficulty}",
                    messageId, requiredDifficulty);
            }
            else
            {
                _logger.LogDebug(
                    "Message {Id}: invalid ZK proof, requiring full PoW difficulty",
                    messageId);
            }
        }

        // Check payment (Public Presence Principle — enhances to zero PoW if fully payed)
        if (parsed.HasPayment && _paymentVerifier != null)
        {
            var paymentResult = await VerifyPaymentAsync(messageId, parsed).ConfigureAwait(false);
            if (paymentResult.IsValid)
            {
                hasValidPayment = true;
                verifiedPaymentSats = paymentResult.VerifiedAmountSats;

                // A factor of 1.0 or more waives work entirely, which also skips the hash check
                // further down.
                if (paymentResult.ReductionFactor >= 1.0)
                {
                    // Full payment: zero PoW — the message IS the attention (Public Presence Principle)
                    requiredDifficulty = 0;
                    _logger.LogDebug(
                        "Message {Id}: full payment ({Sats} sats), PoW bypassed",
                        messageId, verifiedPaymentSats);
                }
                else if (paymentResult.ReductionFactor > 0)
                {
                    // Partial payment: lower the difficulty requirement
                    var paidDifficulty = (int)(requiredDifficulty * (1.0 - paymentResult.ReductionFactor));
                    // The reduction applies to whatever requirement stands, so it stacks with a ZK
                    // reduction. With minimum 10 and factor 0.3: (int)(10 × 0.7) = 7. With a ZK
                    // proof lowering it first to 5: (int)(5 × 0.7) = 3 after truncation.
                    // Truncation can also reach 0, as in (int)(10 × 0.05) = 0, which skips the
                    // hash check just as a full payment does.
                    requiredDifficulty = Math.Min(requiredDifficulty, paidDifficulty);
                    _logger.LogDebug(
                        "Message {Id}: partial payment ({Sats} sats, {Factor:P0} reduction), difficulty {Difficulty}",
                        messageId, verifiedPaymentSats, paymentResult.ReductionFactor, requiredDifficulty);
                }
            }
            else
            {
                // A failed or throwing payment check is not a rejection; the requirement set by
                // the ZK step stays.
                _logger.LogDebug(
                    "Message {Id}: payment verification failed: {Error}",
                    messageId, paymentResult.ErrorMessage);
            }
        }

        // Check difficulty meets required threshold (may be 0 with full payment)
        if (parsed.Pow.Difficulty < requiredDifficulty)
        {
            // When a payment was verified its wording wins, even if a ZK proof also applied.
            var reason = hasValidPayment
                ? $"PoW difficulty {parsed.Pow.Difficulty} below required {requiredDifficulty} (with partial payment)"
                : hasValidZkProof
                    ? $"PoW difficulty {parsed.Pow.Difficulty} below reduced minimum {requiredDifficulty} (with ZK proof)"
                    : $"PoW difficulty {parsed.Pow.Difficulty} below minimum {requiredDifficulty}";

            _logger.LogDebug(
                "Message {Id} rejected: PoW difficulty {Actual} < required {Required}",
                messageId, parsed.Pow.Difficulty, requiredDifficulty);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.InsufficientPoW,
                reason);
        }

        // Verify the PoW is valid for the claimed difficulty (skip if full payment = zero PoW)
        if (requiredDifficulty > 0)
        {
            // Until now only the claimed difficulty number was compared; this confirms the work
            // really meets it for a hash of the serialized message.
            var messageHash = NetworkPayloadParser.ComputeMessageHash(parsed.SerializedMessage);
            if (!_proofOfWork.Verify(parsed.Pow, messageHash))
            {
                _logger.LogDebug(
                    "Message {Id} rejected: PoW verification failed",
                    messageId);
                return NetworkValidationResult.Failure(
                    NetworkRejectionReason.InvalidPoW,
                    "PoW verification failed - hash doesn't meet difficulty");
            }
        }

        // When the hash check was skipped because the requirement was 0, the difficulty recorded
        // here is the message's own unverified claim.
        return NetworkValidationResult.Success(
            parsed.Pow.Difficulty,
            hasValidZkProof,
            hasValidPayment,
            verifiedPaymentSats);
    }

    private async Task<PaymentVerificationResult> VerifyPaymentAsync(Guid messageId, ParsedPayload parsed)
    {
        // The caller already requires a verifier and HasPayment; this also covers a payload whose
        // Payment object is null.
        if (parsed.Payment is null || _paymentVerifier is null)
        {
            return PaymentVerificationResult.Failure("No payment proof or verifier");
        }

        try
        {
            // Get recipient's signing key hash for PoL verification
            var recipientKeyHash = parsed.Message.Recipients.FirstOrDefault()?.RecipientKeyHash ?? Array.Empty<byte>();

            // Only the first recipient's key hash is used; a message with no recipients passes an
            // empty array.
            return await _paymentVerifier.VerifyAsync(parsed.Payment, recipientKeyHash).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure result, so a throwing verifier cannot abort
            // validation; the caller then treats it like any other failed payment.
            _logger.LogDebug(ex, "Message {Id}: payment verification threw exception", messageId);
            return PaymentVerificationResult.Failure($"Verification error: {ex.Message}");
        }
    }

    private async Task<bool> VerifyZkProofAsync(Guid messageId, ParsedPayload parsed)
    {
        // A missing witness, commitment or provider means no reduction, never a rejection.
        if (parsed.ZkWitness is null || parsed.ZkCommitment is null || _commitmentProvider is null)
        {
            return false;
        }

        try
        {
            // Compute sender's address from their signing key
            var senderAddress = ComputeSenderAddress(parsed.Message.SenderSigningKey);

            // The sender's commitment counts only when it is the one the recipient registered;
            // any other is a tree of the sender's own making.
            var recipientKeyHash = parsed.Message.Recipients.FirstOrDefault()?.RecipientKeyHash ?? Array.Empty<byte>();
            // Uses the same first-recipient rule as payment verification, with an empty array when
            // there are no recipients.
            var registered = await _commitmentProvider.GetCommitmentAsync(recipientKeyHash).ConfigureAwait(false);
            // The roots must match byte for byte, and a recipient with nothing registered gives no
            // reduction. Membership is then verified against the registered commitment, not the
            // one carried in the message.
            if (registered is null || !registered.Root.AsSpan().SequenceEqual(parsed.ZkCommitment.Root))
            {
                return false;
            }

            // Verify their ZK proof against the network-registered commitment
            var valid = ZkWhitelistFilter.VerifyMembership(senderAddress, parsed.ZkWitness, registered);

            if (valid)
            {
                _logger.LogDebug(
                    "Message {Id}: ZK proof verified for sender {Address}",
                    messageId, senderAddress);
            }
            else
            {
                _logger.LogDebug(
                    "Message {Id}: ZK proof verification failed for sender {Address}",
                    messageId, senderAddress);
            }

            return valid;
        }
        catch (Exception ex)
        {
            // Exceptions, whether from address derivation, the provider or the membership check,
            // are logged and count as no proof.
            _logger.LogDebug(ex, "Message {Id}: ZK proof verification threw exception", messageId);
            return false;
        }
    }

    /// <summary>
    /// Derives the address from the same signing key whose signature ValidateSignature later
    /// checks, so membership is tested for the signer's own key.
    /// </summary>
    private static string ComputeSenderAddress(byte[] signingKey) => new BraviVex.Identity.BraviVexAddress(signingKey).Address;

    /// <summary>
    /// Accepts timestamps from now minus _maxMessageAge up to five minutes ahead. With the 24-hour
    /// default, a message stamped 25 hours ago is rejected with "25.0 hours old (max: 24 hours)".
    /// </summary>
    private NetworkValidationResult ValidateTimestamp(Guid messageId, ParsedPayload parsed)
    {
        // A time outside the dates DateTimeOffset can hold is rejected rather than thrown on.
        if (parsed.Message.TimestampMs < DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
            || parsed.Message.TimestampMs > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return NetworkValidationResult.Failure(NetworkRejectionReason.StaleTimestamp, "Message timestamp is out of range");
        }

        var messageTime = DateTimeOffset.FromUnixTimeMilliseconds(parsed.Message.TimestampMs);
        var now = DateTimeOffset.UtcNow;
        // A future timestamp gives a negative age and passes the age test; the future check below
        // bounds it.
        var age = now - messageTime;

        if (age > _maxMessageAge)
        {
            _logger.LogDebug(
                "Message {Id} rejected: timestamp too old ({Age:g})",
                messageId, age);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.StaleTimestamp,
                $"Message timestamp is {age.TotalHours:F1} hours old (max: {_maxMessageAge.TotalHours} hours)");
        }

        // Also reject messages too far in the future (clock skew tolerance: 5 minutes)
        if (messageTime > now.AddMinutes(5))
        {
            _logger.LogDebug(
                "Message {Id} rejected: timestamp in future",
                messageId);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.StaleTimestamp,
                "Message timestamp is in the future");
        }

        return NetworkValidationResult.Success(0); // Difficulty not relevant here
    }

    private NetworkValidationResult ValidateSignature(Guid messageId, EncryptedMessage message)
    {
        // A null signature and an empty one are rejected alike, with MissingSignature.
        if (message.Signature is null or { Length: 0 })
        {
            _logger.LogDebug("Message {Id} rejected: missing signature", messageId);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.MissingSignature,
                "Message has no signature");
        }

        // A key of any length other than 1952 bytes is rejected as InvalidSignature before
        // cryptographic verification runs.
        if (message.SenderSigningKey is null or { Length: not 1952 })
        {
            _logger.LogDebug("Message {Id} rejected: invalid sender signing key", messageId);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.InvalidSignature,
                "Invalid or missing sender signing key");
        }

        // Full verification is delegated to _messageCrypto and runs only after the signature and
        // key passed the shape checks above.
        var signatureValid = _messageCrypto.VerifySignature(message);
        if (!signatureValid)
        {
            _logger.LogDebug("Message {Id} rejected: signature verification failed", messageId);
            return NetworkValidationResult.Failure(
                NetworkRejectionReason.InvalidSignature,
                "Signature verification failed");
        }

        return NetworkValidationResult.Success(0); // Difficulty not relevant here
    }
}
