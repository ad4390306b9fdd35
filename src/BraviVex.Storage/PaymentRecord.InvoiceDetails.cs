namespace BraviVex.Storage;

/// <summary>
/// Represents a Lightning payment.
/// </summary>
public sealed partial class PaymentRecord
{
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
	/// BTCPay invoice ID (if applicable).
	/// </summary>
	public string? InvoiceId { get; set; }

	/// <summary>
	/// LNURL-pay URL (if applicable).
	/// </summary>
	public string? LnurlPayUrl { get; set; }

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
	/// Expiration time for pending payments.
	/// </summary>
	public DateTime? ExpiresAt { get; set; }
}
