using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using BraviVex.Crypto;
using BraviVex.Identity;
using BraviVex.Network.NetworkValidation;
using BraviVex.Network.PeerScoring;
using BraviVex.Spam;
using BraviVex.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Multiformats.Address;
using Nethermind.Libp2p;
using Nethermind.Libp2p.Core;
using Nethermind.Libp2p.Core.Dto;
using Nethermind.Libp2p.Protocols;
using Nethermind.Libp2p.Protocols.Pubsub;

namespace BraviVex.Network;

/// <summary>
/// libp2p-based network adapter using Nethermind.Libp2p.
/// Implements <see cref="INetworkAdapter"/> for decentralized message distribution.
/// Supports persistent peer discovery cache.
/// </summary>
public sealed class LibP2pNetworkAdapter : INetworkAdapter, IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, Channel<NetworkMessage>> _subscriptions = new();
    // Pending message queue for store-and-forward.
    // Messages published before any subscriber exists are queued here, delivered on subscribe.
    private readonly ConcurrentDictionary<string, ConcurrentQueue<NetworkMessage>> _pending = new();
    private readonly ConcurrentDictionary<string, ITopic> _topics = new();
    // Per-peer IP deduplication — track connected peers by ID and by IP
    private readonly ConcurrentDictionary<string, byte> _connectedPeers = new(); // peer IDs
    /// <summary>
    /// Keys are "ip:port" strings in the form produced by ExtractIpPort.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _connectedIpAddresses = new(); // IP:port pairs
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly ILogger<LibP2pNetworkAdapter>? _logger;
    private readonly LibP2pSettings _settings;
    private readonly TimeSpan _defaultTtl;
    private readonly IPeerCache? _peerCache;
    private readonly INetworkMessageValidator? _validator;
    private readonly IPeerScoreManager? _peerScoreManager;
    private readonly IStatisticsStore? _statisticsStore;
    /// <summary>
    /// Bounded to 100,000 ids, each held for 24 hours; it is shared by the publish and receive
    /// paths.
    /// </summary>
    private readonly MemoryCache _seenMessages;
    // Shared cache for identity records (phonebook) keyed by account address hash
    private readonly MemoryCache _identityRecords;
    private long _messagesAccepted;
    private long _messagesRejected;
    // Cancellation for the optional periodic peer-maintenance loop.
    private CancellationTokenSource? _peerMaintCts;
    private ServiceProvider? _serviceProvider;
    private ILocalPeer? _localPeer;
    private PubsubRouter? _router;
    private long _messagesSent;
    private long _messagesReceived;
    // mDNS peer discovery protocol instance.
    private MDnsDiscoveryProtocol? _mdnsDiscovery;
    // NAT traversal manager for external IP and relay detection.
    private NatTraversalManager? _natManager;
    // Cancellation for the mDNS announce/discovery loops; cancelled on dispose.
    private CancellationTokenSource? _mdnsCts;
    /// <summary>
    /// Written only under _initLock; read without it as a fast path.
    /// </summary>
    private bool _isInitialized;
    private bool _isDisposed;
    /// <summary>
    /// Empty until initialization completes.
    /// </summary>
    private string[] _listenAddresses = Array.Empty<string>();

    // Topics are named after the recipient key hash
    private const string TopicPrefix = "bravivex/v1/inbox/";
    private const string IdentityTopicPrefix = "bravivex/v1/identity/";
    // Initial identity to reuse
    private Nethermind.Libp2p.Core.Identity? _initialIdentity;

    /// <summary>
    /// Initializes a new instance of the <see cref="LibP2pNetworkAdapter"/> class.
    /// </summary>
    /// <param name="settings">libp2p configuration settings.</param>
    /// <param name="peerCache">Optional peer cache for persistent peer discovery.</param>
    /// <param name="validator">Optional network-level message validator.</param>
    /// <param name="peerScoreManager">Optional peer reputation manager.</param>
    /// <param name="statisticsStore">Optional persistent statistics store.</param>
    /// <param name="logger">Optional logger instance.</param>
    public LibP2pNetworkAdapter(
        LibP2pSettings? settings = null,
        IPeerCache? peerCache = null,
        INetworkMessageValidator? validator = null,
        IPeerScoreManager? peerScoreManager = null,
        IStatisticsStore? statisticsStore = null,
        ILogger<LibP2pNetworkAdapter>? logger = null,
        Nethermind.Libp2p.Core.Identity? identity = null)
    {
        _settings = settings ?? new LibP2pSettings();
        _peerCache = peerCache;
        _validator = validator;
        _peerScoreManager = peerScoreManager;
        _statisticsStore = statisticsStore;
        _logger = logger;
        _defaultTtl = _settings.DefaultMessageTtl;
        // Store initial identity for reuse
        _initialIdentity = identity;
        // Bound the dedup cache. Size-limited with expiration scan.
        _seenMessages = new MemoryCache(new MemoryCacheOptions
        {
            SizeLimit = 100_000,
            ExpirationScanFrequency = TimeSpan.FromMinutes(5),
        });
        // Initialize shared identity records cache
        _identityRecords = new MemoryCache(new MemoryCacheOptions
        {
            SizeLimit = 10000,
            ExpirationScanFrequency = TimeSpan.FromMinutes(5),
        });
    }

    /// <inheritdoc />
    public Task InitializeAsync(CancellationToken ct = default)
    {
        return EnsureInitializedAsync(ct);
    }

    // Lazily initializes the libp2p host, discovery and peer maintenance the first
    // time it is needed. Guarded by _initLock so racing publishers init only once.
    private async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        // The unlocked check is a fast path; the check is repeated under _initLock so only one
        // caller builds the host.
        if (_isInitialized) return;

        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_isInitialized) return;

            _logger?.LogInformation("Initializing libp2p peer...");

            // Create service collection for libp2p
            ServiceCollection services = new ServiceCollection();
            services.AddLibp2p(builder => builder.WithPubsub());

            // Add logging if logger is provided
            if (_logger is not null)
            {
                // libp2p's internal logs are forwarded to this adapter's logger.
                services.AddLogging(lb => lb.AddProvider(new PassthroughLoggerProvider(_logger)));
            }

            // A provider left by an earlier attempt that failed is disposed before it is replaced.
            if (_serviceProvider is not null) await _serviceProvider.DisposeAsync().ConfigureAwait(false);
            _serviceProvider = services.BuildServiceProvider();

            // Get peer factory from DI
            IPeerFactory peerFactory = _serviceProvider.GetRequiredService<IPeerFactory>();

            // Persist the peer identity. A freshly generated identity changes the
            // PeerId every run and breaks bootstrap/relay address-book continuity. Load the
            // stored key when available, otherwise generate one and persist it so the PeerId is stable.
            Nethermind.Libp2p.Core.Identity? persistedIdentity = _initialIdentity
                ?? await LoadOrCreateIdentityAsync(_settings, _logger, ct).ConfigureAwait(false);

            // A null result from persistence falls back to a new Ed25519 identity, whose PeerId
            // changes on each run.
            Nethermind.Libp2p.Core.Identity identity = persistedIdentity ?? new Nethermind.Libp2p.Core.Identity(null, KeyType.Ed25519);
            _localPeer = peerFactory.Create(identity);

            // Listen on configured addresses
            Multiaddress[] listenAddrs = _settings.ListenAddresses
                .Select(addr => Multiaddress.Decode(addr))
                .ToArray();

            await _localPeer.StartListenAsync(listenAddrs, ct).ConfigureAwait(false);
            _listenAddresses = listenAddrs.Select(a => $"{a}/p2p/{identity.PeerId}").ToArray();
            _logger?.LogInformation("Listening on {Addresses}", string.Join(", ", _listenAddresses));

            // Get pubsub router from DI
            _router = _serviceProvider.GetRequiredService<PubsubRouter>();
            await _router.StartAsync(_localPeer, ct).ConfigureAwait(false);
            _logger?.LogInformation("Pubsub router started");

            // Load cached peers and persist discovered peers
            int connectedCount = 0;
            if (_peerCache is not null)
            {
                try
                {
                    IReadOnlyList<string> cachedPeers = await _peerCache.LoadPeersAsync(ct).ConfigureAwait(false);
                    _logger?.LogInformation("Loaded {Count} cached peers", cachedPeers.Count);

                    foreach (string cachedPeer in cachedPeers)
                    {
                        try
                        {
                            Multiaddress multiAddr = Multiaddress.Decode(cachedPeer);
                            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            // Each dial has its own timeout linked to ct, so one slow peer cannot
                            // stall startup beyond BootstrapTimeoutSeconds.
                            timeoutCts.CancelAfter(TimeSpan.FromSeconds(_settings.BootstrapTimeoutSeconds));

                            // Attempt to reconnect to cached peer
                            await _localPeer.DialAsync(multiAddr, timeoutCts.Token).ConfigureAwait(false);

                            // Track cached peer in deduplication sets
                            string? cachedPeerId = ExtractPeerId(cachedPeer);
                            string? cachedIpPort = ExtractIpPort(cachedPeer);
                            // A cached entry whose IP:port is already tracked is removed from the
                            // cache and not counted, even though the dial above succeeded.
                            if (cachedIpPort is not null && _connectedIpAddresses.ContainsKey(cachedIpPort))
                            {
                                // This IP is already connected — skip adding peer
                                _logger?.LogDebug("Skipping cached peer (already connected to {IpPort}): {Peer}", cachedIpPort, cachedPeer);
                                await _peerCache.RemovePeerAsync(cachedPeer, ct).ConfigureAwait(false);
                                continue;
                            }
                            // TryAdd returns false for a duplicate peer ID, so the same peer
                            // reached through two cached addresses is counted once.
                            if (cachedPeerId is not null && _connectedPeers.TryAdd(cachedPeerId, 0))
                            {
                                if (cachedIpPort is not null)
                                {
                                    _connectedIpAddresses.TryAdd(cachedIpPort, 0);
                                }
                                connectedCount++;
                            }
                            else
                            {
                                _logger?.LogWarning("Failed to add peer '{PeerId}' to _connectedPeers (null or duplicate)", cachedPeerId);
                            }

                            _logger?.LogInformation("Connected to cached peer: {Peer}", cachedPeer);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            _logger?.LogDebug("Timeout connecting to cached peer: {Peer}", cachedPeer);
                            await _peerCache.RemovePeerAsync(cachedPeer, ct).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogDebug(ex, "Failed to connect to cached peer: {Peer}", cachedPeer);
                            await _peerCache.RemovePeerAsync(cachedPeer, ct).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to load cached peers");
                }
            }

            // Connect to additional bootstrap peers for peer discovery
            foreach (string peer in _settings.BootstrapPeers)
            {
                // Skip if this peer is already connected (cached peers count too)
                string? peerId = ExtractPeerId(peer);
                string? ipPort = ExtractIpPort(peer);

                // Bootstrap peers already reached through the cache are skipped, by peer ID first
                // and then by IP:port.
                if (peerId is not null && _connectedPeers.ContainsKey(peerId))
                {
                    _logger?.LogDebug("Skipping bootstrap peer (already connected by peer ID): {Peer}", peer);
                    continue;
                }
                if (ipPort is not null && _connectedIpAddresses.ContainsKey(ipPort))
                {
                    _logger?.LogDebug("Skipping bootstrap peer (already connected to {IpPort}): {Peer}", ipPort, peer);
                    continue;
                }

                try
                {
                    Multiaddress multiAddr = Multiaddress.Decode(peer);
                    using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(_settings.BootstrapTimeoutSeconds));

                    await _localPeer.DialAsync(multiAddr, timeoutCts.Token).ConfigureAwait(false);

                    // Track connected peer to deduplicate
                    if (peerId is not null && _connectedPeers.TryAdd(peerId, 0))
                    {
                        if (ipPort is not null) _connectedIpAddresses.TryAdd(ipPort, 0);
                        connectedCount++;
                    }

                    _logger?.LogInformation("Connected to bootstrap peer: {Peer}", peer);

                    // Add to peer cache after successful connection
                    if (_peerCache is not null)
                    {
                        // A bootstrap peer is written to the cache only after a successful dial.
                        await _peerCache.AddPeerAsync(peer, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _logger?.LogWarning("Timeout connecting to bootstrap peer: {Peer}", peer);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to connect to bootstrap peer: {Peer}", peer);
                }
            }

            // The warning is only logged when bootstrap peers are configured.
            if (connectedCount == 0 && _settings.BootstrapPeers.Count > 0)
            {
                _logger?.LogWarning("Could not connect to any bootstrap peers");
            }

            // Start mDNS peer discovery for local network communication
            if (_settings.EnableMdns)
            {
                try
                {
                    _mdnsDiscovery = _serviceProvider.GetService<MDnsDiscoveryProtocol>();
                    if (_mdnsDiscovery is not null)
                    {
                        _mdnsCts = new CancellationTokenSource();
                        // The returned task is not awaited; discovery keeps running until _mdnsCts
                        // is cancelled in DisposeAsync.
                        _mdnsDiscovery.StartDiscoveryAsync(listenAddrs, _mdnsCts.Token);
                        _logger?.LogInformation("mDNS discovery started");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to start mDNS discovery");
                }
            }

            // Start NAT traversal detection (external IP, relay servers)
            if (_settings.NatTraversal.EnableNatDetection)
            {
                try
                {
                    _natManager = new NatTraversalManager(_settings.NatTraversal, _serviceProvider.GetService<ILogger<NatTraversalManager>>());
                    await _natManager.StartAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to start NAT detection");
                }
            }

            // Load persistent counters on startup
            if (_statisticsStore is not null)
            {
                try
                {
                    _messagesSent = await _statisticsStore.GetCounterAsync("messages_sent", ct).ConfigureAwait(false);
                    _messagesReceived = await _statisticsStore.GetCounterAsync("messages_received", ct).ConfigureAwait(false);
                    _logger?.LogInformation(
                        "Loaded persistent counters: Sent={Sent}, Received={Received}",
                        _messagesSent, _messagesReceived);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to load persistent counters, starting from zero");
                    // Counters restart at zero if loading fails partway.
                    _messagesSent = 0;
                    _messagesReceived = 0;
                }
            }

            // This is set while the lock is still held, so a second caller waiting on _initLock
            // sees it and returns at the re-check.
            _isInitialized = true;

            _logger?.LogInformation(
                "libp2p peer initialized. PeerId: {PeerId}",
                identity.PeerId);

            // Start a light periodic peer-maintenance loop when bootstrap peers/discovery
            // are configured, so churn is repaired without a notification storm.
            if (!string.IsNullOrWhiteSpace(_settings.BootstrapPeersUrl) || _settings.BootstrapPeers.Count > 0)
            {
                try
                {
                    _peerMaintCts = new CancellationTokenSource();
                    // The loop is started without awaiting. It catches its own errors and stops
                    // only through _peerMaintCts.
                    _ = MaintainPeersAsync(_peerMaintCts.Token);
                    _logger?.LogInformation("Peer maintenance loop started (target peers: {Target})", _settings.TargetPeerCount);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to start peer maintenance loop");
                }
            }
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Identity persistence. Loads an existing libp2p private key from the
    /// configured store (<see cref="LibP2pSettings.LibP2pIdentityPath"/>, falling back to
    /// <see cref="LibP2pSettings.IdentityStoragePath"/>), importing it so the resulting
    /// PeerId is stable across restarts. When no key is present, a new identity is
    /// generated and (best-effort) written to that path so subsequent runs reuse it.
    /// Returns <c>null</c> when no path is configured or persistence fails, in which case
    /// the caller generates an ephemeral identity. Never throws.
    /// </summary>
    private static async Task<Nethermind.Libp2p.Core.Identity?> LoadOrCreateIdentityAsync(
        LibP2pSettings settings,
        ILogger? logger,
        CancellationToken ct)
    {
        try
        {
            // An explicitly supplied reusable identity wins.
            if (settings.InitialIdentity is not null)
            {
                return settings.InitialIdentity;
            }

            // LibP2pIdentityPath takes precedence over IdentityStoragePath.
            string? path = settings.LibP2pIdentityPath ?? settings.IdentityStoragePath;

            if (string.IsNullOrEmpty(path))
            {
                // No identity store configured: let the caller generate an ephemeral identity.
                return null;
            }

            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Create an identity first; if a stored key exists we import it
            // over it, otherwise we export this one to persist it.
            Nethermind.Libp2p.Core.Identity identity = new Nethermind.Libp2p.Core.Identity(null, KeyType.Ed25519);

            if (File.Exists(path))
            {
                byte[] key = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
                // We attempt the EC importer, then fall back to the RSA importer.
                bool imported = TryIdentityImport(identity, "ImportECPrivateKey", key)
                    || TryIdentityImport(identity, "ImportRSAPrivateKey", key);
                if (!imported)
                {
                    logger?.LogWarning("Failed to import identity private key from {Path}", path);
                }
                else
                {
                    logger?.LogInformation("Loaded persisted libp2p identity from {Path}", path);
                }
                return identity;
            }

            // No stored key — generate and persist it so the next run reuses the same PeerId.
            if (TryIdentityExport(identity, out byte[] priv))
            {
                await File.WriteAllBytesAsync(path, priv, ct).ConfigureAwait(false);
                logger?.LogInformation("Persisted new libp2p identity to {Path}", path);
            }
            else
            {
                logger?.LogWarning("Could not export identity private key for persistence");
            }

            return identity;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Identity persistence failed; using ephemeral identity");
            return null;
        }
    }

    // Lightweight, dependency-safe identity key bridging. The Nethermind libp2p
    // Identity class does not expose a first-class "export/import private key" API in all
    // versions, so we probe a small set of well-known names via reflection and report
    // failure when unavailable.
    private static bool TryIdentityImport(Nethermind.Libp2p.Core.Identity identity, string methodName, byte[] key)
    {
        // The (byte[], int) overload is looked up first; the ReadOnlySpan<byte> overload is only a
        // fallback, and it is reported as unsupported below.
        System.Reflection.MethodInfo? m = identity.GetType().GetMethod(methodName, new[] { typeof(byte[]), typeof(int) })
            ?? identity.GetType().GetMethod(methodName, new[] { typeof(ReadOnlySpan<byte>) });
        try
        {
            if (m is not null)
            {
                System.Reflection.ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(byte[]) && ps[1].ParameterType == typeof(int))
                {
                    // The int argument is passed as 0 alongside the whole key array.
                    m.Invoke(identity, new object[] { key, 0 });
                    return true;
                }
                if (ps.Length == 1 && ps[0].ParameterType.FullName!.Contains("ReadOnlySpan"))
                {
                    // ReadOnlySpan<byte> overloads cannot be invoked via reflection.
                    return false;
                }
            }
        }
        catch
        {
            // Fall through to unsupported below.
        }
        return false;
    }

    private static bool TryIdentityExport(Nethermind.Libp2p.Core.Identity identity, out byte[] priv)
    {
        // priv stays empty whenever false is returned.
        priv = Array.Empty<byte>();
        try
        {
            // Sources are tried in order: EC export, RSA export, then a PrivateKey property. Only
            // a non-empty byte array counts as success, and each step's exceptions are swallowed
            // so the next one is tried.
            System.Reflection.MethodInfo? ec = identity.GetType().GetMethod("ExportECPrivateKey", Type.EmptyTypes);
            if (ec is not null)
            {
                object? r = ec.Invoke(identity, null);
                if (r is byte[] b && b.Length > 0)
                {
                    priv = b; return true;
                }
            }
        }
        catch { }
        try
        {
            System.Reflection.MethodInfo? rsa = identity.GetType().GetMethod("ExportRSAPrivateKey", Type.EmptyTypes);
            if (rsa is not null)
            {
                object? r = rsa.Invoke(identity, null);
                if (r is byte[] b && b.Length > 0)
                {
                    priv = b; return true;
                }
            }
        }
        catch { }

        try
        {
            object? raw = identity.GetType().GetProperty("PrivateKey")?.GetValue(identity);
            if (raw is byte[] b && b.Length > 0)
            {
                priv = b; return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Periodic peer maintenance: refresh bootstrap peer list & reconnect when below target.</summary>
    private async Task MaintainPeersAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Optional: refresh bootstrap peers from a remote URL (e.g. published Fly peer list)
                if (!string.IsNullOrWhiteSpace(_settings.BootstrapPeersUrl))
                {
                    try
                    {
                        string json = await _http.GetStringAsync(_settings.BootstrapPeersUrl, ct).ConfigureAwait(false);
                        string[]? remote = JsonSerializer.Deserialize<string[]>(json);
                        if (remote is not null)
                        {
                            foreach (string p in remote)
                            {
                                // Remote entries are appended to the settings list itself, matched
                                // by exact string, so the list only grows across refreshes.
                                if (!string.IsNullOrWhiteSpace(p) && !_settings.BootstrapPeers.Contains(p))
                                {
                                    _settings.BootstrapPeers.Add(p);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { _logger?.LogDebug(ex, "Bootstrap refresh from {Url} failed", _settings.BootstrapPeersUrl); }
                }

                // Reconnect to known bootstrap peers while below target
                int target = Math.Max(1, _settings.TargetPeerCount);
                if (_localPeer is not null && _connectedPeers.Count < target)
                {
                    // This iterates a copy, so the settings list can be appended to without
                    // breaking the loop.
                    foreach (string p in _settings.BootstrapPeers.ToList())
                    {
                        if (ct.IsCancellationRequested || _connectedPeers.Count >= target) break;
                        string? peerId = ExtractPeerId(p);
                        if (string.IsNullOrWhiteSpace(p)) continue;
                        if (peerId is not null && _connectedPeers.ContainsKey(peerId)) continue;
                        try
                        {
                            Multiaddress multiAddr = Multiaddress.Decode(p);
                            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            timeoutCts.CancelAfter(TimeSpan.FromSeconds(_settings.BootstrapTimeoutSeconds));
                            await _localPeer.DialAsync(multiAddr, timeoutCts.Token).ConfigureAwait(false);
                            // Peers connected here are tracked by peer ID only;
                            // _connectedIpAddresses is not updated.
                            if (peerId is not null) _connectedPeers.TryAdd(peerId, 0);
                            _logger?.LogInformation("Peer maintenance connected to {Peer}", p);
                            if (_peerCache is not null)
                            {
                                await _peerCache.AddPeerAsync(p, ct).ConfigureAwait(false);
                            }
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                        catch (Exception ex) { _logger?.LogDebug(ex, "Peer maintenance failed to connect {Peer}", p); }
                    }
                }

                // The interval is clamped to 15–600 seconds; for example, a setting of 5 waits 15
                // seconds and 3600 waits 600.
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(_settings.BootstrapRefreshSeconds, 15, 600)), ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Peer maintenance loop error");
                // A short 2-second pause after an unexpected error keeps a repeating failure from
                // spinning the loop.
                try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch { /* ignore */ }
            }
        }
    }

    /// <inheritdoc />
    public async Task PublishMessageAsync(NetworkMessage message, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // Ensure message has proper defaults
        NetworkMessage networkMessage = message with
        {
            Id = message.Id == Guid.Empty ? Guid.NewGuid() : message.Id,
            Timestamp = message.Timestamp == default ? DateTimeOffset.UtcNow : message.Timestamp,
            TTL = message.TTL == TimeSpan.Zero ? _defaultTtl : message.TTL,
        };

        // Deduplication check
        if (_seenMessages.Get(networkMessage.Id.ToString()) is not null)
        {
            _logger?.LogDebug("Skipping duplicate message: {MessageId}", networkMessage.Id);
            return;
        }

        // Mark as seen
        _seenMessages.Set(networkMessage.Id.ToString(), true, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(24),
            Size = 1, // Count as 1 entry in the size-limited cache
        });

        // Get or create topic
        string topicName = GetTopicName(networkMessage.RecipientKeyHash);
        ITopic topic = GetOrCreateTopic(topicName);

        // Create message envelope
        MessageEnvelope envelope = new MessageEnvelope
        {
            Id = networkMessage.Id,
            RecipientKeyHash = networkMessage.RecipientKeyHash,
            Payload = networkMessage.Payload,
            TimestampUnixMs = networkMessage.Timestamp.ToUnixTimeMilliseconds(),
            TtlSeconds = (int)networkMessage.TTL.TotalSeconds,
        };

        // Serialize and publish
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(envelope);
        topic.Publish(data);

        // Persist sent counter
        Interlocked.Increment(ref _messagesSent);
        PersistCounterAsync("messages_sent", _messagesSent);
        // Store-and-forward, loopback half: the pubsub router does not echo our own
        // published messages back to our own subscribers. So when an in-process subscriber
        // exists for this recipient, deliver directly to it; otherwise queue the message
        // until a subscriber for this recipient appears.
        string keyHashHex = Convert.ToHexString(networkMessage.RecipientKeyHash);
        if (_subscriptions.TryGetValue(keyHashHex, out Channel<NetworkMessage>? loopbackChannel))
        {
            // TryWrite on an unbounded channel only fails once the writer has been completed in
            // DisposeAsync; the message is then dropped.
            loopbackChannel.Writer.TryWrite(networkMessage);
        }
        else
        {
            // Most recipients live on other nodes and never subscribe here, so expired entries are
            // dropped from every queue whenever a message is queued.
            foreach (ConcurrentQueue<NetworkMessage> pendingQueue in _pending.Values)
            {
                while (pendingQueue.TryPeek(out NetworkMessage? head) && head.IsExpired) pendingQueue.TryDequeue(out _);
            }
            _pending.GetOrAdd(keyHashHex, _ => new ConcurrentQueue<NetworkMessage>()).Enqueue(networkMessage);
        }

        _logger?.LogDebug("Published message {MessageId} to topic {Topic} (loopback={Loop})",
            networkMessage.Id, topicName, _subscriptions.ContainsKey(keyHashHex));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<NetworkMessage> SubscribeAsync(
        byte[] recipientKeyHash,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        string topicName = GetTopicName(recipientKeyHash);
        string keyHashHex = Convert.ToHexString(recipientKeyHash);

        // Create subscription channel
        Channel<NetworkMessage> channel = _subscriptions.GetOrAdd(
            keyHashHex,
            _ => Channel.CreateUnbounded<NetworkMessage>(new UnboundedChannelOptions
            {
                SingleReader = false,
                SingleWriter = false,
            }));

        // Subscribe to pubsub topic
        GetOrCreateTopic(topicName);
        _logger?.LogInformation("Subscribed to topic {Topic}", topicName);

        // Deliver queued messages first (store-and-forward), then stream new ones.
        if (_pending.TryGetValue(keyHashHex, out ConcurrentQueue<NetworkMessage>? queue))
        {
            while (queue.TryDequeue(out NetworkMessage? queued))
            {
                if (queued.IsExpired)
                {
                    continue;
                }
                yield return queued;
            }
        }

        // This enumeration ends when DisposeAsync completes the channel's writer, or when ct is
        // cancelled.
        await foreach (NetworkMessage message in channel.Reader.ReadAllAsync(ct))
        {
            if (message.IsExpired)
            {
                continue;
            }
            yield return message;
        }
    }

    /// <inheritdoc />
    public async Task<NetworkStatus> GetStatusAsync(CancellationToken ct = default)
    {
        if (!_isInitialized || _localPeer is null || _router is null)
        {
            return new NetworkStatus
            {
                IsConnected = false,
                PeerCount = 0,
                PendingMessages = 0,
                StatusMessage = "Not initialized",
            };
        }

        // Use deduplicated connected peer count
        int peerCount = _connectedPeers.Count;

        // Include NAT/relay transparency in the status in addition to the peer count.
        string natStatus = _natManager?.CurrentStatus?.Description ?? "NAT detection disabled";
        string statusMsg = $"PeerId: {_localPeer.Identity.PeerId} | {natStatus}";

        return new NetworkStatus
        {
            IsConnected = peerCount > 0,
            PeerCount = peerCount,
            PendingMessages = _pending.Values.Sum(q => q.Count),
            MessagesReceived = Interlocked.Read(ref _messagesReceived),
            MessagesSent = Interlocked.Read(ref _messagesSent),
            StatusMessage = statusMsg,
            ConnectedPeerAddresses = _connectedPeers.Keys.ToList(),
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetListenAddresses()
    {
        return _listenAddresses;
    }

    /// <inheritdoc />
    public string? GetPeerId()
    {
        return _localPeer?.Identity.PeerId.ToString();
    }

    /// <inheritdoc />
    public NatStatus? GetNatStatus()
    {
        return _natManager?.CurrentStatus;
    }

    /// <inheritdoc />
    public bool IsRelayAvailable()
    {
        return _natManager?.IsRelayAvailable() ?? false;
    }

    /// <inheritdoc />
    public async Task ConnectToPeerAsync(string multiaddress, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // Drop any components that follow "/p2p/<peer id>" before dialing, so the
        // dial target ends with the peer ID.
        string dialAddr = SanitizeDialAddress(multiaddress);
        Multiaddress multiAddr = Multiaddress.Decode(dialAddr);
        await _localPeer!.DialAsync(multiAddr, ct).ConfigureAwait(false);

        _logger?.LogInformation("Connected to peer: {Peer}", dialAddr);
    }

    /// <summary>
    /// Prepare a multiaddress for dialing by keeping everything up to and including
    /// the "/p2p/&lt;peer id&gt;" component and dropping anything after it
    /// (e.g. "/ip4/203.0.113.4/tcp/4001/p2p/12D3KooW...").
    /// </summary>
    private static string SanitizeDialAddress(string addr)
    {
        int idx = addr.IndexOf("/p2p/", StringComparison.Ordinal);
        if (idx < 0)
        {
            return addr;
        }

        // Everything before "/p2p/" is the transport part.
        string result = addr.Substring(0, idx);

        // Keep only the peer ID segment following "/p2p/".
        string afterPart = addr.Substring(idx + "/p2p/".Length);
        int slash = afterPart.IndexOf('/');
        string peerPart = slash > 0 ? afterPart.Substring(0, slash) : afterPart;
        return result + "/p2p/" + peerPart;
    }

    /// <summary>
    /// Extracts peer ID from a multiaddress string (e.g., "/ip4/10.0.0.1/tcp/4001/p2p/12D3KooW...").
    /// Returns null if not found.
    /// </summary>
    private static string? ExtractPeerId(string multiaddress)
    {
        int p2pIndex = multiaddress.IndexOf("/p2p/", StringComparison.Ordinal);
        if (p2pIndex < 0) return null;
        // 5 is the length of "/p2p/".
        string afterP2p = multiaddress[(p2pIndex + 5)..];
        int slashIndex = afterP2p.IndexOf('/');
        return slashIndex > 0 ? afterP2p[..slashIndex] : afterP2p;
    }

    /// <summary>
    /// Extracts IP:port combination from a multiaddress string.
    /// Format: /ip4/203.0.113.4/tcp/4001/p2p/12D3KooW...  → "203.0.113.4:4001"
    /// </summary>
    private static string? ExtractIpPort(string multiaddress)
    {
        try
        {
            // Look for /ip4/ or /ip6/
            int ipIndex = multiaddress.IndexOf("/ip4/", StringComparison.Ordinal);
            if (ipIndex < 0)
            {
                ipIndex = multiaddress.IndexOf("/ip6/", StringComparison.Ordinal);
            }
            if (ipIndex < 0) return null;

            int prefixLen = 5; // "/ip4/" and "/ip6/" are both 5 chars
            int ipEnd = multiaddress.IndexOf('/', ipIndex + prefixLen);
            if (ipEnd < 0) return null;

            string ip = multiaddress[(ipIndex + prefixLen)..ipEnd];

            // Look for /tcp/ or /udp/ after the IP
            int transportIndex = multiaddress.IndexOf("/tcp/", ipEnd, StringComparison.Ordinal);
            if (transportIndex < 0)
            {
                transportIndex = multiaddress.IndexOf("/udp/", ipEnd, StringComparison.Ordinal);
            }
            if (transportIndex < 0) return null;

            int portStart = transportIndex + 5; // "/tcp/" or "/udp/" = 5 chars
            int portEnd = multiaddress.IndexOf('/', portStart);
            string port = portEnd > 0 ? multiaddress[portStart..portEnd] : multiaddress[portStart..];

            return $"{ip}:{port}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The check and add are not atomic: two racing callers can both subscribe the handler, and
    /// only the first topic is stored.
    /// </summary>
    private ITopic GetOrCreateTopic(string topicName)
    {
        if (_topics.TryGetValue(topicName, out ITopic? existing))
        {
            return existing;
        }

        ITopic topic = _router!.GetTopic(topicName, true);
        topic.OnMessage += OnMessageReceived;
        _topics.TryAdd(topicName, topic);
        return topic;
    }

    private void OnMessageReceived(byte[] data)
    {
        // The task is discarded; OnMessageReceivedAsync catches all of its own exceptions.
        _ = OnMessageReceivedAsync(data);
    }

    private async Task OnMessageReceivedAsync(byte[] data)
    {
        try
        {
            MessageEnvelope? envelope = JsonSerializer.Deserialize<MessageEnvelope>(data);
            if (envelope is null)
            {
                return;
            }

            // Check deduplication
            if (_seenMessages.Get(envelope.Id.ToString()) is not null)
            {
                return;
            }
            // The id is marked seen before validation, so a message rejected below is not
            // validated again for 24 hours; a resend with the same id is dropped here.
            _seenMessages.Set(envelope.Id.ToString(), true, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(24),
                Size = 1,
            });

            // Convert to NetworkMessage
            NetworkMessage msg = new NetworkMessage
            {
                Id = envelope.Id,
                RecipientKeyHash = envelope.RecipientKeyHash,
                Payload = envelope.Payload,
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(envelope.TimestampUnixMs),
                TTL = TimeSpan.FromSeconds(envelope.TtlSeconds),
            };

            // Network-level validation (PoW + broadcast spam only - loose pre-filter)
            if (_validator is not null)
            {
                NetworkValidationResult validityResult = await _validator.ValidateAsync(msg).ConfigureAwait(false);
                if (!validityResult.IsValid)
                {
                    Interlocked.Increment(ref _messagesRejected);
                    _logger?.LogDebug(
                        "Message {Id} rejected at network level: {Reason} - {Details}",
                        msg.Id, validityResult.RejectionReason, validityResult.Details);
                    return;
                }
                Interlocked.Increment(ref _messagesAccepted);
                _logger?.LogTrace(
                    "Message {Id} passed network validation (PoW difficulty: {Difficulty})",
                    msg.Id, validityResult.VerifiedDifficulty);
            }

            // Persist received counter
            Interlocked.Increment(ref _messagesReceived);
            PersistCounterAsync("messages_received", _messagesReceived);

            // Deliver to local subscribers
            string keyHashHex = Convert.ToHexString(msg.RecipientKeyHash);
            // Unlike PublishMessageAsync, a received message with no local subscriber is not
            // queued in _pending; it is only counted.
            if (_subscriptions.TryGetValue(keyHashHex, out Channel<NetworkMessage>? channel))
            {
                channel.Writer.TryWrite(msg);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to process incoming message");
        }
    }

    /// <summary>
    /// Get network-level validation statistics
    /// </summary>
    public (long Accepted, long Rejected) GetValidationStats()
    {
        return (Interlocked.Read(ref _messagesAccepted), Interlocked.Read(ref _messagesRejected));
    }

    private static string GetTopicName(byte[] recipientKeyHash)
    {
        return TopicPrefix + Convert.ToHexString(recipientKeyHash).ToLowerInvariant();
    }

    /// <summary>
    /// Exposes seen messages statistics
    /// </summary>
    public (long Count, long? MemoryBytes) GetSeenMessagesStats()
    {
        MemoryCacheStatistics? stats = _seenMessages.GetCurrentStatistics();
        // TrackStatistics is not set in this cache's options, so GetCurrentStatistics returns null
        // and the second value is null.
        return (_seenMessages.Count, stats?.CurrentEntryCount);
    }

    /// <summary>
    /// Triggers cache compaction to remove expired entries
    /// </summary>
    public void CompactSeenMessages()
    {
        // MemoryCache.Compact(0.25) removes a quarter of the entries, expired ones first.
        _seenMessages.Compact(0.25); // Compact 25% of entries
    }

    /// <inheritdoc />
    public async Task PublishIdentityRecordAsync(IdentityRecord record, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        // Verify signature before publishing to prevent forged records
        if (!record.VerifySignature())
        {
            throw new InvalidOperationException("Identity record has invalid signature");
        }

        // Store locally first
        string keyHashHex = Convert.ToHexString(record.KeyHash);
        // A locally published record overwrites any cached one, whatever its UpdatedAt, unlike the
        // receive path.
        _identityRecords.Set(keyHashHex, record, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1),
            Size = 1,
        });

        // Publish to identity topic
        string topicName = GetIdentityTopicName(record.KeyHash);
        ITopic topic = GetOrCreateIdentityTopic(topicName);

        byte[] data = record.Serialize();
        topic.Publish(data);

        _logger?.LogDebug("Published identity record for {Address} to topic {Topic}",
            record.Address, topicName);
    }

    /// <inheritdoc />
    public async Task<IdentityRecord?> FetchIdentityRecordAsync(byte[] keyHash, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        await EnsureInitializedAsync(ct).ConfigureAwait(false);

        string keyHashHex = Convert.ToHexString(keyHash);

        // Check cache first
        if (_identityRecords.Get<IdentityRecord>(keyHashHex) is IdentityRecord cachedRecord)
        {
            // A cached record is checked again on every fetch; an expired or badly signed one is
            // evicted and the network is asked instead.
            if (!cachedRecord.IsExpired() && cachedRecord.VerifySignature())
            {
                return cachedRecord;
            }
            // Remove expired record from cache
            _identityRecords.Remove(keyHashHex);
        }

        // Request identity record from network by subscribing to identity topic
        // and actively waiting for the record to arrive (with timeout)
        string topicName = GetIdentityTopicName(keyHash);
        // Subscribing attaches OnIdentityRecordReceived, which fills _identityRecords; the loop
        // below only polls that cache.
        GetOrCreateIdentityTopic(topicName);

        // Wait for record to arrive via OnIdentityRecordReceived callback
        CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // The wait lasts 5 seconds at 100 ms steps, about 50 polls, then null is returned.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                while (!timeoutCts.IsCancellationRequested)
                {
                    if (_identityRecords.Get<IdentityRecord>(keyHashHex) is IdentityRecord record)
                    {
                        if (!record.IsExpired() && record.VerifySignature())
                        {
                            return record;
                        }
                    }
                    await Task.Delay(100, timeoutCts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timeout - fall through to return null
            }
        }
        finally { timeoutCts.Dispose(); }

        return null;
    }

    private ITopic GetOrCreateIdentityTopic(string topicName)
    {
        // This shares _topics with inbox topics; the distinct prefixes keep the two handler kinds
        // on separate names.
        if (_topics.TryGetValue(topicName, out ITopic? existing))
        {
            return existing;
        }

        ITopic topic = _router!.GetTopic(topicName, true);
        topic.OnMessage += OnIdentityRecordReceived;
        _topics.TryAdd(topicName, topic);
        return topic;
    }

    private void OnIdentityRecordReceived(byte[] data)
    {
        try
        {
            IdentityRecord record = IdentityRecord.Deserialize(data);

            // Use record.VerifySignature() — RSA/ECDSA cannot use hash comparison alone
            if (!record.VerifySignature())
            {
                _logger?.LogDebug("Received identity record with invalid signature");
                return;
            }

            if (record.IsExpired())
            {
                _logger?.LogDebug("Received expired identity record for {Address}", record.Address);
                return;
            }

            // Store the identity record
            string keyHashHex = Convert.ToHexString(record.KeyHash);

            // Compare with existing cached record - only update if newer
            IdentityRecord? existingRecord = _identityRecords.Get<IdentityRecord>(keyHashHex);
            // Only a strictly newer UpdatedAt replaces the cached record; an equal one keeps the
            // existing entry. The cache entry lasts 1 hour regardless of the record's own expiry.
            if (existingRecord is null || record.UpdatedAt > existingRecord.UpdatedAt)
            {
                _identityRecords.Set(keyHashHex, record, new MemoryCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1),
                    Size = 1,
                });
            }

            _logger?.LogDebug("Cached identity record for {Address}", record.Address);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to process incoming identity record");
        }
    }

    private static string GetIdentityTopicName(byte[] keyHash)
    {
        // Lower-case hex, matching GetTopicName's form.
        return IdentityTopicPrefix + Convert.ToHexString(keyHash).ToLowerInvariant();
    }

    /// <summary>
    /// Callers do not await this task, so persistence failures are only logged and writes may land
    /// out of order.
    /// </summary>
    private async Task PersistCounterAsync(string key, long value)
    {
        if (_statisticsStore is null)
        {
            return;
        }

        try
        {
            await _statisticsStore.SetCounterAsync(key, value).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to persist counter {Key}={Value}", key, value);
        }
    }

    /// <summary>
    /// This is the JSON wire shape on inbox topics. System.Text.Json writes the byte arrays as
    /// base64 strings, and both ends must keep these property names.
    /// </summary>
    private sealed class MessageEnvelope
    {
        public Guid Id { get; set; }
        public long TimestampUnixMs { get; set; }
        public int TtlSeconds { get; set; }
        public byte[] RecipientKeyHash { get; set; } = Array.Empty<byte>();
        public byte[] Payload { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// Shared HTTP client for bootstrap refresh (avoids per-call socket exhaustion).
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    public async ValueTask DisposeAsync()
    {
        // The flag is set first, so public methods throw ObjectDisposedException while teardown
        // runs.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        // Stop the peer-maintenance loop before tearing down libp2p.
        try
        {
            // Background loops are cancelled before the service provider is disposed, so they stop
            // dialing through a live peer.
            _peerMaintCts?.Cancel();
        }
        catch
        {
        }

        _peerMaintCts?.Dispose();

        // Stop mDNS discovery.
        _mdnsCts?.Cancel();
        _mdnsCts?.Dispose();

        // Stop NAT traversal detection.
        if (_natManager is not null)
        {
            await _natManager.DisposeAsync().ConfigureAwait(false);
        }

        foreach (Channel<NetworkMessage> channel in _subscriptions.Values)
        {
            // Completing the writers ends every open SubscribeAsync enumeration normally.
            channel.Writer.TryComplete();
        }

        _serviceProvider?.Dispose();
        _initLock.Dispose();
        _seenMessages.Dispose();
        _identityRecords.Dispose();
    }

    /// <summary>
    /// Provides loggers that forward to the passed ILogger instance.
    /// This allows passthrough of logging to libp2p internal logging.
    /// </summary>
    private sealed class PassthroughLoggerProvider : ILoggerProvider
    {
        private readonly ILogger _target;

        public PassthroughLoggerProvider(ILogger target) => _target = target;

        /// <summary>
        /// Every category maps to the same target logger, so libp2p category names are not kept.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => _target;

        /// <summary>
        /// The target logger is not owned here and is not disposed.
        /// </summary>
        public void Dispose() { }
    }
}
