using NSec.Cryptography;

namespace BraviVex.Crypto;

/// <summary>
/// Interface for key management operations.
/// </summary>
public interface IKeyManager
{
    /// <summary>Generates a new X25519 + Ed25519 identity key pair.</summary>
    IdentityKeyPair GenerateIdentityKeyPair();

    /// <summary>Stores an identity key pair to an encrypted file.</summary>
    void StoreKeyPair(IdentityKeyPair keyPair, string keystorePath, string password);

    /// <summary>Loads an identity key pair from an encrypted file.</summary>
    IdentityKeyPair LoadKeyPair(string keystorePath, string password);

    /// <summary>Derives a shared secret from our private key and their public key.</summary>
    byte[] DeriveSharedSecret(byte[] myPrivateKey, byte[] theirPublicKey);

    /// <summary>Exports an identity key pair to a password-protected file.</summary>
    void ExportKeyPair(IdentityKeyPair keyPair, string exportPath, string password);

    /// <summary>Imports an identity key pair from a password-protected file.</summary>
    IdentityKeyPair ImportKeyPair(string importPath, string password);

    /// <summary>Signs data using Ed25519 identity signing key.</summary>
    byte[] Sign(byte[] data, byte[] privateKey);

    /// <summary>Verifies an Ed25519 signature.</summary>
    bool Verify(byte[] data, byte[] signature, byte[] publicKey);
}
