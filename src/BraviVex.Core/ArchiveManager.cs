using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BraviVex.Core;

/// <summary>
/// Manages creation and retrieval of identity archive records.
/// </summary>
public sealed class ArchiveManager : IArchiveManager
{
    private readonly string _archiveDirectory;
    private readonly ILogger<ArchiveManager>? _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// A null directory defaults to ".bravivex/archives" under the user profile. The constructor
    /// creates the folder, so it throws if that path cannot be created.
    /// </summary>
    public ArchiveManager(string? archiveDirectory = null, ILogger<ArchiveManager>? logger = null)
    {
        _archiveDirectory = archiveDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".bravivex",
            "archives");

        _logger = logger;

        // Enums are written as their names, so renaming an ArchiveOperationType member makes older
        // files fail to parse. The readers below then log those files and skip them.
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        // Ensure archive directory exists
        Directory.CreateDirectory(_archiveDirectory);
    }

    /// <summary>
    /// Gets the root archive directory path.
    /// </summary>
    public string ArchiveDirectory => _archiveDirectory;

    /// <summary>
    /// Creates a new archive record.
    /// </summary>
    /// <param name="record">The archive record to persist.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The full file path of the created archive.</returns>
    public async Task<string> CreateArchiveAsync(
        IdentityArchiveRecord record,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Create date-based subdirectory
            var dateDir = Path.Combine(_archiveDirectory, record.Timestamp.ToString("yyyy-MM-dd"));
            // The folder is the record's Timestamp formatted yyyy-MM-dd, without any time-zone
            // conversion. All three readers look folders up by this same format, so writer and
            // readers must change together.
            Directory.CreateDirectory(dateDir);

            // Generate filename: {HHmmss}_{operation}.json
            var time = record.Timestamp.ToString("HHmmss");
            // For example, a member named Key_Rotation at 14:25:30 gives
            // "142530_key-rotation.json".
            var operation = record.Operation.ToString().ToLowerInvariant().Replace("_", "-");
            var fileName = $"{time}_{operation}.json";
            var filePath = Path.Combine(dateDir, fileName);

            // If file already exists (rare), append a counter
            var counter = 1;
            // A clash on the same second and operation adds _1, _2, and so on. Checking then
            // writing is not atomic, so two concurrent writers can still pick the same name.
            while (File.Exists(filePath))
            {
                fileName = $"{time}_{operation}_{counter}.json";
                filePath = Path.Combine(dateDir, fileName);
                counter++;
            }

            // Serialize and write
            var json = JsonSerializer.Serialize(record, _jsonOptions);
            await File.WriteAllTextAsync(filePath, json, cancellationToken).ConfigureAwait(false);

            // Set restricted permissions (0600 on Unix)
            if (!OperatingSystem.IsWindows())
            {
                // The mode is applied after the content is written, so the file briefly has the
                // default permissions.
                File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            _logger?.LogInformation(
                "Created archive: {FilePath} for operation: {Operation}",
                filePath,
                record.Operation);

            return filePath;
        }
        catch (Exception ex)
        {
            // The exception is logged and then rethrown unchanged to the caller.
            _logger?.LogError(ex, "Failed to create archive for operation: {Operation}", record.Operation);
            throw;
        }
    }

    /// <summary>
    /// Retrieves archives within a date range.
    /// </summary>
    /// <param name="startDate">Start of date range (inclusive).</param>
    /// <param name="endDate">End of date range (inclusive).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of archive records.</returns>
    public async Task<List<IdentityArchiveRecord>> GetArchivesAsync(
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        var archives = new List<IdentityArchiveRecord>();

        try
        {
            // Whole day folders are walked, including endDate's day, and the timestamp check below
            // then trims to the exact times. For example, 10:00 on one day to 10:00 the next reads two folders.
            var currentDate = startDate.Date;
            while (currentDate <= endDate.Date)
            {
                var dateDir = Path.Combine(_archiveDirectory, currentDate.ToString("yyyy-MM-dd"));

                if (Directory.Exists(dateDir))
                {
                    var files = Directory.GetFiles(dateDir, "*.json");
                    foreach (var file in files)
                    {
                        // A file that fails to read or parse is logged and skipped, so one bad
                        // file does not fail the whole query. Cancellation ends the query.
                        try
                        {
                            var json = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                            var record = JsonSerializer.Deserialize<IdentityArchiveRecord>(json, _jsonOptions);
                            if (record != null && record.Timestamp >= startDate && record.Timestamp <= endDate)
                            {
                                archives.Add(record);
                            }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            _logger?.LogWarning(ex, "Failed to parse archive file: {File}", file);
                        }
                    }
                }

                currentDate = currentDate.AddDays(1);
            }

            // Sorted here because GetFiles returns files in no guaranteed order.
            return archives.OrderBy(a => a.Timestamp).ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to retrieve archives for date range: {Start} - {End}", startDate, endDate);
            throw;
        }
    }

    /// <summary>
    /// Gets the most recent archive for a specific operation type.
    /// </summary>
    /// <param name="operationType">The operation type to search for.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The most recent archive record, or null if not found.</returns>
    public async Task<IdentityArchiveRecord?> GetMostRecentArchiveAsync(
        ArchiveOperationType operationType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The search starts at today's UTC date and walks back at most one year, which is
            // about 366 day folders. Anything older is never returned.
            var searchDate = DateTime.UtcNow.Date;
            var oldestDate = searchDate.AddYears(-1); // Don't search more than a year back

            while (searchDate >= oldestDate)
            {
                var dateDir = Path.Combine(_archiveDirectory, searchDate.ToString("yyyy-MM-dd"));

                if (Directory.Exists(dateDir))
                {
                    // Descending by name is newest-first within a day only because every name
                    // starts with HHmmss. Only the first matching file per day is ever returned.
                    var files = Directory.GetFiles(dateDir, "*.json")
                        .OrderByDescending(f => f); // Most recent first

                    foreach (var file in files)
                    {
                        try
                        {
                            var json = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                            var record = JsonSerializer.Deserialize<IdentityArchiveRecord>(json, _jsonOptions);
                            if (record?.Operation == operationType)
                            {
                                return record;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogWarning(ex, "Failed to parse archive file: {File}", file);
                        }
                    }
                }

                searchDate = searchDate.AddDays(-1);
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get most recent archive for operation: {Operation}", operationType);
            throw;
        }
    }

    /// <summary>
    /// Gets archives by identity address.
    /// </summary>
    /// <param name="identityAddress">The BRAVIVEX address to search for.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of archive records.</returns>
    public async Task<List<IdentityArchiveRecord>> GetArchivesByAddressAsync(
        string identityAddress,
        CancellationToken cancellationToken = default)
    {
        var archives = new List<IdentityArchiveRecord>();

        try
        {
            if (!Directory.Exists(_archiveDirectory))
            {
                return archives;
            }

            // Every subfolder is scanned whatever its name, with no date limit, so the cost grows
            // with the total number of archives. The address match is exact and case-sensitive.
            var dateDirs = Directory.GetDirectories(_archiveDirectory);

            foreach (var dateDir in dateDirs)
            {
                var files = Directory.GetFiles(dateDir, "*.json");

                foreach (var file in files)
                {
                    try
                    {
                        var json = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                        var record = JsonSerializer.Deserialize<IdentityArchiveRecord>(json, _jsonOptions);
                        if (record?.IdentityAddress == identityAddress)
                        {
                            archives.Add(record);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Failed to parse archive file: {File}", file);
                    }
                }
            }

            return archives.OrderByDescending(a => a.Timestamp).ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to retrieve archives for address: {Address}", identityAddress);
            throw;
        }
    }
}
