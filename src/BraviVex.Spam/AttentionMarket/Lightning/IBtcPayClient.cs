using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using static BraviVex.Spam.AttentionMarket.Lightning.BtcPayErrorType;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// Client for interacting with BTCPay Server REST API for Lightning invoice creation.
/// </summary>
public interface IBtcPayClient : IDisposable
{
    /// <summary>
    /// Creates a new Lightning invoice for the specified amount.
    /// </summary>
    /// <param name="amountSats">Amount in satoshis.</param>
    /// <param name="orderId">Optional order ID for tracking.</param>
    /// <param name="description">Optional description.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task returning the created invoice details.</returns>
    Task<BtcPayInvoice> CreateInvoiceAsync(ulong amountSats, string? orderId = null, string? description = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets invoice details by ID.
    /// </summary>
    /// <param name="invoiceId">The invoice ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task returning the invoice details.</returns>
    Task<BtcPayInvoice> GetInvoiceAsync(string invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the Lightning payment method details for an invoice.
    /// </summary>
    /// <param name="invoiceId">The invoice ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task returning the Lightning payment method details.</returns>
    Task<BtcPayPaymentMethod> GetLightningPaymentMethodAsync(string invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the payment preimage/secret for a paid invoice.
    /// </summary>
    /// <param name="invoiceId">The invoice ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task returning the preimage/secret, or null if not available.</returns>
    Task<byte[]?> GetPreimageAsync(string invoiceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tests connectivity to the BTCPay Server instance.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task indicating whether the connection is successful.</returns>
    Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Error categories for BTCPay Server operations.
/// </summary>
public enum BtcPayErrorType
{
    /// <summary>
    /// None marks a call that completed without error, so a result carrying it should not be
    /// treated as a failure.
    /// </summary>
    None,
    /// <summary>
    /// This value is for problems in local settings, such as the server address or API key, found
    /// before any request is made.
    /// </summary>
    InvalidConfiguration,
    NetworkError,
    /// <summary>
    /// Authentication failures are kept separate from network errors so that a bad key is not
    /// retried as if it were a transient fault.
    /// </summary>
    AuthenticationFailed,
    NotFound,
    ServerError,
    InvalidResponse,
    /// <summary>
    /// Timeout and RateLimited are the cases where retrying later may succeed, unlike configuration
    /// or authentication errors.
    /// </summary>
    Timeout,
    RateLimited
}
