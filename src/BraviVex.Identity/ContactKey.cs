using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace BraviVex.Identity;

/// <summary>
/// A historical or current key for a contact.
/// </summary>
public sealed record ContactKey
{
    /// <summary>
    /// Unique identifier for this key record.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// The ML-KEM encryption public key.
    /// </summary>
    public required byte[] EncryptionPublicKey { get; init; }

    /// <summary>
    /// Current status of this key.
    /// </summary>
    public KeyStatus Status { get; init; } = KeyStatus.Active;

    /// <summary>
    /// When this key was added to tracking.
    /// </summary>
    public DateTimeOffset AddedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// When the status was last changed (for compromised/superseded).
    /// </summary>
    public DateTimeOffset? StatusChangedAt { get; init; }

    /// <summary>
    /// Optional note about why status changed.
    /// </summary>
    public string? StatusNote { get; init; }

    /// <summary>
    /// Short SHA-256 fingerprint (first 8 bytes, hex) of the encryption public key.
    /// </summary>
    public string Fingerprint => ComputeFingerprint(EncryptionPublicKey);

    /// <summary>
    /// Gets the grouped fingerprint with colons for visual verification.
    /// </summary>
    public string FullFingerprint => ComputeFullFingerprint(EncryptionPublicKey);

    /// <summary>
    /// Computes a short fingerprint for a public key.
    /// </summary>
    public static string ComputeFingerprint(byte[] publicKey)
    {
        // The short fingerprint is the first 8 hash bytes as 16 uppercase hex characters, so
        // distinct keys can share it; MatchesKey compares whole keys instead.
        var hash = SHA256.HashData(publicKey);
        return Convert.ToHexString(hash[..8]);
    }

    /// <summary>
    /// Computes a full fingerprint with colon separators.
    /// Format: HH:HH:HH:HH:HH:HH:HH:HH:... (95 chars for SHA-256)
    /// </summary>
    public static string ComputeFullFingerprint(byte[] publicKey)
    {
        var hash = SHA256.HashData(publicKey);
        var hex = Convert.ToHexString(hash);
        // 32 hash bytes give 64 hex characters, split into 32 pairs joined by 31 colons, which is
        // 95 characters.
        return string.Join(":", Enumerable.Range(0, hex.Length / 2)
            .Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>
    /// Creates a copy with compromised status.
    /// </summary>
    public ContactKey MarkCompromised(string? note = null) =>
        this with
        {
            Status = KeyStatus.Compromised,
            StatusChangedAt = DateTimeOffset.UtcNow,
            StatusNote = note
        };

    /// <summary>
    /// Creates a copy with superseded status.
    /// </summary>
    public ContactKey MarkSuperseded(string? note = null) =>
        this with
        {
            Status = KeyStatus.Superseded,
            StatusChangedAt = DateTimeOffset.UtcNow,
            StatusNote = note ?? "Replaced by newer key"
        };

    /// <summary>
    /// Verifies if this key matches a given public key.
    /// </summary>
    public bool MatchesKey(byte[] publicKey)
    {
        // FixedTimeEquals needs equal lengths, so unequal ones are rejected early; key length is
        // not treated as secret.
        if (publicKey.Length != EncryptionPublicKey.Length)
        {
            return false;
        }

        // The comparison time does not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(EncryptionPublicKey, publicKey);
    }
}
