/*
 * Writes a snapshot of the network adapter's status to status.json in the user's profile every
 * five seconds until the host stops. Each pass queries the adapter, serializes a fixed set of
 * fields as indented JSON and overwrites the file. Errors are logged and the next pass tries
 * again.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BraviVex.Network;

namespace BraviVex.Service;

/// <summary>
/// Periodically writes a status.json file with DHT and network metrics for CLI diagnostics.
/// </summary>
public sealed class StatusReporter : BackgroundService
{
    private readonly INetworkAdapter _network;
    private readonly ILogger<StatusReporter> _logger;
    private readonly string _statusPath;

    public StatusReporter(INetworkAdapter network, ILogger<StatusReporter> logger)
    {
        _network = network;
        _logger = logger;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The path is fixed at construction from the user profile folder and does not change while
        // the service runs.
        _statusPath = Path.Combine(home, ".bravivex", "status.json");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Creates ~/.bravivex once before the loop; File.WriteAllTextAsync does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(_statusPath)!);
        var jsonOpts = new JsonSerializerOptions { WriteIndented = true };

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var status = await _network.GetStatusAsync(stoppingToken).ConfigureAwait(false);
                var json = JsonSerializer.Serialize(new
                {
                    peerCount = status.PeerCount,
                    messagesReceived = status.MessagesReceived,
                    messagesSent = status.MessagesSent,
                    isConnected = status.IsConnected,
                    pendingMessages = status.PendingMessages,
                    statusMessage = status.StatusMessage,
                    peerAddresses = status.ConnectedPeerAddresses ?? Array.Empty<string>(),
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                }, jsonOpts);
                await File.WriteAllTextAsync(_statusPath, json, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any failure other than cancellation is logged only at Debug level, and the loop
                // moves on to the delay and the next attempt.
                _logger.LogDebug(ex, "Status reporter error");
            }

            // Cancellation during the delay also ends the loop through the break, not only the
            // check at the top of the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
