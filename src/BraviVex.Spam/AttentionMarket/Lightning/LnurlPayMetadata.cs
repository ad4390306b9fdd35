using System.Text.Json.Serialization;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// LNURL-pay callback metadata from a Lightning address resolution.
/// </summary>
public sealed record LnurlPayMetadata
{
    /// <summary>
    /// Callback URL to request invoices.
    /// </summary>
    [JsonPropertyName("callback")]
    public string Callback { get; init; } = "";

    /// <summary>
    /// Maximum amount that can be sent in millisatoshis.
    /// </summary>
    [JsonPropertyName("maxSendable")]
    public long MaxSendable { get; init; }

    /// <summary>
    /// Minimum amount that can be sent in millisatoshis.
    /// </summary>
    [JsonPropertyName("minSendable")]
    public long MinSendable { get; init; }

    /// <summary>
    /// Metadata string containing recipient description.
    /// </summary>
    [JsonPropertyName("metadata")]
    public string Metadata { get; init; } = "";

    /// <summary>
    /// Tag indicating this is a pay request (always "payRequest").
    /// </summary>
    [JsonPropertyName("tag")]
    public string Tag { get; init; } = "";

    /// <summary>
    /// Maximum comment length allowed (0 = no comments allowed).
    /// </summary>
    [JsonPropertyName("commentAllowed")]
    public int CommentAllowed { get; init; }

    /// <summary>
    /// Whether the recipient accepts invoices without a specified amount.
    /// </summary>
    [JsonPropertyName("allowsNoAmount")]
    public bool AllowsNoAmount { get; init; }

    /// <summary>
    /// Minimum amount in satoshis (convenience property).
    /// </summary>
    [JsonIgnore]
    public ulong MinSendableSats => (ulong)(MinSendable / 1000);

    /// <summary>
    /// Maximum amount in satoshis (convenience property).
    /// </summary>
    [JsonIgnore]
    public ulong MaxSendableSats => (ulong)(MaxSendable / 1000);

    /// <summary>
    /// Whether the metadata indicates an unlimited amount.
    /// </summary>
    [JsonIgnore]
    public bool IsUnlimited => MaxSendable == 0;

    /// <summary>
    /// Validates if the amount is within the allowed range.
    /// </summary>
    /// <param name="amountSats">Amount in satoshis to validate.</param>
    /// <returns>True if the amount is valid for this recipient.</returns>
    public bool IsAmountAllowed(ulong amountSats)
    {
        // The amount is converted to millisatoshis before comparing, so a 21 sat request becomes
        // 21000 msat and is checked against the raw MinSendable and MaxSendable values. The cast
        // and multiply are unchecked, so amounts above long.MaxValue / 1000 wrap around.
        var amountMsats = (long)amountSats * 1000;
        // A MaxSendable of zero is treated as no upper bound, so only the minimum is enforced in
        // that case.
        return amountMsats >= MinSendable && (MaxSendable == 0 || amountMsats <= MaxSendable);
    }

    /// <summary>
    /// Validates that the metadata is properly formatted for LNURL-pay.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Tag.Equals("payRequest", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrEmpty(Callback) &&
        (MaxSendable == 0 || MaxSendable >= MinSendable) && // 0 means unlimited
        MinSendable > 0;
}
