namespace BraviVex.Storage;

/// <summary>
/// Interface for storing and retrieving service statistics.
/// </summary>
public interface IStatisticsStore : IDisposable
{
	/// <summary>
	/// Gets a counter value.
	/// </summary>
	/// <param name="key">Counter key</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>Counter value or 0 if not found</returns>
	Task<long> GetCounterAsync(string key, CancellationToken ct = default);

	/// <summary>
	/// Sets a counter value.
	/// </summary>
	/// <param name="key">Counter key</param>
	/// <param name="value">Counter value</param>
	/// <param name="ct">Cancellation token</param>
	Task SetCounterAsync(string key, long value, CancellationToken ct = default);

	/// <summary>
	/// Increments a counter by a specified amount.
	/// </summary>
	/// <param name="key">Counter key</param>
	/// <param name="delta">Amount to increment by</param>
	/// <param name="ct">Cancellation token</param>
	/// <returns>New counter value</returns>
	Task<long> IncrementCounterAsync(string key, long delta = 1, CancellationToken ct = default);

	/// <summary>
	/// Gets all counter values.
	/// </summary>
	/// <param name="ct">Cancellation token</param>
	/// <returns>Dictionary of counter keys and values</returns>
	Task<Dictionary<string, long>> GetAllCountersAsync(CancellationToken ct = default);

	/// <summary>
	/// Resets a counter to zero.
	/// </summary>
	/// <param name="key">Counter key</param>
	/// <param name="ct">Cancellation token</param>
	Task ResetCounterAsync(string key, CancellationToken ct = default);
}
