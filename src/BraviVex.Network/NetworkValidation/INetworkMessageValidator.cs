#nullable enable

namespace BraviVex.Network.NetworkValidation;

/// <summary>
/// Validates incoming messages at the network level.
/// Performs PoW and signature checks WITHOUT decrypting message content.
/// </summary>
public interface INetworkMessageValidator
{
    /// <summary>
    /// Validates an incoming network message.
    /// </summary>
    /// <param name="message">The received message.</param>
    /// <returns>Validation result indicating whether message should be accepted.</returns>
    Task<NetworkValidationResult> ValidateAsync(NetworkMessage message);
}

/// <summary>
/// Network-level rejection reasons.
/// </summary>
public enum NetworkRejectionReason
{
    /// <summary>
    /// Message is malformed or could not be parsed.
    /// </summary>
    MalformedPayload,

    /// <summary>
    /// No signature was provided.
    /// </summary>
    MissingSignature,

    /// <summary>
    /// Signature verification failed.
    /// </summary>
    InvalidSignature,

    /// <summary>
    /// No PoW was provided.
    /// </summary>
    MissingPoW,

    /// <summary>
    /// PoW verification failed.
    /// </summary>
    InvalidPoW,

    /// <summary>
    /// PoW difficulty is below required minimum.
    /// </summary>
    InsufficientPoW,

    /// <summary>
    /// Message has expired.
    /// </summary>
    ExpiredMessage,

    /// <summary>
    /// Message timestamp is too far in the past or future.
    /// </summary>
    StaleTimestamp,

    /// <summary>
    /// Sender is banned locally.
    /// </summary>
    BannedSender,

    /// <summary>
    /// Failed Bloom filter check (likely spam).
    /// </summary>
    BloomFilterReject,

    /// <summary>
    /// Invalid or insufficient payment.
    /// </summary>
    InvalidPayment
}
