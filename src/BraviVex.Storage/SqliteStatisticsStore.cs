/*
 * Keeps named 64-bit counters in a single SQLite table keyed by name, with a last-update timestamp
 * on each row. All instance members share one connection opened by InitializeAsync, so that call
 * has to come first; every other public method goes through ThrowIfDisposed and fails until it has
 * run. Each method that touches the connection holds a one-slot semaphore for its whole command
 * sequence. This keeps the steps of a read-modify-write such as IncrementCounterAsync from
 * interleaving with other calls on the same instance.
 */
using Microsoft.Data.Sqlite;

namespace BraviVex.Storage;

/// <summary>
/// SQLite-based statistics store.
/// </summary>
public sealed class SqliteStatisticsStore : IStatisticsStore, IDisposable
{
    private readonly string _connectionString;
    private SqliteConnection? _connection;
    private bool _disposed;
    /// <summary>
    /// Held by every method that issues commands. It is not reentrant, so a method that already
    /// holds it must not call another locked method.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Creates a new SQLite statistics store.
    /// </summary>
    public SqliteStatisticsStore(string databasePath)
    {
        ArgumentNullException.ThrowIfNull(databasePath);
        // ReadWriteCreate creates the database file if it is missing, so a new path yields an
        // empty store.
        _connectionString = $"Data Source={databasePath};Mode=ReadWriteCreate";
    }

    /// <summary>
    /// Initializes the database.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Stays open until Dispose. Every other method reuses this connection rather than opening
        // its own.
        _connection = new SqliteConnection(_connectionString);
        await _connection.OpenAsync(ct).ConfigureAwait(false);

        using var cmd = _connection.CreateCommand();
        // IF NOT EXISTS lets this run against an existing database without losing stored counters.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS statistics (
                key TEXT PRIMARY KEY,
                value INTEGER NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_statistics_updated ON statistics(updated_at DESC);
            """;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a counter value.
    /// </summary>
    public async Task<long> GetCounterAsync(string key, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(key);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT value FROM statistics WHERE key = @key";
            cmd.Parameters.AddWithValue("@key", key);

            var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A key with no row reads as 0. A missing counter and one explicitly set to zero
            // therefore look the same.
            return result != null ? Convert.ToInt64(result) : 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Sets a counter value.
    /// </summary>
    public async Task SetCounterAsync(string key, long value, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(key);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var cmd = _connection!.CreateCommand();
            // Upsert: a new key gets a row, and an existing key has its value and timestamp
            // overwritten in one statement.
            cmd.CommandText = """
                INSERT INTO statistics (key, value, updated_at)
                VALUES (@key, @value, @updated_at)
                ON CONFLICT(key) DO UPDATE SET
                    value = excluded.value,
                    updated_at = excluded.updated_at
                """;
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@value", value);
            // The round-trip "o" format on a UTC time gives fixed-width ISO 8601 text, so string
            // order matches time order for the updated_at index.
            cmd.Parameters.AddWithValue("@updated_at", DateTime.UtcNow.ToString("o"));

            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Increments a counter.
    /// </summary>
    public async Task<long> IncrementCounterAsync(string key, long delta = 1, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(key);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // First try update
            using var updateCmd = _connection!.CreateCommand();
            updateCmd.CommandText = """
                UPDATE statistics
                SET value = value + @delta, updated_at = @updated_at
                WHERE key = @key
                """;
            updateCmd.Parameters.AddWithValue("@key", key);
            updateCmd.Parameters.AddWithValue("@delta", delta);
            updateCmd.Parameters.AddWithValue("@updated_at", DateTime.UtcNow.ToString("o"));

            // Rows counts matches of the primary key, so it is 0 for a missing key and 1
            // otherwise.
            var rows = await updateCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // If no rows updated, insert new
            if (rows == 0)
            {
                using var insertCmd = _connection.CreateCommand();
                insertCmd.CommandText = """
                    INSERT INTO statistics (key, value, updated_at)
                    VALUES (@key, @value, @updated_at)
                    """;
                insertCmd.Parameters.AddWithValue("@key", key);
                insertCmd.Parameters.AddWithValue("@value", delta);
                insertCmd.Parameters.AddWithValue("@updated_at", DateTime.UtcNow.ToString("o"));

                await insertCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // Returns delta directly because a fresh row's value is exactly delta, which saves
                // a read.
                return delta;
            }

            // Get new value
            using var selectCmd = _connection.CreateCommand();
            selectCmd.CommandText = "SELECT value FROM statistics WHERE key = @key";
            selectCmd.Parameters.AddWithValue("@key", key);

            var result = await selectCmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            return result != null ? Convert.ToInt64(result) : delta;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gets all counters.
    /// </summary>
    public async Task<Dictionary<string, long>> GetAllCountersAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Keys are the primary key, so each row fills a distinct entry. An empty table gives
            // an empty dictionary.
            var result = new Dictionary<string, long>();

            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT key, value FROM statistics ORDER BY key";

            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var key = reader.GetString(0);
                var value = reader.GetInt64(1);
                result[key] = value;
            }

            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Resets a counter.
    /// </summary>
    public async Task ResetCounterAsync(string key, CancellationToken ct = default)
    {
        // Takes no lock here, because SetCounterAsync acquires it, and does its own disposal and
        // null checks.
        await SetCounterAsync(key, 0, ct).ConfigureAwait(false);
    }

    private void ThrowIfDisposed()
    {
        // The disposed check comes first, so a disposed store reports disposal even though Dispose
        // leaves _connection non-null.
        if (_disposed)
            throw new ObjectDisposedException(nameof(SqliteStatisticsStore));

        if (_connection == null)
            throw new InvalidOperationException("Store not initialized. Call InitializeAsync() first.");
    }

    /// <summary>
    /// Disposes the store.
    /// </summary>
    public void Dispose()
    {
        // Makes repeated Dispose calls harmless. Without this guard, a second call would dispose
        // the semaphore again.
        if (_disposed)
            return;

        _connection?.Dispose();
        _lock.Dispose();
        _disposed = true;
    }
}
