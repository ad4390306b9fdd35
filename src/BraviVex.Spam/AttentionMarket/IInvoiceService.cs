using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVex.Spam.AttentionMarket
{
    /// <summary>
    /// Interface for Lightning invoice generation and payment verification services.
    /// </summary>
    public interface IInvoiceService
    {
        /// <summary>
        /// Generates a Lightning invoice for the specified amount.
        /// </summary>
        /// <param name="amountSats">Amount in satoshis to request.</param>
        /// <param name="memo">Optional memo/description for the invoice.</param>
        /// <param name="recipientLightningAddress">Optional Lightning address to send payments to. If null, uses default receiving address.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task returning the Lightning invoice details.</returns>
        Task<LightningInvoice> GenerateInvoiceAsync(ulong amountSats, string? memo = null, string? recipientLightningAddress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Checks the payment status of an invoice by payment hash.
        /// </summary>
        /// <param name="paymentHash">Payment hash to check.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task returning the invoice status.</returns>
        Task<InvoiceStatus> CheckPaymentStatusAsync(byte[] paymentHash, CancellationToken cancellationToken = default);

        /// <summary>
        /// Waits for payment confirmation for an invoice.
        /// </summary>
        /// <param name="paymentHash">Payment hash to wait for.</param>
        /// <param name="timeout">Maximum time to wait for payment.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task returning the payment confirmation result.</returns>
        Task<PaymentResult> WaitForPaymentAsync(byte[] paymentHash, TimeSpan timeout, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Status of a Lightning invoice.
    /// </summary>
    public enum InvoiceStatus
    {
        /// <summary>Invoice created, awaiting payment.</summary>
        Pending,
        /// <summary>Payment received and confirmed.</summary>
        Paid,
        /// <summary>Invoice expired without payment.</summary>
        Expired,
        /// <summary>Invoice cancelled.</summary>
        Cancelled,
        /// <summary>Invoice status unknown or lookup failed.</summary>
        Unknown
    }

    /// <summary>
    /// Interface for validating attention payments.
    /// </summary>
    public interface IPaymentVerifier
    {
        /// <summary>
        /// Verifies that a payment proof satisfies the attention requirement.
        /// </summary>
        /// <param name="proof">Payment proof containing invoice info and optional preimage.</param>
        /// <param name="recipientKeyHash">20-byte recipient key hash.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task returning the verification result.</returns>
        Task<PaymentVerificationResult> VerifyAsync(PaymentProof proof, byte[] recipientKeyHash, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the current pricing information for a recipient.
        /// </summary>
        /// <param name="recipientKeyHash">20-byte recipient key hash.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task returning the attention pricing.</returns>
        Task<AttentionPricing> GetPricingAsync(byte[] recipientKeyHash, CancellationToken cancellationToken = default);
    }
}
