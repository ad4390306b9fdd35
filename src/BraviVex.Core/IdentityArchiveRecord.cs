/*
 * Holds one archived identity operation. Timestamp, operation and version must be set when the
 * record is created, the rest are optional, and no property can change after initialization.
 */
namespace BraviVex.Core;

/// <summary>
/// A persisted record of an identity operation.
/// </summary>
public sealed class IdentityArchiveRecord
{
    /// <summary>
    /// ArchiveManager files a record by this value: a 14:05:09 timestamp becomes 140509 in the file
    /// name, inside that day's yyyy-MM-dd folder.
    /// </summary>
    public required DateTime Timestamp { get; init; }

    public required ArchiveOperationType Operation { get; init; }

    public required string Version { get; init; }

    public string? IdentityAddress { get; init; }

    public string? KeystorePath { get; init; }

    public string? PasswordFilePath { get; init; }

    public DateTimeOffset? IdentityCreatedAt { get; init; }

    public string? SigningPublicKey { get; init; }

    public string? EncryptionPublicKey { get; init; }

    public string? ContactName { get; init; }

    public string? AccountAlias { get; init; }

    public Dictionary<string, string>? Metadata { get; init; }

    public string? Notes { get; init; }
}
