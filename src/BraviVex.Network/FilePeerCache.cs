/*
 * Keeps a set of peer address strings in memory and mirrors it into a JSON file that holds the
 * list and an update time. The set is read from disk lazily, once: LoadPeersAsync or the first add
 * or remove fills it, and _loaded stops later calls from reading the file again. Every public
 * method holds the one-slot semaphore while it touches the set or the file, so these operations
 * run one at a time. PersistAsync rewrites the whole file after each change and logs and swallows
 * its own failures, so the in-memory set can be ahead of the disk.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BraviVex.Network;

/// <summary>
/// A peer cache that persists peer information to a JSON file.
/// </summary>
/// <remarks>
/// <para>
/// This implementation stores cached peers in a simple JSON format,
/// allowing the client to reconnect to previously known peers on startup.
/// </para>
/// <para>
/// The cache file is human-readable and can be manually edited if needed.
/// </para>
/// </remarks>
public sealed class FilePeerCache : IPeerCache
{
    private readonly string _filePath;
    private readonly ILogger<FilePeerCache>? _logger;
    /// <summary>
    /// Applied by SavePeersAsync, which truncates its input, and by AddPeerAsync, which evicts an
    /// entry.
    /// </summary>
    private readonly int _maxPeers;
    /// <summary>
    /// With a count and maximum of one, this acts as an async mutex. SemaphoreSlim is not
    /// reentrant, so the private helpers never take it and must only run while a caller holds it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private HashSet<string> _peers = [];
    /// <summary>
    /// Becomes true after the first load attempt even when the file is missing or unreadable.
    /// ClearAsync also sets it, so a later add does not read a file that has just been deleted.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Creates a new file-based peer cache.
    /// </summary>
    /// <param name="filePath">Path to the cache file.</param>
    /// <param name="maxPeers">Maximum number of peers to cache.</param>
    /// <param name="logger">Optional logger.</param>
    public FilePeerCache(string filePath, int maxPeers = 100, ILogger<FilePeerCache>? logger = null)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _maxPeers = maxPeers;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> LoadPeersAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_loaded)
            {
                // Returns a copy, so callers cannot change the cached set through the result.
                return [.. _peers];
            }

            if (!File.Exists(_filePath))
            {
                _loaded = true;
                return [];
            }

            try
            {
                var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
                var data = JsonSerializer.Deserialize<PeerCacheData>(json);
                
                // If the JSON deserializes to null or has no list, _peers keeps its current
                // contents.
                if (data?.Peers != null)
                {
                    _peers = new HashSet<string>(data.Peers);
                    _logger?.LogInformation("Loaded {Count} cached peers from {Path}", _peers.Count, _filePath);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A corrupt or unreadable file yields an empty cache instead of an exception, so
                // startup proceeds without cached peers. A cancelled load stays unloaded.
                _logger?.LogWarning(ex, "Failed to load peer cache from {Path}", _filePath);
                _peers = [];
            }

            _loaded = true;
            return [.. _peers];
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SavePeersAsync(IEnumerable<string> peerAddresses, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Take is applied before duplicates collapse, so they count toward the cap. For
            // example, maxPeers 3 with ["a","a","b","c"] keeps only {a,b}. This method does not
            // set _loaded.
            _peers = new HashSet<string>(peerAddresses.Take(_maxPeers));
            await PersistAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task AddPeerAsync(string peerAddress, CancellationToken ct = default)
    {
        // Null or blank addresses are ignored before the lock is taken.
        if (string.IsNullOrWhiteSpace(peerAddress))
        {
            return;
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Loads first so the new peer merges with the peers already in the file, rather than
            // replacing the file with just this one.
            if (!_loaded)
            {
                await LoadPeersInternalAsync(ct).ConfigureAwait(false);
            }

            // Evict a peer if at capacity
            if (_peers.Count >= _maxPeers && !_peers.Contains(peerAddress))
            {
                // HashSet enumeration order is unspecified, so the evicted peer is whichever one
                // comes first, not necessarily the oldest. An address already in the set skips
                // eviction entirely.
                var toRemove = _peers.First();
                _peers.Remove(toRemove);
            }

            // The file is written only when the set actually changed, so re-adding a known peer
            // costs no write.
            if (_peers.Add(peerAddress))
            {
                await PersistAsync(ct).ConfigureAwait(false);
                _logger?.LogDebug("Added peer to cache: {Peer}", peerAddress);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task RemovePeerAsync(string peerAddress, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(peerAddress))
        {
            return;
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_loaded)
            {
                await LoadPeersInternalAsync(ct).ConfigureAwait(false);
            }

            if (_peers.Remove(peerAddress))
            {
                await PersistAsync(ct).ConfigureAwait(false);
                _logger?.LogDebug("Removed peer from cache: {Peer}", peerAddress);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _peers.Clear();
            _loaded = true;

            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
                _logger?.LogInformation("Cleared peer cache at {Path}", _filePath);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Same read path as LoadPeersAsync, but with no lock, no logging and no result. Its bare catch
    /// also takes cancellation, leaving an empty set that is marked loaded.
    /// </summary>
    private async Task LoadPeersInternalAsync(CancellationToken ct)
    {
        if (_loaded)
        {
            return;
        }

        if (File.Exists(_filePath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
                var data = JsonSerializer.Deserialize<PeerCacheData>(json);
                if (data?.Peers != null)
                {
                    _peers = new HashSet<string>(data.Peers);
                }
            }
            catch
            {
                _peers = [];
            }
        }

        _loaded = true;
    }

    private async Task PersistAsync(CancellationToken ct)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // GetDirectoryName gives an empty string for a bare file name; the write then goes to
            // the current directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var data = new PeerCacheData
            {
                Peers = [.. _peers],
                UpdatedAt = DateTimeOffset.UtcNow
            };

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Replaces the whole file each time, with the set's current contents.
            await File.WriteAllTextAsync(_filePath, json, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to persist peer cache to {Path}", _filePath);
        }
    }

    /// <summary>
    /// The serialized shape of the cache file. UpdatedAt is written on every persist but never read
    /// back by this class.
    /// </summary>
    private sealed class PeerCacheData
    {
        public List<string> Peers { get; set; } = [];
        public DateTimeOffset UpdatedAt { get; set; }
    }
}
