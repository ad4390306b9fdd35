namespace BraviVex.Core.CredentialStore;

/// <summary>
/// A credential store that replicates writes to two backends.
/// Writes go to both the primary and the secondary store.
/// Reads try the primary first, then the secondary, and
/// return the first non-empty result.
/// Deletes are always replicated to both backends.
/// </summary>
public sealed class ReplicatingCredentialStore : ICredentialStore
{
    private readonly ICredentialStore _primary;
    private readonly ICredentialStore _secondary;

    /// <summary>
    /// Constructs a new ReplicatingCredentialStore with primary and secondary stores.
    /// Both stores will be queried on retrieval and written on store operations.
    /// </summary>
    public ReplicatingCredentialStore(ICredentialStore primary, ICredentialStore secondary)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _secondary = secondary ?? throw new ArgumentNullException(nameof(secondary));
    }

    /// <summary>
    /// True if either backend is usable. A single working store is enough for StoreAsync to
    /// succeed.
    /// </summary>
    public bool IsAvailable => _primary.IsAvailable || _secondary.IsAvailable;

    /// <summary>
    /// Writes to both backends. Throws only if every backend fails.
    /// </summary>
    public async Task StoreAsync(string key, string value)
    {
        // Both writes are always attempted, and a primary failure does not skip the secondary. If
        // only the primary write fails, its old value is removed, so reads fall through to the
        // secondary's new one.
        Exception? primaryEx = null, secondaryEx = null;
        try { await _primary.StoreAsync(key, value).ConfigureAwait(false); }
        catch (Exception ex)
        {
            primaryEx = ex;
            try { await _primary.DeleteAsync(key).ConfigureAwait(false); }
            catch { /* the primary may refuse this too */ }
        }

        try { await _secondary.StoreAsync(key, value).ConfigureAwait(false); }
        catch (Exception ex) { secondaryEx = ex; }

        if (primaryEx != null && secondaryEx != null)
            throw new AggregateException(
                "Failed to store credential in both primary and secondary stores",
                primaryEx, secondaryEx);
    }

    /// <summary>
    /// Tries the primary store, then the secondary store.
    /// After a secondary hit, backfills the primary so the next read is faster.
    /// </summary>
    public async Task<string?> RetrieveAsync(string key)
    {
        // A primary that fails, such as a locked keychain, counts as a miss like null and an empty
        // string, so the read falls through to the secondary.
        string? primary = null;
        try { primary = await _primary.RetrieveAsync(key).ConfigureAwait(false); }
        catch { /* read from the secondary below */ }
        if (!string.IsNullOrEmpty(primary)) return primary;

        var secondary = await _secondary.RetrieveAsync(key).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(secondary))
        {
            // Best-effort backfill: migrate secondary key into primary for future fast reads.
            // Errors are silently swallowed — the value is still returned.
            try { await _primary.StoreAsync(key, secondary).ConfigureAwait(false); }
            catch { /* backfill is best-effort */ }
            // The value is returned even when the backfill failed.
            return secondary;
        }

        return null;
    }

    /// <summary>Deletes from both backends; throws if either delete failed.</summary>
    public async Task DeleteAsync(string key)
    {
        // Both deletes must run. A copy left in either would be found on the next read, so a
        // failed delete is reported; a key that is not there is no failure for either store.
        Exception? primaryEx = null, secondaryEx = null;
        try { await _primary.DeleteAsync(key).ConfigureAwait(false); }
        catch (Exception ex) { primaryEx = ex; }

        try { await _secondary.DeleteAsync(key).ConfigureAwait(false); }
        catch (Exception ex) { secondaryEx = ex; }

        if (primaryEx != null || secondaryEx != null)
            throw new AggregateException("Failed to delete credential from one or both stores",
                new[] { primaryEx, secondaryEx }.OfType<Exception>());
    }
}
