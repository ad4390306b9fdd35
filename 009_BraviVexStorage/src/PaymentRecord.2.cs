namespace BraviVex.Storage;

using System.Text.Json;

/// <summary>
/// Represents a Lightning payment.
/// </summary>
public sealed class PaymentRecord
{
	/// <summary>
	/// Unique identifier for this payment.
	/// </summary>
	public Guid Id { get; set; }

	/// <summary>
	/// Payment direction (sent or received).
	/// </summary>
	public PaymentDirection Direction { get; set; }

	/// <summary>
	/// Backend that processed the payment.
	/// </summary>
	public PaymentBackend Backend { get; set; }

	/// <summary>
	/// Amount in satoshis.
	/// </summary>
	public long AmountSats { get; set; }

	/// <summary>
	/// Amount converted to display currency (if applicable).
	/// </summary>
	public decimal? AmountFiat { get; set; }

	/// <summary>
	/// Display currency code (USD, EUR, BTC, sats).
	/// </summary>
	public string? DisplayCurrency { get; set; }

	/// <summary>
	/// Exchange rate used for conversion.
	/// </summary>
	public decimal? ExchangeRate { get; set; }

	/// <summary>
	/// Payment status.
	/// </summary>
	public PaymentStatus Status { get; set; }

	/// <summary>
	/// Payment memo/description.
	/// </summary>
	public string? Memo { get; set; }

	/// <summary>
	/// Lightning payment request string.
	/// </summary>
	public string? PaymentRequest { get; set; }

	/// <summary>
	/// Payment hash identifier.
	/// </summary>
	public string? PaymentHash { get; set; }

	/// <summary>
	/// BTCPay invoice ID (if applicable).
	/// </summary>
	public string? InvoiceId { get; set; }

	/// <summary>
	/// LNURL-pay URL (if applicable).
	/// </summary>
	public string? LnurlPayUrl { get; set; }

	/// <summary>
	/// Payment preimage (proof of payment, only for received).
	/// </summary>
	public string? Preimage { get; set; }

	/// <summary>
	/// Fee paid in Lightning (satoshis).
	/// </summary>
	public long? FeeSats { get; set; }

	/// <summary>
	/// Network that processed the payment (ipv4, ipv6, tor, i2p).
	/// </summary>
	public string? RoutedVia { get; set; }

	/// <summary>
	/// When this payment was created/received.
	/// </summary>
	public DateTime ReceivedAt { get; set; }

	/// <summary>
	/// When this payment was settled (if applicable).
	/// </summary>
	public DateTime? SettledAt { get; set; }

	/// <summary>
	/// Expiration time for pending payments.
	/// </summary>
	public DateTime? ExpiresAt { get; set; }

	/// <summary>
	/// Extended metadata.
	/// </summary>
	public Dictionary<string, JsonElement> Metadata { get; set; } = new();
}
