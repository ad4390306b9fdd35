using System.Text.Json;
using BraviVex.Crypto;

namespace BraviVex.Identity;

/// <summary>
/// BraviVex identity record. Contains all public keys, the BraviVex address,
/// attention pricing data, and an ML-DSA-65 signature.
/// Serialized as binary (or JSON) for publication via ENS.
///
/// Serialization is fully manual (BinaryWriter/BinaryReader). No MessagePack attributes.
/// Lengths read during deserialization are bounded by the remaining data BEFORE allocation.
/// </summary>
public sealed record IdentityRecord
{
    /// <summary>
    /// Shared PostQuantumKeyManager instance.
    /// </summary>
    private static readonly PostQuantumKeyManager _pqKeyManager = new PostQuantumKeyManager();

    /// <summary>Record version (currently 1).</summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// ML-DSA-65 public key for inner header signing verification.
    /// Expected length: exactly 1952 bytes.
    /// </summary>
    public byte[] SigningPublicKey { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// ML-KEM-768 public key for payload encryption.
    /// </summary>
    public byte[] EncryptionPublicKey { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Key hash: first 20 bytes of SHA-256(SigningPublicKey).
    /// </summary>
    public byte[] KeyHash { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// BraviVex address string.
    /// </summary>
    public string Address { get; init; } = "";

    /// <summary>
    /// Opaque attention pricing configuration data.
    /// Null if the identity does not configure attention pricing.
    /// </summary>
    public byte[]? AttentionPricingData { get; init; }

    /// <summary>When the identity was last updated.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// How long receivers should cache this record (seconds).
    /// Receivers must refresh after this duration.
    /// </summary>
    public int TtlSeconds { get; init; } = 86400; // 24 hours

    /// <summary>
    /// ML-DSA-65 signature over all fields above, produced by the
    /// identity's own signing private key. Proves ownership of the
    /// key pair that corresponds to this record.
    /// </summary>
    public byte[] Signature { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Create a new identity record from a key pair.
    /// The caller must sign it with the corresponding key pair via Sign().
    /// </summary>
    /// <param name="keyPair">The identity's key pair.</param>
    /// <param name="attentionPricingData">Optional attention pricing configuration data.</param>
    public static IdentityRecord Create(IdentityKeyPair keyPair, byte[]? attentionPricingData = null)
    {
        // The key hash and the address are both derived from this same key, so the three stay
        // consistent when a record comes from Create.
        var signingPublicKey = keyPair.SigningPublicKey;
        var keyHash = ComputeKeyHash(signingPublicKey);
        var address = new BraviVexAddress(signingPublicKey).Address;

        // TtlSeconds keeps its 86400 default and Signature stays empty until Sign is called.
        return new IdentityRecord
        {
            Version = 1,
            SigningPublicKey = signingPublicKey,
            EncryptionPublicKey = keyPair.EncryptionPublicKey,
            KeyHash = keyHash,
            Address = address,
            AttentionPricingData = attentionPricingData,
            UpdatedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Sign this record with the identity's signing private key.
    /// Returns a new signed record — the original is unchanged (records are immutable).
    /// </summary>
    /// <remarks>
    /// The signature covers all fields EXCEPT the Signature field itself.
    /// </remarks>
    public IdentityRecord Sign(IdentityKeyPair keyPair)
    {
        var signableData = GetSignableData();
        // The private key is used only for this call and is never stored on the record.
        var signature = _pqKeyManager.SignMlDsa(signableData, keyPair.SigningPrivateKey);
        // A with-expression copies the record, so byte-array fields are shared by reference with
        // the unsigned original.
        return this with { Signature = signature };
    }

    /// <summary>
    /// Verify that the Signature field is a valid ML-DSA-65 signature
    /// over the record's other fields, using SigningPublicKey as the verifier.
    /// </summary>
    public bool VerifySignature()
    {
        // The 1952-byte check rejects public keys of the wrong length before the verifier sees
        // them.
        if (Signature.Length == 0 || SigningPublicKey.Length != 1952)
            return false;

        // The key hash and address must be the signing key's own, or one key could sign a record
        // that claims another identity.
        if (!KeyHash.AsSpan().SequenceEqual(ComputeKeyHash(SigningPublicKey))
            || Address != new BraviVexAddress(SigningPublicKey).Address)
            return false;

        // This has to produce exactly the bytes Sign produced, so any field change after signing,
        // including UpdatedAt or TtlSeconds, makes verification fail.
        var signableData = GetSignableData();
        return _pqKeyManager.VerifyMlDsa(signableData, Signature, SigningPublicKey);
    }

    /// <summary>
    /// Check if this record is expired based on UpdatedAt + TtlSeconds.
    /// </summary>
    public bool IsExpired() => DateTimeOffset.UtcNow > UpdatedAt.AddSeconds(TtlSeconds);

    /// <summary>
    /// Build the byte sequence that is signed (signableData).
    /// This is the deterministic binary serialization of all fields except Signature.
    /// Format:
    ///   [Version: 4 bytes LE]
    ///   [SigningPublicKey.Length: 4 bytes LE]
    ///   [SigningPublicKey: N bytes]
    ///   [EncryptionPublicKey.Length: 4 bytes LE]
    ///   [EncryptionPublicKey: M bytes]
    ///   [KeyHash.Length: 4 bytes LE]
    ///   [KeyHash: 20 bytes]
    ///   [Address: length-prefixed string]
    ///   [AttentionPricingData.Length: 4 bytes LE (0 if null)]
    ///   [AttentionPricingData: L bytes]
    ///   [UpdatedAt: 8 bytes LE (UnixTimeMilliseconds as Int64)]
    ///   [TtlSeconds: 4 bytes LE]
    /// </summary>
    private byte[] GetSignableData()
    {
        // Changing field order, widths or encoding here invalidates every signature already
        // issued.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(Version);

        bw.Write(SigningPublicKey.Length);
        bw.Write(SigningPublicKey);

        bw.Write(EncryptionPublicKey.Length);
        bw.Write(EncryptionPublicKey);

        bw.Write(KeyHash.Length);
        bw.Write(KeyHash);

        // BinaryWriter writes strings as a 7-bit-encoded length followed by UTF-8 bytes.
        bw.Write(Address);

        // Null and empty pricing data both write a zero length, so signing cannot tell them apart.
        bw.Write(AttentionPricingData?.Length ?? 0);
        if (AttentionPricingData is not null)
            bw.Write(AttentionPricingData);

        // Only millisecond precision is signed; sub-millisecond ticks in UpdatedAt are dropped,
        // matching what Deserialize rebuilds.
        bw.Write(UpdatedAt.ToUnixTimeMilliseconds());
        bw.Write(TtlSeconds);

        return ms.ToArray();
    }

    /// <summary>
    /// Serialize to binary format for on-chain publication.
    /// </summary>
    public byte[] Serialize()
    {
        // Everything up to TtlSeconds must stay byte-identical to GetSignableData; the signature
        // is the only addition at the end.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        // Version
        bw.Write(Version);

        // SigningPublicKey
        bw.Write(SigningPublicKey.Length);
        bw.Write(SigningPublicKey);

        // EncryptionPublicKey
        bw.Write(EncryptionPublicKey.Length);
        bw.Write(EncryptionPublicKey);

        // KeyHash
        bw.Write(KeyHash.Length);
        bw.Write(KeyHash);

        // Address
        bw.Write(Address);

        // AttentionPricingData
        bw.Write(AttentionPricingData?.Length ?? 0);
        if (AttentionPricingData is not null)
            bw.Write(AttentionPricingData);

        // UpdatedAt
        bw.Write(UpdatedAt.ToUnixTimeMilliseconds());

        // TtlSeconds
        bw.Write(TtlSeconds);

        // Signature
        bw.Write(Signature.Length);
        bw.Write(Signature);

        return ms.ToArray();
    }

    /// <summary>
    /// Deserialize from binary format.
    /// Lengths are bounded by the remaining data before allocation.
    /// Returns a record that has been structurally validated but NOT cryptographically verified.
    /// Callers should call VerifySignature() after deserialization.
    /// </summary>
    public static IdentityRecord Deserialize(byte[] data)
    {
        // Reads past the end throw EndOfStreamException, so truncated input fails instead of
        // returning a partial record.
        using var ms = new MemoryStream(data);
        using var br = new BinaryReader(ms);

        // Version
        var version = br.ReadInt32();

        // SigningPublicKey — bound length before reading
        var signingPublicKeyLength = br.ReadInt32();
        // A length larger than the remaining data yields a shorter array rather than an exception;
        // VerifySignature's length and signature checks reject such records.
        var signingPublicKey = ReadBytesBounded(br, signingPublicKeyLength);

        // EncryptionPublicKey — bound length before reading
        var encryptionPublicKeyLength = br.ReadInt32();
        var encryptionPublicKey = ReadBytesBounded(br, encryptionPublicKeyLength);

        // KeyHash — bound length before reading
        var keyHashLength = br.ReadInt32();
        var keyHash = ReadBytesBounded(br, keyHashLength);

        // Address
        var address = br.ReadString();

        // AttentionPricingData
        var attentionPricingDataLength = br.ReadInt32();
        // Zero or negative length becomes null, matching how Serialize writes null pricing data.
        var attentionPricingData = attentionPricingDataLength > 0
            ? ReadBytesBounded(br, attentionPricingDataLength)
            : null;

        // UpdatedAt
        var unixTimeMs = br.ReadInt64();
        // This throws ArgumentOutOfRangeException for values outside DateTimeOffset's range.
        var updatedAt = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMs);

        // TtlSeconds
        var ttlSeconds = br.ReadInt32();

        // Signature — bound length before reading
        var signatureLength = br.ReadInt32();
        // Signature is read last, so any bytes after it are ignored.
        var signature = ReadBytesBounded(br, signatureLength);

        return new IdentityRecord
        {
            Version = version,
            SigningPublicKey = signingPublicKey,
            EncryptionPublicKey = encryptionPublicKey,
            KeyHash = keyHash,
            Address = address,
            AttentionPricingData = attentionPricingData,
            UpdatedAt = updatedAt,
            TtlSeconds = ttlSeconds,
            Signature = signature,
        };
    }

    /// <summary>
    /// Read up to <paramref name="count"/> bytes, never allocating more than the data remaining.
    /// </summary>
    private static byte[] ReadBytesBounded(BinaryReader br, int count)
    {
        // Clamped at zero so a position past the end cannot produce a negative count.
        var remaining = Math.Max(0L, br.BaseStream.Length - br.BaseStream.Position);
        // A negative count passes through Math.Min unchanged and ReadBytes throws
        // ArgumentOutOfRangeException.
        return br.ReadBytes((int)Math.Min(count, remaining));
    }

    /// <summary>
    /// Compute key hash from signing public key: first 20 bytes of SHA-256.
    /// </summary>
    public static byte[] ComputeKeyHash(byte[] signingPublicKey) =>
        System.Security.Cryptography.SHA256.HashData(signingPublicKey)[..20];

    /// <summary>Convert to JSON for human readability.</summary>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        Version,
        Address,
        KeyHash = Convert.ToHexString(KeyHash).ToLowerInvariant(),
        HasAttentionPricing = AttentionPricingData is not null,
        UpdatedAt = UpdatedAt.ToString("O"),
        TtlSeconds,
        HasSignature = Signature.Length > 0,
    });
}
