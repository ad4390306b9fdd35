/*
 * Entry point of the service process. It logs to the console through a bootstrap logger and
 * refuses to start when the PID file names a live process whose name contains BraviVex; otherwise
 * it writes its own PID and deletes the file on process exit. It then builds the generic host with
 * the per-user appsettings.json, Serilog console and rolling-file output, and singletons for
 * crypto, proof of work, identity resolution, archives, the SQLite contact book and the libp2p
 * adapter. The adapter factory merges listen addresses, bootstrap peers from config and from an
 * HTTP JSON list, NAT traversal and cache settings. The exit code is 0 after a normal run and 1
 * for a duplicate instance or an exception.
 */
using System.Diagnostics;
using BraviVex.Crypto;
using BraviVex.Identity;
using BraviVex.Network;
using BraviVex.Spam;
using BraviVex.Storage;
using BraviVex.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

// Covers logging before the host exists; AddSerilog below reconfigures this bootstrap logger once
// the services are built.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateBootstrapLogger();

try
{
    Log.Information("Starting BraviVex Service...");

    // 检查是否已有实例在运行
    var pidFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".bravivex",
        "service.pid");

    // A PID that does not parse, or that belongs to a process without BraviVex in its name, is
    // ignored and overwritten below.
    if (File.Exists(pidFilePath))
    {
        var oldPid = File.ReadAllText(pidFilePath).Trim();
        if (int.TryParse(oldPid, out var pid))
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that PID, and the
                // catch treats that as a stale file.
                var process = Process.GetProcessById(pid);
                // The name check keeps an old PID that now belongs to an unrelated process from
                // blocking startup.
                if (process.ProcessName.Contains("BraviVex", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Error("Another BraviVex.Service instance is already running (PID: {Pid})", pid);
                    Console.WriteLine($"ERROR: BraviVex.Service is already running (PID: {pid})");
                    Console.WriteLine("Use 'ps aux | grep BraviVex.Service' to view running instances");
                    // Returning here skips the host, but the finally block still flushes the log.
                    return 1;
                }
            }
            catch (ArgumentException)
            {
                // 进程不存在，旧 PID 文件将被覆盖
                Log.Warning("Stale PID file found, cleaning up");
            }
        }
    }

    // 创建 PID 文件
    var pidDir = Path.GetDirectoryName(pidFilePath);
    if (!string.IsNullOrEmpty(pidDir))
    {
        Directory.CreateDirectory(pidDir);
    }
    // Written before the host is built, so a second launch during startup already sees this
    // process.
    File.WriteAllText(pidFilePath, Environment.ProcessId.ToString());

    // 确保退出时删除 PID 文件
    AppDomain.CurrentDomain.ProcessExit += (s, e) =>
    {
        // Deletion errors are swallowed because nothing can be done about them while the process
        // exits.
        try { File.Delete(pidFilePath); } catch { }
    };

    var builder = Host.CreateApplicationBuilder(args);

    // Load user config file if it exists
    try
    {
        var userConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex", "appsettings.json");
        if (File.Exists(userConfigPath))
        {
            // Added after the default sources, so its keys override appsettings.json, environment
            // variables and command-line arguments.
            builder.Configuration.AddJsonFile(userConfigPath, optional: true, reloadOnChange: true);
        }
    }
    catch
    {
        // Config file could not be loaded, use defaults
    }

    // ===== Logging Configuration =====

    builder.Services.AddSerilog((services, lc) => lc
        .ReadFrom.Configuration(builder.Configuration)
        .ReadFrom.Services(services)
        .Enrich.FromLogContext()
        .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
        // 滚动文件日志: 按天滚动, 保留31个文件, 每个文件1GB上限
        .WriteTo.File(
            path: Path.Combine(
                builder.Configuration["BraviVex:LogDirectory"]?.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex/logs"),
                "bravivex-.log"),
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 31,
            fileSizeLimitBytes: 1024L * 1024 * 1024,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

    // ===== Service Configuration =====

    builder.Services.Configure<BraviVexOptions>(builder.Configuration.GetSection(BraviVexOptions.SectionName));

    // ===== Core Services =====

    builder.Services.AddSingleton<IKeyManager, KeyManager>();
    // Registered as singletons, so every consumer in the host shares one instance of each.
    builder.Services.AddSingleton<IMessageCrypto, MessageCrypto>();
    builder.Services.AddSingleton<IProofOfWork, HashcashProofOfWork>();
    builder.Services.AddSingleton<IIdentityResolver, IdentityResolver>();

    builder.Services.AddSingleton<BraviVex.Core.IArchiveManager>(sp =>
    {
        // Archives live under .bravivex/archives in the user profile. The logger is fetched with
        // GetService and may therefore be null.
        return new BraviVex.Core.ArchiveManager(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".bravivex/archives"),
            sp.GetService<ILogger<BraviVex.Core.ArchiveManager>>());
    });

    builder.Services.AddSingleton<IContactBook>(sp =>
    {
        // Every ~ in the configured path is replaced with the user profile folder. Without a
        // setting, the database goes to .bravivex/contacts.db.
        var configPath = builder.Configuration["BraviVex:ContactsDbPath"]
            ?.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex/contacts.db");

        var dbDir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrEmpty(dbDir))
        {
            Directory.CreateDirectory(dbDir);
        }

        var identityResolver = sp.GetRequiredService<IIdentityResolver>();
        var contactBook = new SqliteContactBook(configPath, identityResolver);
        // The factory is synchronous, so InitializeAsync runs on the thread pool and is waited
        // for. This happens on first resolution, which is when BraviVexService is constructed.
        Task.Run(async () => await contactBook.InitializeAsync().ConfigureAwait(false)).ConfigureAwait(false).GetAwaiter().GetResult();

        Log.Information("Contact book initialized at {Path}", configPath);
        return contactBook;
    });

    // ===== Network Adapter =====

    // Create network adapter based on configuration
    builder.Services.AddSingleton<INetworkAdapter>(sp =>
    {
        var listenSection = builder.Configuration.GetSection("BraviVex:ListenAddresses");
        var bootstrapSection = builder.Configuration.GetSection("BraviVex:BootstrapPeers");

        Log.Information("DEBUG: bootstrapSection exists: {Exists}, has children: {HasChildren}",
            bootstrapSection.Exists(), bootstrapSection.GetChildren().Any());

        var enableMdns = builder.Configuration["BraviVex:EnableMdns"];

        // Null entries in the config arrays are dropped. mDNS is on unless EnableMdns is set, and
        // a value other than true or false makes bool.Parse throw inside the factory.
        var settings = new LibP2pSettings
        {
            ListenAddresses = listenSection.GetChildren().Select(c => c.Value).Where(v => v != null).ToList()!,
            BootstrapPeers = bootstrapSection.GetChildren().Select(c => c.Value).Where(v => v != null).ToList()!,
            EnableMdns = string.IsNullOrEmpty(enableMdns) || bool.Parse(enableMdns)
        };

        Log.Information("Loaded {ListenCount} listen addresses and {BootstrapCount} bootstrap peers from configuration",
            settings.ListenAddresses.Count, settings.BootstrapPeers.Count);

        if (settings.BootstrapPeers.Count > 0)
        {
            Log.Information("Bootstrap peers: {Peers}", string.Join(", ", settings.BootstrapPeers));
        }
        else
        {
            // Fallback used only when enumerating the children found no peers: the same section is
            // bound directly as a string array.
            Log.Warning("No bootstrap peers configured - checking alternative config sources");
            // Try direct property access
            var bootstrapDirect = builder.Configuration.GetSection("BraviVex:BootstrapPeers").Get<string[]>();
            if (bootstrapDirect != null && bootstrapDirect.Length > 0)
            {
                Log.Information("Found {Count} peers via direct Get<string[]>()", bootstrapDirect.Length);
                settings.BootstrapPeers = bootstrapDirect.ToList();
            }
        }

        // Load bootstrap peers from URL
        var bootstrapUrl = builder.Configuration["BraviVex:BootstrapPeersUrl"]
            ?? "http://203.0.113.10:18080/bootstrap";
        Log.Information("Bootstrap URL: {Url}", bootstrapUrl);
        try
        {
            // The peer list is fetched synchronously with a 5 s timeout while the adapter is
            // built. An unreachable URL therefore delays startup by up to 5 s and then leaves only
            // the configured peers.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var json = Task.Run(async () => await http.GetStringAsync(bootstrapUrl).ConfigureAwait(false)).ConfigureAwait(false).GetAwaiter().GetResult();
            var urlPeers = System.Text.Json.JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
            // URL peers are appended after the config peers, skipping blanks and exact duplicates.
            // For example, config [A] and URL [A, B, ""] give [A, B], while the log line reports 3
            // from the URL.
            foreach (var peer in urlPeers)
            {
                if (!string.IsNullOrWhiteSpace(peer) && !settings.BootstrapPeers.Contains(peer))
                    settings.BootstrapPeers.Add(peer);
            }
            Log.Information("Loaded {Count} bootstrap peers from URL", urlPeers.Length);
            // The URL is stored in the settings only after the fetch and parse succeeded.
            settings.BootstrapPeersUrl = bootstrapUrl;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load bootstrap peers from URL, using config only");
        }

        // Without configured addresses the node listens on all IPv4 interfaces, on a TCP port the
        // OS picks (port 0).
        if (settings.ListenAddresses.Count == 0)
        {
            settings.ListenAddresses.Add("/ip4/0.0.0.0/tcp/0");
        }

        // Unparsable numbers keep the LibP2pSettings defaults. TargetPeerCount and
        // BootstrapRefreshSeconds also ignore zero or negative values, while the TTL and the
        // bootstrap timeout take any integer.
        if (int.TryParse(builder.Configuration["BraviVex:MessageTtlDays"], out var ttlDays))
        {
            settings.DefaultMessageTtl = TimeSpan.FromDays(ttlDays);
        }

        var peerCachePath = builder.Configuration["BraviVex:PeerCachePath"];
        // Passed even when null; a peer cache object is created below only for a non-empty path.
        settings.PeerCachePath = peerCachePath;
        settings.LibP2pIdentityPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex", "libp2p-identity.key");
        if (int.TryParse(builder.Configuration["BraviVex:BootstrapTimeoutSeconds"], out var timeoutSeconds))
            settings.BootstrapTimeoutSeconds = timeoutSeconds;
        if (int.TryParse(builder.Configuration["BraviVex:TargetPeerCount"], out var targetPeerCount) && targetPeerCount > 0)
            settings.TargetPeerCount = targetPeerCount;
        if (int.TryParse(builder.Configuration["BraviVex:BootstrapRefreshSeconds"], out var bootRefresh) && bootRefresh > 0)
            settings.BootstrapRefreshSeconds = bootRefresh;

        // Load NAT traversal settings
        var natSection = builder.Configuration.GetSection("BraviVex:NatTraversal");
        // Only the NAT keys that are present change anything; a missing or empty key keeps the
        // default, and non-boolean text makes bool.Parse throw.
        if (natSection.GetChildren().Any())
        {
            var enableNatDetectionValue = natSection["EnableNatDetection"];
            if (!string.IsNullOrEmpty(enableNatDetectionValue))
            {
                settings.NatTraversal.EnableNatDetection = bool.Parse(enableNatDetectionValue);
            }

            var enableRelayClientValue = natSection["EnableRelayClient"];
            if (!string.IsNullOrEmpty(enableRelayClientValue))
            {
                settings.NatTraversal.EnableRelayClient = bool.Parse(enableRelayClientValue);
            }

            var enableRelayServerValue = natSection["EnableRelayServer"];
            if (!string.IsNullOrEmpty(enableRelayServerValue))
            {
                settings.NatTraversal.EnableRelayServer = bool.Parse(enableRelayServerValue);
            }

            if (int.TryParse(natSection["RefreshIntervalMinutes"], out var refreshInterval))
            {
                settings.NatTraversal.RefreshIntervalMinutes = refreshInterval;
            }

            var relayNodesSection = natSection.GetSection("RelayNodes");
            // RelayNodes replaces the default list only when the section has children; empty
            // entries are dropped.
            if (relayNodesSection.GetChildren().Any())
            {
                settings.NatTraversal.RelayNodes = relayNodesSection.GetChildren()
                    .Select(c => c.Value)
                    .Where(v => !string.IsNullOrEmpty(v))
                    .ToList()!;
            }
        }

        // 创建 Peer Cache (如果配置了路径)
        IPeerCache? peerCache = null;
        if (!string.IsNullOrEmpty(peerCachePath))
        {
            var cacheLogger = sp.GetService<ILogger<FilePeerCache>>();
            peerCache = new FilePeerCache(peerCachePath, settings.MaxCachedPeers, cacheLogger);
        }

        // 创建统计存储
        var statsStorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".bravivex", "stats.db");
        var statsStore = new BraviVex.Storage.SqliteStatisticsStore(statsStorePath);
        // The statistics database is initialised synchronously before the adapter receives it.
        statsStore.InitializeAsync().GetAwaiter().GetResult();

        // 创建网络适配器
        var libp2pLogger = sp.GetService<ILogger<LibP2pNetworkAdapter>>();
        return new LibP2pNetworkAdapter(settings, peerCache, null, null, statsStore, libp2pLogger, null);
    });

    // Logged when the registration is made. The adapter itself is created later, when the host
    // first resolves INetworkAdapter.
    Log.Information("LibP2p network adapter initialized");

    // ===== Background Services =====

    builder.Services.AddHostedService<BraviVexService>();
    // Hosted services start in registration order, so BraviVexService starts before
    // StatusReporter.
    builder.Services.AddHostedService<StatusReporter>();

    var host = builder.Build();
    // Blocks until the host stops; after a clean return the finally block flushes the log and the
    // process returns 0.
    await host.RunAsync().ConfigureAwait(false);
}
catch (Exception ex)
{
    // Any exception from setup or from host startup ends here with exit code 1.
    Log.Fatal(ex, "Application terminated unexpectedly");
    return 1;
}
finally
{
    // Runs on every path, including the early return for a duplicate instance.
    await Log.CloseAndFlushAsync().ConfigureAwait(false);
}

return 0;
