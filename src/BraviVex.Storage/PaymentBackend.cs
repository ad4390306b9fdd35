namespace BraviVex.Storage;

/// <summary>
/// Lightning backend type.
/// </summary>
public enum PaymentBackend
{
	/// <summary>
	/// Zero value, so a new PaymentRecord's Backend defaults to BtcPay.
	/// </summary>
	BtcPay,
	Lnurl,
	Lnd,
	Refund
}
