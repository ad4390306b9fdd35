using System.Diagnostics.CodeAnalysis;

namespace BraviVex.Identity;

/// <summary>
/// A BraviVex contact with identity verification metadata.
/// </summary>
public sealed record Contact
{
    /// <summary>
    /// Unique identifier for this contact.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// The contact's display name (user-assigned).
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The contact's BraviVex address (Bech32-encoded).
    /// </summary>
    public required string Address { get; init; }

    /// <summary>
    /// The contact's long-term ML-DSA-65 signing public key.
    /// This is the key whose fingerprint appears in the Address.
    /// </summary>
    public byte[] SigningPublicKey { get; init; } = [];

    /// <summary>
    /// The contact's ML-KEM-768 encryption public key.
    /// </summary>
    public byte[] EncryptionPublicKey { get; init; } = [];

    /// <summary>
    /// Optional notes about this contact.
    /// </summary>
    public string? Notes { get; init; }

    /// <summary>
    /// When this contact was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// When this contact was last updated.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Key history for this contact (active, compromised, superseded keys).
    /// Most recent key should be first.
    /// </summary>
    public IReadOnlyList<ContactKey> KeyHistory { get; init; } = [];

    /// <summary>
    /// Gets the current active key, if any.
    /// </summary>
    public ContactKey? GetActiveKey()
        => KeyHistory.FirstOrDefault(k => k.Status == KeyStatus.Active);

    /// <summary>
    /// Checks if a specific key is marked as compromised.
    /// </summary>
    public bool IsKeyCompromised(byte[] publicKey)
        => KeyHistory.Any(k => k.Status == KeyStatus.Compromised && k.MatchesKey(publicKey));

    /// <summary>
    /// Finds a specific key in the history.
    /// </summary>
    public ContactKey? FindKey(byte[] publicKey)
        => KeyHistory.FirstOrDefault(k => k.MatchesKey(publicKey));

    /// <summary>
    /// Gets the status of a specific key.
    /// Returns null if the key is not in this contact's history.
    /// </summary>
    public KeyStatus? GetKeyStatus(byte[] publicKey)
        => FindKey(publicKey)?.Status;

    /// <summary>
    /// Gets whether this contact has any compromised keys.
    /// </summary>
    public bool HasCompromisedKey => KeyHistory.Any(k => k.Status == KeyStatus.Compromised);

    /// <summary>
    /// Gets the fingerprint of the current active key.
    /// </summary>
    public string? ActiveKeyFingerprint => GetActiveKey()?.Fingerprint;
}
