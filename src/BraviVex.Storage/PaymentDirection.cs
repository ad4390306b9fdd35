namespace BraviVex.Storage;

/// <summary>
/// Direction of a Lightning payment.
/// </summary>
public enum PaymentDirection
{
	/// <summary>
	/// Zero value, so a new PaymentRecord's Direction defaults to Sent.
	/// </summary>
	Sent,
	Received
}
