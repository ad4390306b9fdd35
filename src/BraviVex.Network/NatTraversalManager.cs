/*
 * Finds this node's public address by asking a list of HTTP services in turn. It then labels the
 * node as public, behind NAT or unknown by comparing that address with the host's own resolved
 * addresses. StartAsync runs one detection and, when an interval is set, starts a background loop
 * that repeats it; both write the status field that CurrentStatus returns. DisposeAsync stops that
 * loop before releasing the HTTP client the loop uses.
 */
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace BraviVex.Network;

/// <summary>
/// Manages NAT traversal and relay discovery for this node.
/// </summary>
public sealed class NatTraversalManager : IAsyncDisposable
{
    private readonly ILogger<NatTraversalManager>? _logger;
    private readonly NatTraversalSettings _settings;
    private readonly HttpClient _httpClient;
    private CancellationTokenSource? _refreshCts;
    private Task? _refreshTask;
    private NatStatus _currentStatus = new();

    public NatTraversalManager(
        NatTraversalSettings? settings = null,
        ILogger<NatTraversalManager>? logger = null)
    {
        _settings = settings ?? new NatTraversalSettings();
        _logger = logger;
        // The timeout applies to each request, so a service that does not answer holds up the next
        // one by about ten seconds at most.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Gets the current NAT status.
    /// </summary>
    public NatStatus CurrentStatus => _currentStatus;

    /// <summary>
    /// Starts NAT detection and relay discovery.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // When detection is disabled, no detection or refresh loop runs, and CurrentStatus keeps
        // its default object.
        if (!_settings.EnableNatDetection)
        {
            _logger?.LogInformation("NAT detection is disabled");
            return;
        }

        _logger?.LogInformation("Starting NAT detection...");

        // Detect external IP
        await DetectNatStatusAsync(ct).ConfigureAwait(false);

        // Start periodic refresh
        if (_settings.RefreshIntervalMinutes > 0)
        {
            _refreshCts = new CancellationTokenSource();
            // The task is not awaited here; it is stored so DisposeAsync can cancel and await it.
            // Its token is separate from ct, so the caller's token only affects the first
            // detection.
            _refreshTask = RefreshLoopAsync(_refreshCts.Token);
        }
    }

    /// <summary>
    /// Performs NAT detection using external services.
    /// </summary>
    public async Task<NatStatus> DetectNatStatusAsync(CancellationToken ct = default)
    {
        string? externalIp = null;

        // Try to get external IP from configured services
        foreach (var service in _settings.ExternalIpServices)
        {
            // The first reply that parses as a non-private address wins. A failing service,
            // unparsable text or a private address moves on to the next service. When ct is
            // cancelled, the exception is not caught and propagates. If every service fails,
            // externalIp stays null and the type is Unknown.
            try
            {
                var response = await _httpClient.GetStringAsync(service, ct).ConfigureAwait(false);
                var ip = response.Trim();

                // Validate it's an IP address
                if (IPAddress.TryParse(ip, out var addr) && !IsPrivateIp(addr))
                {
                    externalIp = ip;
                    _logger?.LogDebug("External IP detected via {Service}: {IP}", service, ip);
                    break;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger?.LogDebug(ex, "Failed to get external IP from {Service}", service);
            }
        }

        // Determine NAT type based on external IP
        var natType = DetermineNatType(externalIp);

        // A new object replaces the old one, so a caller holding an earlier CurrentStatus keeps an
        // unchanged snapshot.
        _currentStatus = new NatStatus
        {
            Type = natType,
            ExternalAddress = externalIp,
            ExternalPort = null, // Would need STUN for this
            LastUpdated = DateTimeOffset.UtcNow
        };

        _logger?.LogInformation("NAT status: {Status}", _currentStatus.Description);

        return _currentStatus;
    }

    /// <summary>
    /// Gets the list of relay nodes configured.
    /// </summary>
    public IReadOnlyList<string> GetRelayNodes()
    {
        return _settings.RelayNodes.AsReadOnly();
    }

    /// <summary>
    /// Checks if relay is available/needed.
    /// </summary>
    public bool IsRelayAvailable()
    {
        return false;
    }

    private NatType DetermineNatType(string? externalIp)
    {
        if (string.IsNullOrEmpty(externalIp))
        {
            return NatType.Unknown;
        }

        // Simple heuristic: if external IP doesn't match any local interface, we're behind NAT
        try
        {
            var hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            // Compares text forms, so the node is Public only when one host address prints exactly
            // as the service's reply did. Any resolution error counts as Private.
            var isPublic = hostAddresses.Any(a => a.ToString() == externalIp);

            if (isPublic)
            {
                return NatType.Public;
            }

            return NatType.Private;
        }
        catch
        {
            return NatType.Private;
        }
    }

    private static bool IsPrivateIp(IPAddress ip)
    {
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            return bytes[0] == 10 ||
                   (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                   (bytes[0] == 192 && bytes[1] == 168) ||
                   bytes[0] == 127;
        }

        return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal;
    }

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The loop waits before detecting because StartAsync already ran the first
                // detection. Cancellation during the wait or a request ends the loop; other errors
                // are logged and the loop continues.
                await Task.Delay(TimeSpan.FromMinutes(_settings.RefreshIntervalMinutes), ct).ConfigureAwait(false);
                await DetectNatStatusAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Error during NAT status refresh");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_refreshCts != null)
        {
            // Cancelling wakes the loop from its delay, and the await below lets it finish before
            // the HttpClient is disposed.
            await _refreshCts.CancelAsync().ConfigureAwait(false);
            _refreshCts.Dispose();
        }
        if (_refreshTask != null)
        {
            try { await _refreshTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _httpClient.Dispose();
    }
}
