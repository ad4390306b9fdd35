namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// Settings of the BTCPay Server client.
/// </summary>
public sealed record BtcPaySettings
{
    /// <summary>The client makes no request unless this is set.</summary>
    public bool Enabled { get; init; }
    public string ServerUrl { get; init; } = "";
    public string ApiKey { get; init; } = "";
    public string StoreId { get; init; } = "";
    public string WebhookSecret { get; init; } = "";
    public int InvoiceExpiryMinutes { get; init; } = 15;
    public bool UseLightning { get; init; } = true;
}
