using BraviVex.Core;

namespace BraviVex.Crypto;

/// <summary>
/// Represents a complete identity key pair containing both signing and encryption keys.
/// Used for both signing (ML-DSA) and encryption (ML-KEM) operations.
/// </summary>
public sealed class IdentityKeyPair
{
    /// <summary>
    /// Unique identifier for this identity
    /// </summary>
    public Guid Id { get; init; }
    
    /// <summary>
    /// Public key for ML-DSA digital signatures
    /// </summary>
    public required byte[] SigningPublicKey { get; init; }
    
    /// <summary>
    /// Private key for ML-DSA digital signatures (sensitive data)
    /// </summary>
    public required byte[] SigningPrivateKey { get; init; }
    
    /// <summary>
    /// Public key for ML-KEM key encapsulation
    /// </summary>
    public required byte[] EncryptionPublicKey { get; init; }
    
    /// <summary>
    /// Private key for ML-KEM key encapsulation (sensitive data)
    /// </summary>
    public required byte[] EncryptionPrivateKey { get; init; }
    
    /// <summary>
    /// Timestamp when this identity was created
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    
    /// <summary>
    /// Optional mnemonic metadata for wallet recovery
    /// </summary>
    public MnemonicMetadata? Mnemonic { get; init; }
    
    /// <summary>
    /// Stored email provider password (optional, encrypted in keystore)
    /// </summary>
    public string? EmailPassword { get; init; }
    
    /// <summary>
    /// Gets the BraviVex address derived from the signing public key.
    /// Address format: dml + base64url(SHA256(SigningPublicKey)[0:20])
    /// </summary>
    public string GetAddress()
    {
        // Address is "dml" plus 27 base64url characters: 20 hash bytes encode to 28 base64
        // characters with one '=' pad, which is trimmed. Only the signing key feeds the address,
        // so the encryption key can change without changing it.
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hash = sha256.ComputeHash(SigningPublicKey);
        // Takes the first 20 of the 32 hash bytes; changing this count changes every address
        // already derived.
        var keyHash = hash[..20];
        return "dml" + Base64UrlEncode(keyHash);
    }
    
    /// <summary>
    /// Validates that the key pair has valid key sizes for the configured profile
    /// </summary>
    public bool Validate()
    {
        // ML-DSA-65 key sizes
        if (SigningPublicKey == null || SigningPublicKey.Length != 1952)
            return false;
        // The sizes checked here are fixed to ML-DSA-65 and ML-KEM-768; a key from any other
        // parameter set fails even when well formed.
        if (SigningPrivateKey == null || SigningPrivateKey.Length != 4032)
            return false;
        
        // ML-KEM-768 key sizes
        if (EncryptionPublicKey == null || EncryptionPublicKey.Length != 1184)
            return false;
        if (EncryptionPrivateKey == null || EncryptionPrivateKey.Length != 2400)
            return false;
        
        // Only presence and lengths are checked, so a key of the right length with wrong contents
        // still passes.
        return true;
    }
    
    /// <summary>
    /// Base64url per RFC 4648: '+' becomes '-', '/' becomes '_', and padding is dropped, so the
    /// result is safe in URLs and file names.
    /// </summary>
    private static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }
}

/// <summary>
/// Metadata about mnemonic-based key derivation for wallet recovery
/// </summary>
public class MnemonicMetadata
{
    /// <summary>
    /// True if keys were derived from a mnemonic phrase
    /// </summary>
    public bool IsMnemonicDerived { get; init; }
    
    /// <summary>
    /// Encrypted mnemonic words or hash for recovery verification
    /// </summary>
    public byte[]? EncryptedMnemonic { get; init; }
    
    /// <summary>
    /// Whether a passphrase was used for mnemonic-to-seed conversion
    /// </summary>
    public bool HasPassphrase { get; init; }
    
    /// <summary>
    /// Timestamp when mnemonic was generated
    /// </summary>
    public DateTime Created { get; init; }
}
