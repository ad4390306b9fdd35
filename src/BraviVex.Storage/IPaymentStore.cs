namespace BraviVex.Storage;

/// <summary>
/// Interface for payment data storage operations.
/// Supports payment creation, status updates, and historical queries.
/// </summary>
public interface IPaymentStore : IAsyncDisposable
{
	/// <summary>
	/// Initializes the storage database and schema.
	/// </summary>
	/// <param name="ct">Cancellation token</param>
	Task InitializeAsync(CancellationToken ct = default);

	/// <summary>
	/// Stores a new payment record.
	/// </summary>
	/// <param name="payment">Payment record to store</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>The stored payment ID</returns>
	Task<Guid> StorePaymentAsync(PaymentRecord payment, CancellationToken ct = default);

	/// <summary>
	/// Retrieves a payment by its ID.
	/// </summary>
	/// <param name="id">Payment ID</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>Payment record or null if not found</returns>
	Task<PaymentRecord?> GetPaymentAsync(Guid id, CancellationToken ct = default);

	/// <summary>
	/// Retrieves a payment by its payment hash.
	/// </summary>
	/// <param name="paymentHash">Payment hash</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>Payment record or null if not found</returns>
	Task<PaymentRecord?> GetPaymentByHashAsync(string paymentHash, CancellationToken ct = default);

	/// <summary>
	/// Updates payment status.
	/// </summary>
	/// <param name="id">Payment ID</param>
	/// <param name="status">New status</param>
	/// <param name="settledAt">Settlement timestamp (if status is Settled)</param>
	/// <param name="preimage">Payment preimage (if status is Settled)</param>
	/// <param name="ct">Cancellation token</param>
	Task UpdatePaymentStatusAsync(
		Guid id,
		PaymentStatus status,
		DateTime? settledAt = null,
		string? preimage = null,
		CancellationToken ct = default
	);

	/// <summary>
	/// Lists payments with optional filtering and pagination.
	/// </summary>
	/// <param name="direction">Filter by payment direction (optional)</param>
	/// <param name="status">Filter by status (optional)</param>
	/// <param name="startDate">Filter by start date (optional)</param>
	/// <param name="endDate">Filter by end date (optional)</param>
	/// <param name="skip">Number of records to skip (for pagination)</param>
	/// <param name="take">Number of records to take (for pagination)</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>List of payment records</returns>
	Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(
		PaymentDirection? direction = null,
		PaymentStatus? status = null,
		DateTime? startDate = null,
		DateTime? endDate = null,
		int skip = 0,
		int take = 100,
		CancellationToken ct = default
	);

	/// <summary>
	/// Searches payments by memo text.
	/// </summary>
	/// <param name="searchTerm">Search term</param>
	/// <param name="direction">Filter by payment direction (optional)</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>List of matching payment records</returns>
	Task<IReadOnlyList<PaymentRecord>> SearchPaymentsAsync(
		string searchTerm,
		PaymentDirection? direction = null,
		CancellationToken ct = default
	);

	/// <summary>
	/// Gets payment statistics for a date range.
	/// </summary>
	/// <param name="startDate">Range start (optional, null for all time)</param>
	/// <param name="endDate">Range end (optional, null for now)</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>Payment statistics</returns>
	Task<PaymentStats> GetPaymentStatsAsync(
		DateTime? startDate = null,
		DateTime? endDate = null,
		CancellationToken ct = default
	);

	/// <summary>
	/// Counts payments matching the optional filters.
	/// </summary>
	/// <param name="direction">Filter by payment direction (optional)</param>
	/// <param name="status">Filter by status (optional)</param>
	/// <param name="startDate">Filter by start date (optional)</param>
	/// <param name="endDate">Filter by end date (optional)</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>Number of matching payments</returns>
	Task<int> GetPaymentCountAsync(
		PaymentDirection? direction = null,
		PaymentStatus? status = null,
		DateTime? startDate = null,
		DateTime? endDate = null,
		CancellationToken ct = default
	);
}
