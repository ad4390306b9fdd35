using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVex.Core;

/// <summary>
/// Operation types that can be archived.
/// </summary>
public enum ArchiveOperationType
{
    /// <summary>Identity was created (new identity generation).</summary>
    ServiceIdentityCreated,

    /// <summary>Service identity was modified (public key changed).</summary>
    ServiceIdentityModified,

    /// <summary>Keystore password was changed (CRITICAL - must archive!).</summary>
    KeystorePasswordChanged,

    /// <summary>Account was created by user.</summary>
    AccountCreated,

    /// <summary>Account was imported (restored from backup).</summary>
    AccountImported,

    /// <summary>Account was exported by user.</summary>
    AccountExported,

    /// <summary>Contact was added to address book.</summary>
    ContactAdded,

    /// <summary>Contact was updated (alias/notes changed).</summary>
    ContactUpdated,

    /// <summary>Full backup was exported.</summary>
    FullBackupExported,

    /// <summary>Full backup was imported (disaster recovery).</summary>
    FullBackupImported,

    /// <summary>Backup was restored (disk recovery).</summary>
    BackupRestored,

    /// <summary>Identity was migrated to a new host (propagates to mesh).</summary>
    IdentityMigrated
}

/// <summary>
/// Interface for managing BraviVex backup archives.
/// </summary>
public interface IArchiveManager
{
    /// <summary>
    /// Creates an archive for an operation (async, non-blocking).
    /// </summary>
    /// <param name="record">The archive record to create.</param>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>Path to the created archive file.</returns>
    Task<string> CreateArchiveAsync(IdentityArchiveRecord record, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves archive records for a date range.
    /// </summary>
    /// <param name="startDate">Start of date range (inclusive).</param>
    /// <param name="endDate">End of date range (inclusive).</param>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>List of archive records within the range, ordered by timestamp.</returns>
    Task<List<IdentityArchiveRecord>> GetArchivesAsync(System.DateTime startDate, System.DateTime endDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the single most recent archive of a specific operation type.
    /// </summary>
    /// <param name="operationType">Operation type to filter by.</param>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>Most recent archive record, or null if no archives exist for that type.</returns>
    Task<IdentityArchiveRecord?> GetMostRecentArchiveAsync(ArchiveOperationType operationType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all archives for a specific identity address (account or service).
    /// </summary>
    /// <param name="identityAddress">Identity address to filter by.</param>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>All archives for that identity, ordered by timestamp descending.</returns>
    Task<List<IdentityArchiveRecord>> GetArchivesByAddressAsync(string identityAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the full path to the archives directory.
    /// </summary>
    string ArchiveDirectory { get; }
}
