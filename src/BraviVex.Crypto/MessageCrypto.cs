/*
 * Encrypts a PlaintextMessage for one or more recipients and decrypts it again. Encrypt turns the
 * message into JSON and seals it with a fresh random ChaCha20-Poly1305 key. It then wraps that key
 * once per recipient through _pqKeyManager's ML-KEM encapsulation and signs a byte envelope with
 * the sender's ML-DSA key. Decrypt finds the caller's entry by a truncated hash of its signing
 * public key, decapsulates, unwraps the body key and opens the body. VerifySignature rebuilds the
 * same envelope, and Decrypt calls neither VerifySignature nor ValidateTimestamp.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NSec.Cryptography;

namespace BraviVex.Crypto;

public sealed class MessageCrypto : IMessageCrypto
{
    private readonly PostQuantumKeyManager _pqKeyManager;
    /// <summary>
    /// 12 bytes is the ChaCha20-Poly1305 nonce length; it serves as the body nonce size, as each
    /// per-recipient key-wrap nonce size, and as the slice boundary in DecryptSymmetricKey.
    /// </summary>
    private const int NonceSize = 12;
    private const int SymmetricKeySize = 32;
    /// <summary>
    /// SHA-256 digests are cut to their first 20 bytes to label recipient entries; Encrypt and
    /// Decrypt both go through ComputeKeyHash, so lookups match only while this length is shared.
    /// </summary>
    private const int RecipientKeyHashSize = 20;
    private static readonly NSec.Cryptography.ChaCha20Poly1305 EncryptionAlgorithm = AeadAlgorithm.ChaCha20Poly1305;

    public MessageCrypto()
    {
        _pqKeyManager = new PostQuantumKeyManager();
    }

    /// <summary>
    /// recipientPublicKeys[i] and recipientSigningKeys[i] must belong to the same recipient: the
    /// first wraps the body key, the second only labels the entry, which Decrypt later finds by
    /// hashing the recipient's own signing key.
    /// </summary>
    public EncryptedMessage Encrypt(PlaintextMessage message, IdentityKeyPair senderKeyPair, byte[][] recipientPublicKeys, byte[][] recipientSigningKeys)
    {
        if (recipientPublicKeys.Length == 0)
            throw new ArgumentException("At least one recipient required", nameof(recipientPublicKeys));
        if (recipientPublicKeys.Length != recipientSigningKeys.Length)
            throw new ArgumentException("Recipient public keys and signing keys arrays must have same length");

        // One random body key is shared by every recipient, so the body is encrypted once whatever
        // the recipient count.
        var symmetricKey = new byte[SymmetricKeySize];
        RandomNumberGenerator.Fill(symmetricKey);

        var plaintextBytes = SerializeMessage(message);
        var bodyNonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(bodyNonce);

        byte[] encryptedBody;
        using (var bodyAeadKey = Key.Import(EncryptionAlgorithm, symmetricKey, KeyBlobFormat.RawSymmetricKey))
        {
            // No associated data is bound here; the envelope fields, including a hash of this
            // ciphertext, are covered by the ML-DSA signature instead.
            encryptedBody = EncryptionAlgorithm.Encrypt(bodyAeadKey, bodyNonce, associatedData: null, plaintextBytes);
        }

        var recipients = new RecipientKeyInfo[recipientPublicKeys.Length];
        for (int i = 0; i < recipientPublicKeys.Length; i++)
        {
            recipients[i] = EncryptKeyForRecipient(symmetricKey, senderKeyPair.EncryptionPrivateKey, recipientPublicKeys[i], recipientSigningKeys[i]);
        }

        // The raw body key is wiped once every recipient has a wrapped copy; after this it exists
        // only inside the RecipientKeyInfo entries.
        CryptographicOperations.ZeroMemory(symmetricKey);

        // The same timestampMs value goes into both the signed envelope and the result, so
        // ValidateTimestamp checks a signed value.
        var timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var signableEnvelope = BuildSignableEnvelope(senderKeyPair.SigningPublicKey, senderKeyPair.EncryptionPublicKey, recipients, encryptedBody, bodyNonce, timestampMs);
        var signature = _pqKeyManager.SignMlDsa(signableEnvelope, senderKeyPair.SigningPrivateKey);

        return new EncryptedMessage
        {
            Id = message.Id,
            Version = EncryptedMessage.CurrentVersion,
            SenderSigningKey = senderKeyPair.SigningPublicKey,
            SenderEncryptionKey = senderKeyPair.EncryptionPublicKey,
            Recipients = recipients,
            EncryptedBody = encryptedBody,
            Nonce = bodyNonce,
            TimestampMs = timestampMs,
            Signature = signature
        };
    }

    /// <summary>
    /// Throws CryptographicException when the caller is not listed, when its entry is too short, or
    /// when either AEAD step fails authentication.
    /// </summary>
    public PlaintextMessage Decrypt(EncryptedMessage encryptedMessage, IdentityKeyPair recipientKeyPair)
    {
        var recipientKeyHash = ComputeKeyHash(recipientKeyPair.SigningPublicKey);

        // FirstOrDefault takes the first match, so duplicate recipient hashes resolve to the
        // earliest entry.
        var recipientInfo = encryptedMessage.Recipients.FirstOrDefault(r =>
            r.RecipientKeyHash.SequenceEqual(recipientKeyHash));

        if (recipientInfo is null)
            throw new CryptographicException("Not a valid recipient for this message");

        // The minimum entry length is 1088 + 12 + 16 (Poly1305 tag) = 1116 bytes; an entry from
        // EncryptKeyForRecipient with a 1088-byte KEM ciphertext and a 32-byte key is 1088 + 12 +
        // 48 = 1148 bytes.
        if (recipientInfo.EncryptedKey.Length < 1088 + NonceSize + EncryptionAlgorithm.TagSize)
            throw new CryptographicException("Invalid encrypted key format");

        // The split at 1088 must equal the ciphertext length EncryptKeyForRecipient wrote first;
        // the remainder is nonce plus wrapped key.
        var mlKemCiphertext = recipientInfo.EncryptedKey[..1088];
        var encryptedKeyWithNonce = recipientInfo.EncryptedKey[1088..];

        var sharedSecret = _pqKeyManager.DecapsulateMlKem(mlKemCiphertext, recipientKeyPair.EncryptionPrivateKey);
        var symmetricKey = DecryptSymmetricKey(encryptedKeyWithNonce, sharedSecret);

        CryptographicOperations.ZeroMemory(sharedSecret);

        byte[] plaintextBytes;
        using (var bodyAeadKey = Key.Import(EncryptionAlgorithm, symmetricKey, KeyBlobFormat.RawSymmetricKey))
        {
            plaintextBytes = EncryptionAlgorithm.Decrypt(bodyAeadKey, encryptedMessage.Nonce, associatedData: null, encryptedMessage.EncryptedBody);
        }

        CryptographicOperations.ZeroMemory(symmetricKey);

        // NSec returns null instead of throwing when the tag does not verify, so a tampered body
        // or wrong key ends here, after the key has already been zeroed.
        if (plaintextBytes is null)
            throw new CryptographicException("Failed to decrypt message body - corrupted or tampered");

        // The Id is taken from the envelope because SerializeMessage does not put it into the
        // JSON.
        return DeserializeMessage(plaintextBytes, encryptedMessage.Id);
    }

    /// <summary>
    /// The verifying key is the SenderSigningKey carried in the message itself; matching that key
    /// to a known sender is left to the caller.
    /// </summary>
    public bool VerifySignature(EncryptedMessage encryptedMessage)
    {
        var signableEnvelope = BuildSignableEnvelope(
            encryptedMessage.SenderSigningKey,
            encryptedMessage.SenderEncryptionKey,
            encryptedMessage.Recipients,
            encryptedMessage.EncryptedBody,
            encryptedMessage.Nonce,
            encryptedMessage.TimestampMs);
        return _pqKeyManager.VerifyMlDsa(signableEnvelope, encryptedMessage.Signature, encryptedMessage.SenderSigningKey);
    }

    /// <summary>
    /// Accepts stamps up to 60 seconds ahead and up to maxAgeSeconds old: with the default 300, a
    /// stamp 90 s ahead (age -90) or 301 s old is rejected, while one 30 s ahead passes.
    /// </summary>
    public bool ValidateTimestamp(EncryptedMessage encryptedMessage, int maxAgeSeconds = 300)
    {
        var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(encryptedMessage.TimestampMs);
        var age = DateTimeOffset.UtcNow - timestamp;

        if (age.TotalSeconds < -60)
            return false;

        if (age.TotalSeconds > maxAgeSeconds)
            return false;

        return true;
    }

    /// <summary>
    /// Builds one recipient entry laid out as KEM ciphertext, then the 12-byte nonce, then the
    /// wrapped key with its tag.
    /// </summary>
    private RecipientKeyInfo EncryptKeyForRecipient(
        byte[] symmetricKey,
        byte[] senderPrivateKey,
        byte[] recipientPublicKey,
        byte[] recipientSigningKey)
    {
        var (sharedSecret, ciphertext) = _pqKeyManager.EncapsulateMlKem(recipientPublicKey);

        var keyEncryptionNonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(keyEncryptionNonce);

        byte[] encryptedKeyOnly;
        // The KEM shared secret is imported directly as a raw ChaCha20-Poly1305 key, so it has to
        // be 32 bytes long.
        using (var keyEncAeadKey = Key.Import(EncryptionAlgorithm, sharedSecret, KeyBlobFormat.RawSymmetricKey))
        {
            encryptedKeyOnly = EncryptionAlgorithm.Encrypt(keyEncAeadKey, keyEncryptionNonce, associatedData: null, symmetricKey);
        }

        CryptographicOperations.ZeroMemory(sharedSecret);

        var combinedKey = new byte[ciphertext.Length + NonceSize + encryptedKeyOnly.Length];
        Buffer.BlockCopy(ciphertext, 0, combinedKey, 0, ciphertext.Length);
        Buffer.BlockCopy(keyEncryptionNonce, 0, combinedKey, ciphertext.Length, NonceSize);
        Buffer.BlockCopy(encryptedKeyOnly, 0, combinedKey, ciphertext.Length + NonceSize, encryptedKeyOnly.Length);

        return new RecipientKeyInfo
        {
            RecipientKeyHash = ComputeKeyHash(recipientSigningKey),
            EncryptedKey = combinedKey
        };
    }

    private byte[] DecryptSymmetricKey(byte[] encryptedKeyWithNonce, byte[] sharedSecret)
    {
        // At least 12 + 16 = 28 bytes are needed to hold a nonce and a tag.
        if (encryptedKeyWithNonce.Length < NonceSize + EncryptionAlgorithm.TagSize)
            throw new CryptographicException("Invalid encrypted key format");

        var keyNonce = encryptedKeyWithNonce[..NonceSize];
        var encryptedKey = encryptedKeyWithNonce[NonceSize..];

        byte[] symmetricKey;
        using (var keyEncAeadKey = Key.Import(EncryptionAlgorithm, sharedSecret, KeyBlobFormat.RawSymmetricKey))
        {
            symmetricKey = EncryptionAlgorithm.Decrypt(keyEncAeadKey, keyNonce, associatedData: null, encryptedKey);
        }

        if (symmetricKey is null)
            throw new CryptographicException("Failed to decrypt symmetric key");

        return symmetricKey;
    }

    /// <summary>
    /// Hashing the whole key and keeping 20 bytes gives a fixed-size label whatever the key's
    /// length.
    /// </summary>
    private static byte[] ComputeKeyHash(byte[] publicKey)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(publicKey);
        return hash[..RecipientKeyHashSize];
    }

    /// <summary>
    /// Produces deterministic bytes: an int32 marker 1, both sender keys as raw bytes, the
    /// recipient count, each recipient's hash, entry length and entry, then the body's SHA-256, the
    /// nonce and the int64 timestamp, little-endian as BinaryWriter writes them.
    /// </summary>
    private static byte[] BuildSignableEnvelope(byte[] senderSigningKey, byte[] senderEncryptionKey, RecipientKeyInfo[] recipients, byte[] encryptedBody, byte[] nonce, long timestampMs)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        writer.Write(1);
        writer.Write(senderSigningKey);
        writer.Write(senderEncryptionKey);

        // Sorting by hex hash makes the signed bytes independent of the order in which recipients
        // are stored, so reordering the array does not break verification.
        var sortedRecipients = recipients.OrderBy(r => Convert.ToHexString(r.RecipientKeyHash)).ToArray();
        writer.Write(sortedRecipients.Length);
        foreach (var r in sortedRecipients)
        {
            writer.Write(r.RecipientKeyHash);
            writer.Write(r.EncryptedKey.Length);
            writer.Write(r.EncryptedKey);
        }

        using var sha = SHA256.Create();
        // The body enters as its 32-byte SHA-256 digest rather than in full.
        var bodyHash = sha.ComputeHash(encryptedBody);
        writer.Write(bodyHash);
        writer.Write(nonce);
        writer.Write(timestampMs);

        return ms.ToArray();
    }

    /// <summary>
    /// Attachments are base64-encoded inside the JSON, the message Id is left out, and Timestamp is
    /// reduced to Unix milliseconds, dropping any sub-millisecond part.
    /// </summary>
    private static byte[] SerializeMessage(PlaintextMessage message)
    {
        var dto = new MessageDto
        {
            Subject = message.Subject,
            Body = message.Body,
            Headers = message.Headers,
            TimestampMs = message.Timestamp.ToUnixTimeMilliseconds(),
            Attachments = message.Attachments.Select(a => new AttachmentDto
            {
                Filename = a.Filename,
                ContentType = a.ContentType,
                Data = Convert.ToBase64String(a.Data),
                ContentId = a.ContentId,
                IsInline = a.IsInline
            }).ToList()
        };
        return JsonSerializer.SerializeToUtf8Bytes(dto);
    }

    private static PlaintextMessage DeserializeMessage(byte[] data, Guid messageId)
    {
        // A JSON literal null gives a null DTO and this InvalidOperationException; malformed JSON
        // or base64 throws from the serializer or from Convert instead.
        var dto = JsonSerializer.Deserialize<MessageDto>(data) ?? throw new InvalidOperationException("Failed to deserialize message");

        return new PlaintextMessage
        {
            Id = messageId,
            Subject = dto.Subject,
            Body = dto.Body,
            Headers = dto.Headers ?? [],
            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(dto.TimestampMs),
            Attachments = dto.Attachments?.Select(a => new Attachment
            {
                Filename = a.Filename,
                ContentType = a.ContentType,
                Data = Convert.FromBase64String(a.Data),
                ContentId = a.ContentId,
                IsInline = a.IsInline
            }).ToList() ?? []
        };
    }

    /// <summary>
    /// Private JSON shapes whose property names become the JSON keys, so renaming them changes the
    /// encrypted payload format.
    /// </summary>
    private sealed class MessageDto
    {
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public Dictionary<string, string>? Headers { get; set; }
        public long TimestampMs { get; set; }
        public List<AttachmentDto>? Attachments { get; set; }
    }

    private sealed class AttachmentDto
    {
        public string Filename { get; set; } = "";
        public string ContentType { get; set; } = "";
        public string Data { get; set; } = "";
        public string? ContentId { get; set; }
        public bool IsInline { get; set; }
    }
}
