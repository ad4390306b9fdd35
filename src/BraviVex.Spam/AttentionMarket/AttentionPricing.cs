using System.IO;
using System.Text.Json;

namespace BraviVex.Spam.AttentionMarket;

/// <summary>
/// Pricing configuration for an attention market.
/// Defines how much an attention payment reduces PoW difficulty.
/// </summary>
public sealed record AttentionPricing
{
    /// <summary>Enable or disable paid message acceptance.</summary>
    public bool Enabled { get; init; }

    /// <summary>Price in satoshis that gives 100% PoW bypass (free message).</summary>
    public ulong PriceSats { get; init; }

    /// <summary>Lightning address for receiving payments.</summary>
    public string? LightningAddress { get; init; }

    /// <summary>LNURL-pay endpoint (alternative to Lightning address).</summary>
    public string? Lnurl { get; init; }

    /// <summary>Minimum payment to accept (floor amount).</summary>
    public ulong MinimumPriceSats { get; init; }

    /// <summary>Hash of the owner's public key for verification.</summary>
    public byte[] OwnerKeyHash { get; init; } = [];

    /// <summary>Timestamp when this pricing was last updated.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Version number for compatibility.</summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// Creates a disabled pricing configuration.
    /// </summary>
    public static AttentionPricing Disabled() => new()
    {
        Enabled = false,
        PriceSats = 0,
        UpdatedAt = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Creates a pricing configuration with the specified settings.
    /// </summary>
    public static AttentionPricing Create(ulong priceSats, string? lightningAddress = null, byte[]? ownerKeyHash = null) => new()
    {
        Enabled = true,
        PriceSats = priceSats,
        LightningAddress = lightningAddress,
        MinimumPriceSats = priceSats / 10, // 10% minimum
        OwnerKeyHash = ownerKeyHash ?? [],
        UpdatedAt = DateTimeOffset.UtcNow
    };

    /// <summary>
    /// Calculates the PoW reduction factor for a given payment.
    /// </summary>
    /// <param name="paymentSats">Amount paid in satoshis.</param>
    /// <returns>Reduction factor (0.0 = no reduction, 1.0 = full bypass).</returns>
    public double CalculateReductionFactor(ulong paymentSats)
    {
        // A disabled or zero price gives no reduction, and the early return also keeps the
        // division further down from dividing by zero.
        if (!Enabled || PriceSats == 0)
            return 0.0;

        // Payment below minimum gets no reduction
        if (paymentSats < MinimumPriceSats)
            return 0.0;

        // Payment at or above price gets full bypass
        if (paymentSats >= PriceSats)
            return 1.0;

        // Reduction proportional to the share of the price paid
        return (double)paymentSats / PriceSats;
    }

    /// <summary>
    /// Calculates the required difficulty after applying payment bypass.
    /// </summary>
    /// <param name="baseDifficulty">Base PoW difficulty in bits.</param>
    /// <param name="paymentSats">Amount paid in satoshis.</param>
    /// <returns>Reduced difficulty in bits.</returns>
    public int CalculateRequiredDifficulty(int baseDifficulty, ulong paymentSats)
    {
        // Example: price 1000, minimum 100, base 20 bits. Paying 500 gives 0.5, so 10 bits. Paying
        // 333 gives 20 * 0.667 = 13.34, so 14 bits. Paying 50 is below the minimum and needs the
        // full 20 bits.
        var reductionFactor = CalculateReductionFactor(paymentSats);

        // A full payment returns exactly 0 here rather than relying on the floating-point product
        // below.
        if (reductionFactor >= 1.0)
            return 0; // Full bypass

        // Rounding up means a partial payment never cuts more bits than the share of the price
        // that was paid.
        return (int)Math.Ceiling(baseDifficulty * (1.0 - reductionFactor));
    }

    /// <summary>
    /// Serializes this pricing to bytes for network transmission.
    /// </summary>
    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // This write order is the wire format, and Deserialize must read the fields in the same
        // order. Strings are length-prefixed by BinaryWriter.
        writer.Write(Version);
        writer.Write(Enabled);
        writer.Write(PriceSats);
        writer.Write(MinimumPriceSats);
        // Null is written as an empty string and read back as null, so null and empty do not
        // survive a round trip as different values.
        writer.Write(LightningAddress ?? "");
        writer.Write(Lnurl ?? "");
        // The length prefix tells the reader how many key-hash bytes follow.
        writer.Write(OwnerKeyHash.Length);
        writer.Write(OwnerKeyHash);
        // Only whole milliseconds are kept, so sub-millisecond precision of UpdatedAt is lost on a
        // round trip.
        writer.Write(UpdatedAt.ToUnixTimeMilliseconds());

        return ms.ToArray();
    }

    /// <summary>
    /// Deserializes pricing from bytes.
    /// </summary>
    public static AttentionPricing Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        // Truncated input makes these reads throw EndOfStreamException, so no partial record is
        // returned.
        var version = reader.ReadInt32();
        var enabled = reader.ReadBoolean();
        var priceSats = reader.ReadUInt64();
        var minimumPriceSats = reader.ReadUInt64();
        var lightningAddress = reader.ReadString();
        var lnurl = reader.ReadString();
        // A negative or oversized length is rejected before anything is allocated for it.
        var keyHashLength = reader.ReadInt32();
        if (keyHashLength < 0 || keyHashLength > ms.Length - ms.Position)
            throw new InvalidDataException($"Invalid owner key hash length: {keyHashLength}");
        var ownerKeyHash = reader.ReadBytes(keyHashLength);
        var updatedAtMs = reader.ReadInt64();

        return new AttentionPricing
        {
            Version = version,
            Enabled = enabled,
            PriceSats = priceSats,
            MinimumPriceSats = minimumPriceSats,
            LightningAddress = string.IsNullOrEmpty(lightningAddress) ? null : lightningAddress,
            Lnurl = string.IsNullOrEmpty(lnurl) ? null : lnurl,
            OwnerKeyHash = ownerKeyHash,
            UpdatedAt = DateTimeOffset.FromUnixTimeMilliseconds(updatedAtMs)
        };
    }

    /// <summary>
    /// Converts to JSON string for API responses.
    /// </summary>
    public string ToJson()
    {
        // OwnerKeyHash and Version are not written, so FromJson yields an empty key hash and
        // version 1.
        return JsonSerializer.Serialize(new
        {
            enabled = Enabled,
            price_sats = PriceSats,
            minimum_price_sats = MinimumPriceSats,
            lightning_address = LightningAddress,
            lnurl = Lnurl,
            updated_at = UpdatedAt.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Creates from JSON string.
    /// </summary>
    public static AttentionPricing? FromJson(string json)
    {
        try
        {
            // Any parse error or wrong JSON value type results in null rather than an exception.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Missing fields fall back to disabled, zero prices, null addresses and the current
            // time. MinimumPriceSats is taken as given and not derived from the price.
            return new AttentionPricing
            {
                Enabled = root.TryGetProperty("enabled", out var e) && e.GetBoolean(),
                PriceSats = root.TryGetProperty("price_sats", out var p) ? p.GetUInt64() : 0,
                MinimumPriceSats = root.TryGetProperty("minimum_price_sats", out var m) ? m.GetUInt64() : 0,
                LightningAddress = root.TryGetProperty("lightning_address", out var l) ? l.GetString() : null,
                Lnurl = root.TryGetProperty("lnurl", out var u) ? u.GetString() : null,
                UpdatedAt = root.TryGetProperty("updated_at", out var t)
                    ? DateTimeOffset.FromUnixTimeMilliseconds(t.GetInt64())
                    : DateTimeOffset.UtcNow
            };
        }
        catch
        {
            return null;
        }
    }
}
