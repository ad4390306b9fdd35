using BraviVex.Storage;

namespace BraviVex.Spam.AttentionMarket;

/// <summary>
/// Service for recording Lightning payments to the payment store.
/// Provides a unified interface for recording payments from various sources.
/// </summary>
public sealed class PaymentRecordingService : IAsyncDisposable
{
    /// <summary>
    /// The service takes ownership of the store and disposes it in DisposeAsync, so callers should
    /// not share one store across instances they dispose separately.
    /// </summary>
    private readonly IPaymentStore _paymentStore;
    /// <summary>
    /// This flag is set only after the store has been disposed, so if that call throws, a later
    /// DisposeAsync retries it.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates a new payment recording service.
    /// </summary>
    /// <param name="paymentStore">The payment store to record payments to.</param>
    public PaymentRecordingService(IPaymentStore paymentStore)
    {
        // A null store is rejected here so every later method can call the store without a null
        // check.
        _paymentStore = paymentStore ?? throw new ArgumentNullException(nameof(paymentStore));
    }

    /// <summary>
    /// Records a sent payment.
    /// </summary>
    /// <param name="amountSats">Amount in satoshis.</param>
    /// <param name="recipientAddress">Recipient's address.</param>
    /// <param name="recipientName">Optional recipient's name.</param>
    /// <param name="backend">Payment backend used.</param>
    /// <param name="paymentHash">Payment hash (hex encoded).</param>
    /// <param name="paymentRequest">BOLT11 payment request.</param>
    /// <param name="messageId">Optional associated message ID.</param>
    /// <param name="memo">Optional payment memo.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The recorded payment ID.</returns>
    public async Task<Guid> RecordSentPaymentAsync(
        long amountSats,
        string recipientAddress,
        string? recipientName,
        PaymentBackend backend,
        string paymentHash,
        string paymentRequest,
        Guid? messageId = null,
        string? memo = null,
        CancellationToken ct = default)
    {
        // A sent payment always starts as Pending and moves on only through the Mark methods.
        var record = new PaymentRecord
        {
            Direction = PaymentDirection.Sent,
            Status = PaymentStatus.Pending,
            AmountSats = amountSats,
            CounterpartyAddress = recipientAddress,
            CounterpartyName = recipientName,
            PaymentHash = paymentHash,
            PaymentRequest = paymentRequest,
            MessageId = messageId,
            Backend = backend,
            Memo = memo
        };

        // The returned id comes from the store, not from this record, and it is the key that the
        // Mark methods expect.
        return await _paymentStore.StorePaymentAsync(record, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a received payment.
    /// </summary>
    /// <param name="amountSats">Amount in satoshis.</param>
    /// <param name="senderAddress">Sender's address.</param>
    /// <param name="senderName">Optional sender's name.</param>
    /// <param name="backend">Payment backend used.</param>
    /// <param name="paymentHash">Payment hash (hex encoded).</param>
    /// <param name="paymentRequest">BOLT11 payment request.</param>
    /// <param name="messageId">Optional associated message ID.</param>
    /// <param name="memo">Optional payment memo.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The recorded payment ID.</returns>
    public async Task<Guid> RecordReceivedPaymentAsync(
        long amountSats,
        string senderAddress,
        string? senderName,
        PaymentBackend backend,
        string paymentHash,
        string paymentRequest,
        Guid? messageId = null,
        string? memo = null,
        CancellationToken ct = default)
    {
        // A received payment mirrors the sent case, with the sender stored as the counterparty and
        // the status starting as Pending.
        var record = new PaymentRecord
        {
            Direction = PaymentDirection.Received,
            Status = PaymentStatus.Pending,
            AmountSats = amountSats,
            CounterpartyAddress = senderAddress,
            CounterpartyName = senderName,
            PaymentHash = paymentHash,
            PaymentRequest = paymentRequest,
            MessageId = messageId,
            Backend = backend,
            Memo = memo
        };

        // Any failure in the store passes through unchanged, because nothing here catches
        // exceptions.
        return await _paymentStore.StorePaymentAsync(record, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates a payment status to settled.
    /// </summary>
    /// <param name="paymentId">The payment ID.</param>
    /// <param name="preimage">Optional payment preimage.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task MarkPaymentSettledAsync(Guid paymentId, string? preimage = null, CancellationToken ct = default)
    {
        // The settlement time is the current UTC time at update, not the time the payment settled
        // on the network.
        await _paymentStore.UpdatePaymentStatusAsync(
            paymentId,
            PaymentStatus.Settled,
            DateTime.UtcNow,
            preimage,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates a payment status to settled by payment hash.
    /// </summary>
    /// <param name="paymentHash">The payment hash (hex encoded).</param>
    /// <param name="preimage">Optional payment preimage.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task MarkPaymentSettledByHashAsync(string paymentHash, string? preimage = null, CancellationToken ct = default)
    {
        // Lookup goes by hash because a payment notification may carry only the hash, without the
        // stored id.
        var payment = await _paymentStore.GetPaymentByHashAsync(paymentHash, ct).ConfigureAwait(false);
        // An unknown hash is ignored quietly, so callers get no signal that nothing was updated.
        if (payment != null)
        {
            // This goes through the id-based path so that settlement by hash and by id write the
            // same status and timestamp.
            await MarkPaymentSettledAsync(payment.Id, preimage, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Updates a payment status to failed.
    /// </summary>
    /// <param name="paymentId">The payment ID.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task MarkPaymentFailedAsync(Guid paymentId, CancellationToken ct = default)
    {
        // A null timestamp and a null preimage are passed, so a failed payment gets no settlement
        // time or preimage.
        await _paymentStore.UpdatePaymentStatusAsync(paymentId, PaymentStatus.Failed, null, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates a payment status to cancelled.
    /// </summary>
    /// <param name="paymentId">The payment ID.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task MarkPaymentCancelledAsync(Guid paymentId, CancellationToken ct = default)
    {
        // A cancelled payment is stored the same way as a failed one, differing only in the status
        // value.
        await _paymentStore.UpdatePaymentStatusAsync(paymentId, PaymentStatus.Cancelled, null, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the service and releases resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A second call returns early, so the store is disposed at most once after a successful
        // dispose.
        if (_disposed)
            return;

        await _paymentStore.DisposeAsync().ConfigureAwait(false);
        _disposed = true;
    }
}
