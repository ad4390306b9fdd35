/*
 * Talks to one BTCPay Server store through the Greenfield REST API. Invoice creation, invoice
 * lookup, the Lightning payment method with its preimage, and a connectivity check all go through
 * SendAsync. SendAsync refuses to send unless the client is enabled and has a base URL, API key
 * and store id. It maps transport failures, non-success status codes and unreadable JSON onto
 * BtcPayException with a BtcPayErrorType. The HttpClient is built once in the constructor with the
 * base address and token header, and Dispose releases it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// A failed BTCPay Server operation and its error category.
/// </summary>
public sealed class BtcPayException(BtcPayErrorType errorType, string message, Exception? inner = null) : Exception(message, inner)
{
    public BtcPayErrorType ErrorType { get; } = errorType;
}

/// <summary>
/// BTCPay Server Greenfield API v1 client, authenticated with "Authorization: token &lt;ApiKey&gt;".
/// </summary>
public sealed class BtcPayClient : IBtcPayClient
{
    // Greenfield sends amounts as strings; the web defaults read numbers from strings.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly BtcPaySettings _settings;
    private readonly HttpClient _http;

    public BtcPayClient(BtcPaySettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // The 30 s timeout surfaces as a TaskCanceledException, which SendAsync turns into a
        // Timeout error.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The trailing slash makes relative paths append to the server path instead of replacing
        // its last segment, so a server URL ending in /btcpay keeps that segment. An invalid URL
        // leaves BaseAddress null, which SendAsync reports as InvalidConfiguration.
        if (Uri.TryCreate(settings.ServerUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress))
            _http.BaseAddress = baseAddress;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("token", settings.ApiKey);
    }

    /// <summary>
    /// The store id is escaped, so a value containing / or ? stays a single path segment.
    /// </summary>
    private string StorePath => $"api/v1/stores/{Uri.EscapeDataString(_settings.StoreId)}";

    /// <summary>
    /// The amount is sent as a number of sats. With UseLightning the checkout is limited to BTC-LN;
    /// otherwise PaymentMethods is null.
    /// </summary>
    public Task<BtcPayInvoice> CreateInvoiceAsync(ulong amountSats, string? orderId = null, string? description = null, CancellationToken cancellationToken = default) =>
        SendAsync<BtcPayInvoice>(HttpMethod.Post, $"{StorePath}/invoices", new BtcPayCreateInvoiceRequest
        {
            Amount = amountSats,
            Metadata = new BtcPayInvoiceMetadata { OrderId = orderId, ItemDescription = description },
            Checkout = new BtcPayCheckoutOptions
            {
                ExpirationMinutes = _settings.InvoiceExpiryMinutes,
                PaymentMethods = _settings.UseLightning ? ["BTC-LN"] : null
            }
        }, cancellationToken);

    public Task<BtcPayInvoice> GetInvoiceAsync(string invoiceId, CancellationToken cancellationToken = default) =>
        SendAsync<BtcPayInvoice>(HttpMethod.Get, $"{StorePath}/invoices/{Uri.EscapeDataString(invoiceId)}", null, cancellationToken);

    public async Task<BtcPayPaymentMethod> GetLightningPaymentMethodAsync(string invoiceId, CancellationToken cancellationToken = default)
    {
        var methods = await SendAsync<BtcPayPaymentMethod[]>(HttpMethod.Get,
            $"{StorePath}/invoices/{Uri.EscapeDataString(invoiceId)}/payment-methods", null, cancellationToken).ConfigureAwait(false);
        // The first method whose id contains LN or Lightning, in any letter case, is used. An
        // invoice without such a method throws NotFound instead of returning null.
        return methods.FirstOrDefault(m => m.PaymentMethodId.Contains("LN", StringComparison.OrdinalIgnoreCase)
                                           || m.PaymentMethodId.Contains("Lightning", StringComparison.OrdinalIgnoreCase))
            ?? throw new BtcPayException(BtcPayErrorType.NotFound, $"Invoice {invoiceId} has no Lightning payment method");
    }

    /// <summary>
    /// The preimage from the Lightning payment method's details, or null before it is paid.
    /// </summary>
    public async Task<byte[]?> GetPreimageAsync(string invoiceId, CancellationToken cancellationToken = default)
    {
        var method = await GetLightningPaymentMethodAsync(invoiceId, cancellationToken).ConfigureAwait(false);
        // The preimage is decoded only when AdditionalData holds a non-empty JSON string under
        // "preimage". A string that is not hex makes Convert.FromHexString throw FormatException,
        // and errors from the payment-method lookup propagate.
        return method.AdditionalData?.GetValueOrDefault("preimage") is { ValueKind: JsonValueKind.String } preimage
            && preimage.GetString() is { Length: > 0 } hex ? Convert.FromHexString(hex) : null;
    }

    /// <summary>
    /// Reads the store; true when the server answers and accepts the API key.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Reads the store as a raw JsonElement, so any JSON answer counts as success. Only
            // BtcPayException turns into false, so caller cancellation still throws.
            await SendAsync<JsonElement>(HttpMethod.Get, StorePath, null, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (BtcPayException)
        {
            return false;
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Checked on every call, so a disabled or incomplete configuration fails each request with
        // InvalidConfiguration before any network traffic.
        if (!_settings.Enabled || _http.BaseAddress == null || string.IsNullOrWhiteSpace(_settings.ApiKey) || string.IsNullOrWhiteSpace(_settings.StoreId))
            throw new BtcPayException(BtcPayErrorType.InvalidConfiguration, "BTCPay is not enabled or not configured");

        using var request = new HttpRequestMessage(method, path);
        // The body is serialised with the same web options that are used for reading the answer.
        if (body != null)
            request.Content = JsonContent.Create(body, options: JsonOptions);

        HttpResponseMessage response;
        try
        {
            // A TaskCanceledException while the caller's token is not cancelled comes from the
            // HttpClient timeout and becomes Timeout. Cancellation by the caller propagates
            // unchanged.
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new BtcPayException(BtcPayErrorType.Timeout, "BTCPay Server did not answer in time", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new BtcPayException(BtcPayErrorType.NetworkError, $"Cannot reach BTCPay Server: {ex.Message}", ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Status mapping: 401 and 403 become AuthenticationFailed, 404 NotFound, 429
                // RateLimited, and 500 or above ServerError. Any other failure, such as 400,
                // becomes InvalidResponse.
                var errorType = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => BtcPayErrorType.AuthenticationFailed,
                    HttpStatusCode.NotFound => BtcPayErrorType.NotFound,
                    HttpStatusCode.TooManyRequests => BtcPayErrorType.RateLimited,
                    >= HttpStatusCode.InternalServerError => BtcPayErrorType.ServerError,
                    _ => BtcPayErrorType.InvalidResponse
                };
                throw new BtcPayException(errorType, $"BTCPay Server answered {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            try
            {
                // A JSON null body deserialises to null and is reported as InvalidResponse.
                return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                    ?? throw new BtcPayException(BtcPayErrorType.InvalidResponse, "BTCPay Server sent an empty answer");
            }
            catch (JsonException ex)
            {
                throw new BtcPayException(BtcPayErrorType.InvalidResponse, "BTCPay Server sent an unreadable answer", ex);
            }
        }
    }

    public void Dispose() => _http.Dispose();
}
