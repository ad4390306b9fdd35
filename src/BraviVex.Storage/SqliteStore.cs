using Microsoft.Data.Sqlite;

namespace BraviVex.Storage;

/// <summary>
/// The shape every SQLite store here shares (as SqliteStatisticsStore): one connection opened in
/// InitializeAsync that creates the schema, and a one-slot semaphore around each call.
/// </summary>
public abstract class SqliteStore : IAsyncDisposable
{
    private readonly string _connectionString;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SqliteConnection? _connection;
    private bool _disposed;

    protected SqliteStore(string databasePath)
    {
        ArgumentNullException.ThrowIfNull(databasePath);
        _connectionString = $"Data Source={databasePath};Mode=ReadWriteCreate";
    }

    /// <summary>The CREATE TABLE IF NOT EXISTS statements of this store.</summary>
    protected abstract string Schema { get; }

    /// <summary>
    /// Opens the connection and creates the tables.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        _connection = new SqliteConnection(_connectionString);
        await _connection.OpenAsync(ct).ConfigureAwait(false);

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = Schema;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs work on the shared connection, one call at a time.
    /// </summary>
    protected async Task<T> RunAsync<T>(Func<SqliteConnection, Task<T>> work, CancellationToken ct)
    {
        ThrowIfDisposed();
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await work(_connection!).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Runs one command with the given parameters and returns the number of rows changed.
    /// </summary>
    protected Task<int> ExecuteAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters) =>
        RunAsync(connection => Command(connection, sql, parameters).ExecuteNonQueryAsync(ct), ct);

    /// <summary>
    /// Runs one query with the given parameters and maps every row.
    /// </summary>
    protected Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken ct,
        params (string Name, object? Value)[] parameters) =>
        RunAsync(connection => ReadAllAsync(Command(connection, sql, parameters), map, ct), ct);

    /// <summary>
    /// Runs one COUNT query with the given parameters.
    /// </summary>
    protected Task<int> CountAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters) =>
        RunAsync(async connection =>
        {
            using var cmd = Command(connection, sql, parameters);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }, ct);

    protected static SqliteCommand Command(SqliteConnection connection, string sql, IEnumerable<(string Name, object? Value)> parameters)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    protected static async Task<List<T>> ReadAllAsync<T>(SqliteCommand cmd, Func<SqliteDataReader, T> map, CancellationToken ct)
    {
        using (cmd)
        {
            var results = new List<T>();
            using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                results.Add(map(reader));
            return results;
        }
    }

    /// <summary>Round-trip ISO 8601 UTC text, whose string order is time order.</summary>
    protected static string ToText(DateTimeOffset value) => value.ToUniversalTime().ToString("o");

    protected static string ToText(DateTime value) => value.ToUniversalTime().ToString("o");

    protected static string? GetStringOrNull(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    protected static DateTimeOffset? GetDateOrNull(SqliteDataReader reader, string column) =>
        GetStringOrNull(reader, column) is { } text ? DateTimeOffset.Parse(text) : null;

    protected static byte[] GetBytes(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? [] : (byte[])reader.GetValue(ordinal);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().Name);

        if (_connection == null)
            throw new InvalidOperationException("Store not initialized. Call InitializeAsync() first.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        if (_connection != null)
            await _connection.DisposeAsync().ConfigureAwait(false);
        _lock.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
