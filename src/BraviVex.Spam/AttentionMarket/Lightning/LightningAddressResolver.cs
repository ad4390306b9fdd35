/*
 * Turns a user@domain Lightning address into a payable BOLT11 invoice. Parse validates and
 * lower-cases the address, and ResolveAsync fetches the LNURL-pay metadata from the domain's
 * well-known path. GetInvoiceAsync checks the amount against that metadata, then calls the
 * callback with the amount and an optional trimmed comment. Both requests go through GetJsonAsync,
 * which returns a failure kind instead of throwing, and each public method maps those kinds onto
 * its own exception type. One HttpClient with a 30 s timeout serves all requests until Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// Username and domain of a Lightning address (user@domain).
/// </summary>
public sealed record LightningAddressComponents(string Username, string Domain);

/// <summary>
/// A failed Lightning address resolution and its error category.
/// </summary>
public sealed class LightningAddressException(LightningAddressErrorType errorType, string message, Exception? inner = null) : Exception(message, inner)
{
    public LightningAddressErrorType ErrorType { get; } = errorType;
}

/// <summary>
/// A failed LNURL-pay invoice request and its error category.
/// </summary>
public sealed class LnurlInvoiceException(LnurlInvoiceErrorType errorType, string message, Exception? inner = null) : Exception(message, inner)
{
    public LnurlInvoiceErrorType ErrorType { get; } = errorType;
}

/// <summary>
/// Resolves Lightning addresses over LNURL-pay: GET https://{domain}/.well-known/lnurlp/{username}
/// gives the pay metadata, and GET {callback}?amount={msats} gives a BOLT11 invoice.
/// </summary>
public sealed partial class LightningAddressResolver : ILightningAddressResolver, IDisposable
{
    /// <summary>
    /// Shared by all requests. Its 30 s timeout appears as a TaskCanceledException that
    /// GetJsonAsync reports as Timeout.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    [GeneratedRegex(@"^[a-z0-9._+-]+@[a-z0-9.-]+(:[0-9]{1,5})?$", RegexOptions.IgnoreCase)]
    private static partial Regex LightningAddressRegex();

    public bool IsValidFormat(string lightningAddress) =>
        !string.IsNullOrWhiteSpace(lightningAddress) && LightningAddressRegex().IsMatch(lightningAddress.Trim());

    public LightningAddressComponents Parse(string lightningAddress)
    {
        if (!IsValidFormat(lightningAddress))
            throw new LightningAddressException(LightningAddressErrorType.InvalidFormat, $"Not a Lightning address: {lightningAddress}");
        var parts = lightningAddress.Trim().Split('@');
        return new LightningAddressComponents(parts[0].ToLowerInvariant(), parts[1].ToLowerInvariant());
    }

    public async Task<LnurlPayMetadata> ResolveAsync(string lightningAddress, CancellationToken cancellationToken = default)
    {
        var (username, domain) = Parse(lightningAddress);
        // Always HTTPS. The domain keeps any port, and the username is escaped as a path segment.
        var (metadata, error) = await GetJsonAsync<LnurlPayMetadata>(
            $"https://{domain}/.well-known/lnurlp/{Uri.EscapeDataString(username)}", cancellationToken).ConfigureAwait(false);

        if (error != null)
        {
            // The Endpoint and Http kinds both reach EndpointError through the default arm.
            throw new LightningAddressException(error.Value.Kind switch
            {
                FailureKind.Network => LightningAddressErrorType.NetworkError,
                FailureKind.Timeout => LightningAddressErrorType.Timeout,
                FailureKind.RateLimited => LightningAddressErrorType.RateLimited,
                FailureKind.Unreadable => LightningAddressErrorType.InvalidResponse,
                _ => LightningAddressErrorType.EndpointError
            }, $"{lightningAddress}: {error.Value.Message}");
        }

        // The value is non-null here because GetJsonAsync returns a value whenever it returns no
        // error; IsValid then checks its content.
        if (!metadata!.IsValid)
            throw new LightningAddressException(LightningAddressErrorType.InvalidResponse, $"{lightningAddress}: not a valid LNURL-pay answer");
        return metadata;
    }

    public async Task<LnurlPayInvoice> GetInvoiceAsync(string lightningAddress, long amountMsats, string? comment = null, CancellationToken cancellationToken = default)
    {
        LnurlPayMetadata metadata;
        try
        {
            metadata = await ResolveAsync(lightningAddress, cancellationToken).ConfigureAwait(false);
        }
        catch (LightningAddressException ex)
        {
            // Resolution errors are rewrapped, so callers of this method see only
            // LnurlInvoiceException, with the original kept as the inner exception.
            throw new LnurlInvoiceException(LnurlInvoiceErrorType.ResolutionFailed, ex.Message, ex);
        }

        // Amounts must be whole sats. For example, 21000 msats is checked as 21 sats against
        // IsAmountAllowed, while 21500 msats is rejected before any request is made.
        if (amountMsats % 1000 != 0 || !metadata.IsAmountAllowed((ulong)(amountMsats / 1000)))
            throw new LnurlInvoiceException(LnurlInvoiceErrorType.AmountOutOfRange,
                $"{amountMsats} msats is outside {metadata.MinSendable}-{metadata.MaxSendable} msats");

        // Appends with & when the callback already has a query string; for example, cb?x=1 becomes
        // cb?x=1&amount=21000.
        var url = $"{metadata.Callback}{(metadata.Callback.Contains('?') ? '&' : '?')}amount={amountMsats}";
        // The comment is sent only when the service allows one, and it is cut to CommentAllowed
        // characters before escaping. For example, a 300-character comment with CommentAllowed 255
        // sends the first 255 characters.
        if (!string.IsNullOrEmpty(comment) && metadata.CommentAllowed > 0)
            url += "&comment=" + Uri.EscapeDataString(comment.Length > metadata.CommentAllowed ? comment[..metadata.CommentAllowed] : comment);

        var (invoice, error) = await GetJsonAsync<LnurlPayInvoice>(url, cancellationToken).ConfigureAwait(false);
        if (error != null)
        {
            // Here RateLimited and Http fall to RequestFailed through the default arm.
            throw new LnurlInvoiceException(error.Value.Kind switch
            {
                FailureKind.Network => LnurlInvoiceErrorType.NetworkError,
                FailureKind.Timeout => LnurlInvoiceErrorType.Timeout,
                FailureKind.Unreadable => LnurlInvoiceErrorType.InvalidResponse,
                FailureKind.Endpoint => LnurlInvoiceErrorType.EndpointError,
                _ => LnurlInvoiceErrorType.RequestFailed
            }, $"{lightningAddress}: {error.Value.Message}");
        }

        // A readable answer that holds no payment request is still a failure.
        if (string.IsNullOrEmpty(invoice!.PaymentRequest))
            throw new LnurlInvoiceException(LnurlInvoiceErrorType.InvalidResponse, $"{lightningAddress}: the answer holds no invoice");
        return invoice;
    }

    private enum FailureKind { Network, Timeout, RateLimited, Http, Endpoint, Unreadable }

    /// <summary>
    /// GETs a JSON answer; an LNURL {"status":"ERROR","reason":...} answer is an endpoint failure.
    /// </summary>
    private async Task<(T? Value, (FailureKind Kind, string Message)? Error)> GetJsonAsync<T>(string url, CancellationToken cancellationToken)
    {
        try
        {
            // A timeout while the caller's token is live becomes Timeout, and HttpRequestException
            // becomes Network. Caller cancellation propagates.
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The LNURL error shape is checked before the status code, so a 4xx or 5xx answer with
            // an ERROR body reports its reason as Endpoint, not Http.
            var lnurlError = TryRead<LnurlError>(body);
            if (lnurlError is { IsError: true })
                return (default, (FailureKind.Endpoint, lnurlError.Reason));
            // 429 is reported separately, before the general non-success case.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return (default, (FailureKind.RateLimited, "rate limited"));
            if (!response.IsSuccessStatusCode)
                return (default, (FailureKind.Http, $"HTTP {(int)response.StatusCode}"));
            // A success body that fails to parse, or parses to null, is Unreadable.
            return TryRead<T>(body) is { } value ? (value, null) : (default, (FailureKind.Unreadable, "unreadable answer"));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (default, (FailureKind.Timeout, "no answer in time"));
        }
        catch (HttpRequestException ex)
        {
            return (default, (FailureKind.Network, ex.Message));
        }
    }

    /// <summary>
    /// Uses the default case-sensitive serializer options and turns JsonException into default, so
    /// malformed input yields null instead of throwing.
    /// </summary>
    private static T? TryRead<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public void Dispose() => _http.Dispose();
}
