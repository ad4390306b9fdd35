using System.Security.Cryptography;

namespace BraviVex.Crypto;

/// <summary>
/// Interface for message encryption and decryption operations.
/// </summary>
public interface IMessageCrypto
{
    /// <summary>Encrypts a plaintext message for one or more recipients.</summary>
    EncryptedMessage Encrypt(
        PlaintextMessage message,
        IdentityKeyPair senderKeyPair,
        byte[][] recipientPublicKeys,
        byte[][] recipientSigningKeys);

    /// <summary>Decrypts an encrypted message using our identity key pair.</summary>
    PlaintextMessage Decrypt(EncryptedMessage encryptedMessage, IdentityKeyPair recipientKeyPair);

    /// <summary>Verifies the signature on an encrypted message.</summary>
    bool VerifySignature(EncryptedMessage encryptedMessage);

    /// <summary>Validates the timestamp is within maxAgeSeconds (default 300) of current time.</summary>
    bool ValidateTimestamp(EncryptedMessage encryptedMessage, int maxAgeSeconds = 300);
}
