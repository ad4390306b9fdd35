using System.Text.Json;
using static BraviVex.Spam.AttentionMarket.Lightning.LightningAddressErrorType;
using System.Net.Http.Json;
using static BraviVex.Spam.AttentionMarket.Lightning.LnurlInvoiceErrorType;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// Interface for resolving Lightning addresses to LNURL-pay endpoints.
/// </summary>
public interface ILightningAddressResolver
{
    /// <summary>
    /// Resolves a Lightning address to LNURL-pay metadata.
    /// </summary>
    /// <param name="lightningAddress">Lightning address in format "user@domain.com".</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task returning the LNURL-pay metadata.</returns>
    Task<LnurlPayMetadata> ResolveAsync(string lightningAddress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an invoice from a Lightning address recipient.
    /// </summary>
    /// <param name="lightningAddress">Lightning address to pay.</param>
    /// <param name="amountMsats">Amount in millisatoshis.</param>
    /// <param name="comment">Optional comment for the payment.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task returning the LNURL invoice details.</returns>
    Task<LnurlPayInvoice> GetInvoiceAsync(string lightningAddress, long amountMsats, string? comment = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates if a string is a valid Lightning address format.
    /// </summary>
    /// <param name="lightningAddress">Lightning address to validate.</param>
    /// <returns>True if the format is valid.</returns>
    bool IsValidFormat(string lightningAddress);

    /// <summary>
    /// Parses a Lightning address into username and domain components.
    /// </summary>
    /// <param name="lightningAddress">Lightning address to parse.</param>
    /// <returns>Username and domain components.</returns>
    LightningAddressComponents Parse(string lightningAddress);
}

/// <summary>
/// Errors from resolving an address are kept apart from invoice request errors, because an invoice
/// request can fail after resolution has already succeeded.
/// </summary>
public enum LightningAddressErrorType {
    None,
    InvalidFormat,
    NetworkError,
    /// <summary>
    /// EndpointError covers a reachable endpoint that returned an error, while InvalidResponse
    /// covers a body that could not be understood.
    /// </summary>
    EndpointError,
    InvalidResponse,
    Timeout,
    RateLimited
}

/// <summary>
/// Invoice requests have their own error set because they add failure steps that come after address
/// resolution.
/// </summary>
public enum LnurlInvoiceErrorType {
    None,
    ResolutionFailed,
    /// <summary>
    /// AmountOutOfRange is for amounts rejected against the resolved minimum and maximum sendable
    /// values, before the callback is requested.
    /// </summary>
    AmountOutOfRange,
    RequestFailed,
    EndpointError,
    InvalidResponse,
    NetworkError,
    Timeout
}
