namespace BraviVex.Storage;

/// <summary>
/// Payment statistics for a date range.
/// </summary>
public sealed partial class PaymentStats
{
	/// <summary>
	/// Number of sent payments.
	/// </summary>
	public int SentCount { get; set; }

	/// <summary>
	/// Number of received payments.
	/// </summary>
	public int ReceivedCount { get; set; }

	/// <summary>
	/// Total fees paid (satoshis).
	/// </summary>
	public long TotalFeesSats { get; set; }

	/// <summary>
	/// Average payment amount (satoshis).
	/// </summary>
	public long AverageAmountSats { get; set; }

	/// <summary>
	/// Number of pending payments.
	/// </summary>
	public int PendingCount { get; set; }

	/// <summary>
	/// Number of settled payments.
	/// </summary>
	public int SettledCount { get; set; }

	/// <summary>
	/// Number of cancelled payments.
	/// </summary>
	public int CancelledCount { get; set; }

	/// <summary>
	/// Number of failed payments.
	/// </summary>
	public int FailedCount { get; set; }
}
