using BraviVex.Core;

namespace BraviVex.Crypto;

/// <summary>
/// Represents an encrypted email message in the BRAVIVEX/1.0 format.
/// Contains all cryptographic material needed for secure message delivery.
/// </summary>
public sealed class EncryptedMessage
{
    /// <summary>
    /// Message format version constant for BRAVIVEX/1.0
    /// </summary>
    public const int CurrentVersion = 1;
    
    /// <summary>
    /// Unique identifier for this message
    /// </summary>
    public Guid Id { get; init; }
    
    /// <summary>
    /// Message format version (1 = BRAVIVEX/1.0)
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    
    /// <summary>
    /// Sender's ML-DSA public key for signature verification
    /// </summary>
    public required byte[] SenderSigningKey { get; init; }
    
    /// <summary>
    /// Sender's ML-KEM public key used for encryption
    /// </summary>
    public required byte[] SenderEncryptionKey { get; init; }
    
    /// <summary>
    /// List of recipients with their encrypted content encryption keys
    /// </summary>
    public required RecipientKeyInfo[] Recipients { get; init; }
    
    /// <summary>
    /// The encrypted message body (ChaCha20-Poly1305)
    /// </summary>
    public required byte[] EncryptedBody { get; init; }
    
    /// <summary>
    /// Nonce used for message encryption
    /// </summary>
    public required byte[] Nonce { get; init; }
    
    /// <summary>
    /// Unix timestamp in milliseconds when the message was created
    /// </summary>
    public long TimestampMs { get; init; }
    
    /// <summary>
    /// ML-DSA signature of the message (created over all fields except the signature itself)
    /// </summary>
    public required byte[] Signature { get; init; }
}

/// <summary>
/// Contains the encrypted content encryption key for a specific recipient
/// </summary>
public sealed class RecipientKeyInfo
{
    /// <summary>
    /// SHA-256 hash of the recipient's ML-KEM public key
    /// </summary>
    public required byte[] RecipientKeyHash { get; init; }
    
    /// <summary>
    /// The content encryption key encrypted with ML-KEM
    /// </summary>
    public required byte[] EncryptedKey { get; init; }
}
