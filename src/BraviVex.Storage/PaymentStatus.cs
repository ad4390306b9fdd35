namespace BraviVex.Storage;

/// <summary>
/// Status of a Lightning payment.
/// </summary>
public enum PaymentStatus
{
	/// <summary>
	/// Zero value, so a new PaymentRecord's Status starts as Pending.
	/// </summary>
	Pending,
	Settled,
	Cancelled,
	Failed
}
