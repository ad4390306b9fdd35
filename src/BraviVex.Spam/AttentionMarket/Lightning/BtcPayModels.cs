using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// Represents a BTCPay invoice with status information
/// </summary>
public sealed record BtcPayInvoice
{
    /// <summary>
    /// Unique BTCPay invoice ID
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; } = "";

    /// <summary>
    /// Current status of the invoice
    /// </summary>
    [JsonPropertyName("status")]
    public required string Status { get; init; } = "";

    /// <summary>
    /// Additional status information
    /// </summary>
    [JsonPropertyName("additionalStatus")]
    public string? AdditionalStatus { get; init; }

    /// <summary>
    /// Amount in the specified currency
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; init; }

    /// <summary>
    /// Currency code (typically "SATS" for satoshis)
    /// </summary>
    [JsonPropertyName("currency")]
    public required string Currency { get; init; } = "SATS";

    /// <summary>
    /// Invoice creation timestamp (Unix timestamp)
    /// </summary>
    [JsonPropertyName("createdTime")]
    public long CreatedTime { get; init; }

    /// <summary>
    /// Invoice expiration timestamp (Unix timestamp)
    /// </summary>
    [JsonPropertyName("expirationTime")]
    public long ExpirationTime { get; init; }

    /// <summary>
    /// Checkout page URL for payment
    /// </summary>
    [JsonPropertyName("checkoutLink")]
    public required string CheckoutLink { get; init; }

    /// <summary>
    /// Metadata associated with the invoice
    /// </summary>
    [JsonPropertyName("metadata")]
    public BtcPayInvoiceMetadata? Metadata { get; init; }

    /// <summary>
    /// Gets whether the invoice is in a final state
    /// </summary>
    [JsonIgnore]
    public bool IsFinal => this.Status is "Settled" or "Expired" or "Invalid";

    /// <summary>
    /// Gets whether the invoice is paid
    /// </summary>
    [JsonIgnore]
    public bool IsPaid => this.Status == "Settled";

    /// <summary>
    /// Gets whether the invoice is pending
    /// </summary>
    [JsonIgnore]
    public bool IsPending => this.Status is "New" or "Processing";

    /// <summary>
    /// Gets whether the invoice has expired
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => this.Status == "Expired";
}

/// <summary>
/// Invoice metadata structure
/// </summary>
public sealed record BtcPayInvoiceMetadata
{
    /// <summary>
    /// Order ID or unique identifier
    /// </summary>
    [JsonPropertyName("orderId")]
    public string? OrderId { get; init; }

    /// <summary>
    /// Buyer email address
    /// </summary>
    [JsonPropertyName("buyerEmail")]
    public string? BuyerEmail { get; init; }

    /// <summary>
    /// Item or order description
    /// </summary>
    [JsonPropertyName("itemDesc")]
    public string? ItemDescription { get; init; }
}

/// <summary>
/// Request structure for creating a BTCPay invoice
/// </summary>
public sealed record BtcPayCreateInvoiceRequest
{
    /// <summary>
    /// Amount in satoshis
    /// </summary>
    [JsonPropertyName("amount")]
    public required decimal Amount { get; init; }

    /// <summary>
    /// Currency code (always "SATS" for satoshis)
    /// </summary>
    [JsonPropertyName("currency")]
    public string Currency { get; init; } = "SATS";

    /// <summary>
    /// Invoice metadata
    /// </summary>
    [JsonPropertyName("metadata")]
    public BtcPayInvoiceMetadata? Metadata { get; init; }

    /// <summary>
    /// Checkout configuration options
    /// </summary>
    [JsonPropertyName("checkout")]
    public BtcPayCheckoutOptions? Checkout { get; init; }
}

/// <summary>
/// Checkout options for invoice creation
/// </summary>
public sealed record BtcPayCheckoutOptions
{
    /// <summary>
    /// Invoice expiration time in minutes
    /// </summary>
    [JsonPropertyName("expirationMinutes")]
    public int? ExpirationMinutes { get; init; }

    /// <summary>
    /// Redirect URL after successful payment
    /// </summary>
    [JsonPropertyName("redirectURL")]
    public string? RedirectUrl { get; init; }

    /// <summary>
    /// Payment methods to enable
    /// </summary>
    [JsonPropertyName("paymentMethods")]
    public string[]? PaymentMethods { get; init; }
}

/// <summary>
/// One payment method entry of a BTCPay invoice
/// </summary>
public sealed record BtcPayPaymentMethod
{
    /// <summary>
    /// Payment method identifier (for example "BTC-LN")
    /// </summary>
    [JsonPropertyName("paymentMethodId")]
    public string PaymentMethodId { get; init; } = "";

    /// <summary>
    /// Where to pay: the BOLT11 invoice for Lightning
    /// </summary>
    [JsonPropertyName("destination")]
    public string Destination { get; init; } = "";

    /// <summary>
    /// Payment link (for example "lightning:lnbc...")
    /// </summary>
    [JsonPropertyName("paymentLink")]
    public string? PaymentLink { get; init; }

    /// <summary>
    /// Amount to pay in this payment method's currency
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; init; }

    /// <summary>
    /// Amount still due
    /// </summary>
    [JsonPropertyName("due")]
    public decimal Due { get; init; }

    /// <summary>
    /// Method-specific details; for Lightning the payment hash and, once paid, the preimage
    /// </summary>
    [JsonPropertyName("additionalData")]
    public Dictionary<string, JsonElement>? AdditionalData { get; init; }
}
