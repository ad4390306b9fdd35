using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace BraviVex.Identity;

/// <summary>
/// Represents a BraviVex address with encoding and validation.
/// Addresses are Bech32-encoded SHA-256 hashes of ML-DSA-65 signing public keys.
/// </summary>
public sealed class BraviVexAddress : IEquatable<BraviVexAddress>
{
    /// <summary>
    /// BraviVex address prefix (human-readable part).
    /// </summary>
    public const string Prefix = "dml";

    private readonly byte[] _keyHash;

    /// <summary>
    /// Gets the ML-DSA signing public key from which this address was derived.
    /// </summary>
    public byte[] SigningPublicKey { get; }

    /// <summary>
    /// Gets the Bech32-encoded address string.
    /// </summary>
    public string Address { get; }

    /// <summary>
    /// Creates a BraviVex address from an ML-DSA-65 signing public key.
    /// </summary>
    /// <param name="signingPublicKey">ML-DSA-65 signing public key (1952 bytes).</param>
    public BraviVexAddress(byte[] signingPublicKey)
    {
        ArgumentNullException.ThrowIfNull(signingPublicKey);

        if (signingPublicKey.Length != 1952)
        {
            throw new ArgumentException(
                "Signing public key must be 1952 bytes (ML-DSA-65)",
                nameof(signingPublicKey));
        }

        // The key is copied so that later changes to the caller's array cannot change
        // SigningPublicKey or leave it out of step with Address.
        SigningPublicKey = (byte[])signingPublicKey.Clone();

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(SigningPublicKey);
        // Only 20 of the 32 hash bytes are kept; Parse requires exactly this length, so both paths
        // agree.
        _keyHash = hash[..20]; // Take first 20 bytes

        // 20 bytes become 32 data characters plus "dml1" and 6 checksum characters, 42 in all.
        Address = Bech32.Encode(Prefix, _keyHash);
    }

    /// <summary>
    /// Creates a BraviVex address from a pre-computed key hash.
    /// </summary>
    private BraviVexAddress(byte[] keyHash, string address)
    {
        _keyHash = keyHash;
        Address = address;
        // SigningPublicKey is null when created from address only
        SigningPublicKey = null!;
    }

    /// <summary>
    /// Parses and validates a BraviVex address string (Bech32 format).
    /// </summary>
    public static BraviVexAddress Parse(string address)
    {
        ArgumentNullException.ThrowIfNull(address);

        var (prefix, data) = Bech32.Decode(address);

        // Decode already returns a lowercase prefix, so this comparison also accepts an
        // all-uppercase address.
        if (!prefix.Equals(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException($"Invalid prefix: expected '{Prefix}', got '{prefix}'");
        }

        if (data.Length != 20)
        {
            throw new FormatException($"Invalid key hash length: expected 20 bytes, got {data.Length}");
        }

        // The address is stored lowercase so an uppercase input equals the encoded form, matching
        // how Equals and GetHashCode treat case.
        return new BraviVexAddress(data, address.ToLowerInvariant());
    }

    /// <summary>
    /// Tries to parse a BraviVex address string.
    /// </summary>
    public static bool TryParse(string? address, [NotNullWhen(true)] out BraviVexAddress? result)
    {
        result = null;

        // Null or whitespace input returns false before Parse, which would throw.
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        try
        {
            result = Parse(address);
            return true;
        }
        catch
        {
            // Every failure, including bad checksum, prefix or length, is reported only as false,
            // without its reason.
            return false;
        }
    }

    /// <summary>
    /// Validates if a string is a valid BraviVex address format.
    /// </summary>
    public static bool IsValid(string? address) => TryParse(address, out _);

    /// <summary>
    /// Gets the key hash portion of the address (20 bytes).
    /// </summary>
    public byte[] GetKeyHash() => (byte[])_keyHash.Clone();

    /// <summary>
    /// Gets a shortened representation for display.
    /// </summary>
    public string ToShortString()
    {
        // Addresses of at most 16 characters are shown whole; longer ones keep 12 leading and 4
        // trailing characters.
        if (Address.Length <= 16)
        {
            return Address;
        }

        return $"{Address[..12]}...{Address[^4..]}";
    }

    /// <inheritdoc />
    public override string ToString() => Address;

    /// <inheritdoc />
    public override int GetHashCode() => Address.GetHashCode(StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is BraviVexAddress other && Equals(other);

    /// <inheritdoc />
    public bool Equals(BraviVexAddress? other)
    {
        if (other is null)
        {
            return false;
        }

        return Address.Equals(other.Address, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares two BraviVex addresses for equality.
    /// </summary>
    public static bool operator ==(BraviVexAddress? left, BraviVexAddress? right)
    {
        if (left is null)
        {
            return right is null;
        }

        return left.Equals(right);
    }

    /// <summary>
    /// Compares two BraviVex addresses for inequality.
    /// </summary>
    public static bool operator !=(BraviVexAddress? left, BraviVexAddress? right) => !(left == right);

    /// <summary>
    /// Implicit conversion to string.
    /// </summary>
    public static implicit operator string(BraviVexAddress address) => address.Address;
}
