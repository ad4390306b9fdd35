/*
 * Dispatches JSON protocol envelopes for a message store. ProcessMessageAsync deserializes the
 * envelope and routes its Type to a store, fetch or ack handler. That handler deserializes the
 * inner PayloadJson, calls the IStoreNode, and wraps the result in a response envelope carrying
 * the same CorrelationId. Unknown types, a null envelope and any exception yield null, meaning no
 * reply is sent. Separately, a background loop started by StartCleanupTask periodically asks the
 * store node to purge expired messages until DisposeAsync cancels it and waits for it to finish.
 */
namespace BraviVex.Network;

using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>
/// Handler for store node protocol requests.
/// Processes store, fetch, and acknowledge requests using the JSON-based protocol.
/// </summary>
public sealed class StoreNodeHandler : IAsyncDisposable
{
    /// <summary>
    /// Protocol ID for store node communication.
    /// </summary>
    public const string StoreTopic = "bravivex/store/v1";

    private readonly IStoreNode _storeNode;
    private readonly ILogger<StoreNodeHandler>? _logger;
    private readonly TimeSpan _cleanupInterval;
    /// <summary>
    /// Set once StartCleanupTask runs; it doubles as the started flag and is cancelled by
    /// DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _cleanupCts;
    private Task? _cleanupTask;
    private bool _isDisposed;

    /// <summary>
    /// Constructs a new store node handler.
    /// </summary>
    /// <param name="storeNode">The underlying store node implementation.</param>
    /// <param name="cleanupInterval">How often to run TTL cleanup. Default is 1 hour.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    public StoreNodeHandler(
        IStoreNode storeNode,
        TimeSpan? cleanupInterval = null,
        ILogger<StoreNodeHandler>? logger = null)
    {
        _storeNode = storeNode;
        // A null interval falls back to one hour, so the loop then sleeps 3600 seconds between
        // cleanup passes.
        _cleanupInterval = cleanupInterval ?? TimeSpan.FromHours(1);
        _logger = logger;
    }

    /// <summary>
    /// Starts the background cleanup task.
    /// </summary>
    public void StartCleanupTask()
    {
        // Repeated calls return early, so a single call site cannot start a second cleanup loop.
        if (_cleanupCts is not null) return;

        _cleanupCts = new CancellationTokenSource();
        // The task is stored rather than awaited so DisposeAsync can later wait for the loop to
        // exit.
        _cleanupTask = RunCleanupLoopAsync(_cleanupCts.Token);
        _logger?.LogInformation("Store node cleanup task started with interval {Interval}", _cleanupInterval);
    }

    /// <summary>
    /// Processes a store protocol message.
    /// </summary>
    /// <param name="envelopeJson">The JSON-encoded protocol envelope.</param>
    /// <returns>Response JSON if a response should be sent, or null if no response.</returns>
    public async Task<string?> ProcessMessageAsync(string envelopeJson)
    {
        try
        {
            // Malformed JSON throws JsonException, which lands in the catch below and also returns
            // null; a JSON literal null gives a null envelope instead.
            var envelope = JsonSerializer.Deserialize<StoreProtocolEnvelope>(envelopeJson);
            if (envelope is null)
            {
                _logger?.LogWarning("Failed to deserialize store protocol envelope");
                return null;
            }

            // Each handler echoes the request's CorrelationId so the caller can match the reply;
            // any other Type, including the response types themselves, produces no reply.
            return envelope.Type switch
            {
                StoreProtocolMessageType.Store => await HandleStoreAsync(envelope).ConfigureAwait(false),
                StoreProtocolMessageType.Fetch => await HandleFetchAsync(envelope).ConfigureAwait(false),
                StoreProtocolMessageType.Ack => await HandleAckAsync(envelope).ConfigureAwait(false),
                _ => null
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error processing store protocol message");
            return null;
        }
    }

    private async Task<string> HandleStoreAsync(StoreProtocolEnvelope envelope)
    {
        // The payload is JSON nested as a string inside the envelope, so it needs a second
        // deserialization; a JSON literal null here yields an error envelope rather than no reply.
        var request = JsonSerializer.Deserialize<StoreRequest>(envelope.PayloadJson);
        if (request is null)
            return CreateErrorResponse(envelope.CorrelationId, StoreProtocolMessageType.StoreResponse, "Invalid store request");

        var response = await _storeNode.StoreMessageAsync(request).ConfigureAwait(false);
        return JsonSerializer.Serialize(new StoreProtocolEnvelope
        {
            Type = StoreProtocolMessageType.StoreResponse,
            CorrelationId = envelope.CorrelationId,
            PayloadJson = JsonSerializer.Serialize(response)
        });
    }

    private async Task<string> HandleFetchAsync(StoreProtocolEnvelope envelope)
    {
        var request = JsonSerializer.Deserialize<FetchRequest>(envelope.PayloadJson);
        if (request is null)
            return CreateErrorResponse(envelope.CorrelationId, StoreProtocolMessageType.FetchResponse, "Invalid fetch request");

        var response = await _storeNode.FetchMessagesAsync(request).ConfigureAwait(false);
        return JsonSerializer.Serialize(new StoreProtocolEnvelope
        {
            Type = StoreProtocolMessageType.FetchResponse,
            CorrelationId = envelope.CorrelationId,
            PayloadJson = JsonSerializer.Serialize(response)
        });
    }

    private async Task<string> HandleAckAsync(StoreProtocolEnvelope envelope)
    {
        var request = JsonSerializer.Deserialize<AckRequest>(envelope.PayloadJson);
        if (request is null)
            return CreateErrorResponse(envelope.CorrelationId, StoreProtocolMessageType.AckResponse, "Invalid ack request");

        var response = await _storeNode.AcknowledgeMessagesAsync(request).ConfigureAwait(false);
        return JsonSerializer.Serialize(new StoreProtocolEnvelope
        {
            Type = StoreProtocolMessageType.AckResponse,
            CorrelationId = envelope.CorrelationId,
            PayloadJson = JsonSerializer.Serialize(response)
        });
    }

    /// <summary>
    /// Builds a failure reply shaped like the normal response for that type. For example,
    /// FetchResponse has no Success flag, so only Error is set and Messages stays empty. Any other
    /// type gets an empty JSON object as payload.
    /// </summary>
    private static string CreateErrorResponse(Guid correlationId, StoreProtocolMessageType responseType, string error)
    {
        var payloadJson = responseType switch
        {
            StoreProtocolMessageType.StoreResponse => JsonSerializer.Serialize(new StoreResponse { Success = false, Error = error }),
            StoreProtocolMessageType.FetchResponse => JsonSerializer.Serialize(new FetchResponse { Error = error }),
            StoreProtocolMessageType.AckResponse => JsonSerializer.Serialize(new AckResponse { Success = false, Error = error }),
            _ => "{}"
        };

        return JsonSerializer.Serialize(new StoreProtocolEnvelope
        {
            Type = responseType,
            CorrelationId = correlationId,
            PayloadJson = payloadJson
        });
    }

    private async Task RunCleanupLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The wait comes before the first cleanup, so nothing is purged until one full
                // interval after start. Cancelling during the wait throws
                // OperationCanceledException, which breaks out of the loop.
                await Task.Delay(_cleanupInterval, ct).ConfigureAwait(false);
                // The token is passed through so a cleanup pass in progress can also observe
                // cancellation during disposal.
                var removed = await _storeNode.CleanupExpiredAsync(ct).ConfigureAwait(false);
                if (removed > 0)
                    _logger?.LogInformation("Cleaned up {Count} expired messages", removed);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other failures are logged and the loop goes on to the next interval instead of
                // ending cleanup for the handler's lifetime.
                _logger?.LogError(ex, "Error during cleanup");
            }
        }
    }

    /// <summary>
    /// Disposes the handler and stops the cleanup task.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The flag makes a second DisposeAsync call a no-op.
        if (_isDisposed) return;
        _isDisposed = true;

        _cleanupCts?.Cancel();
        if (_cleanupTask is not null)
        {
            // Waiting here means no cleanup call is still using the token when the token source is
            // disposed below.
            try { await _cleanupTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        _cleanupCts?.Dispose();
    }
}
