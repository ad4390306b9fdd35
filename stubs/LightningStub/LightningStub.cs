// Stand-in for the outside Lightning services the attention market talks to (none can be had
// here): Lightning-address LNURL-pay for the users it is given, and the BTCPay Server Greenfield
// calls BtcPayClient makes. It serves HTTPS on 127.0.0.1 with the self-signed localhost
// certificate beside it (trusted by pointing SSL_CERT_FILE at localhost.pem). Invoices it issues
// stay unpaid; only a test's own call (MarkPaid) settles a BTCPay invoice.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LightningStub;

/// <summary>
/// Answers LNURL-pay lookups and callbacks for the listed users and a few Greenfield store and
/// invoice routes. Each invoice gets a fresh random preimage, whose SHA-256 is the invoice's
/// payment hash, and PreimageFor later hands that preimage back.
/// </summary>
public sealed class LightningServer : IAsyncDisposable
{
    private const long MinSendableMsats = 1_000, MaxSendableMsats = 100_000_000;
    private readonly WebApplication _app;
    private readonly HashSet<string> _users;
    private readonly string _apiKey, _storeId;
    private readonly ConcurrentDictionary<string, byte[]> _preimagesByHash = new();
    private readonly ConcurrentDictionary<string, Invoice> _invoices = new();

    private sealed record Invoice(string Id, long AmountSats, string Bolt11, string PaymentHash, string Preimage, long CreatedTime, long ExpirationTime)
    {
        public bool Paid { get; set; }
    }

    public LightningServer(int port, IEnumerable<string> users, string apiKey, string storeId)
    {
        _users = users.Select(u => u.ToLowerInvariant()).ToHashSet();
        (_apiKey, _storeId, Port) = (apiKey, storeId, port);
        var directory = AppContext.BaseDirectory;
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(directory, "localhost.pem"), Path.Combine(directory, "localhost.key"));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        _app = builder.Build();

        _app.MapGet("/.well-known/lnurlp/{user}", (string user) => _users.Contains(user.ToLowerInvariant())
            ? Results.Json(new
            {
                tag = "payRequest", callback = $"https://localhost:{Port}/lnurlp/{user}/callback",
                minSendable = MinSendableMsats, maxSendable = MaxSendableMsats, metadata = Metadata(user), commentAllowed = 140
            })
            : LnurlError(StatusCodes.Status404NotFound, $"Unknown user {user}"));
        _app.MapGet("/lnurlp/{user}/callback", (string user, long amount) =>
        {
            if (!_users.Contains(user.ToLowerInvariant()))
                return LnurlError(StatusCodes.Status404NotFound, $"Unknown user {user}");
            if (amount < MinSendableMsats || amount > MaxSendableMsats)
                return LnurlError(StatusCodes.Status400BadRequest, "Amount out of range");
            var (bolt11, _, _) = Issue(amount, SHA256.HashData(Encoding.UTF8.GetBytes(Metadata(user))));
            return Results.Json(new { pr = bolt11, routes = Array.Empty<string>() });
        });

        var store = _app.MapGroup("/api/v1/stores/{storeId}").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization != $"token {_apiKey}" ? Results.Unauthorized()
            : (string?)context.HttpContext.GetRouteValue("storeId") != _storeId ? Results.NotFound()
            : await next(context));
        store.MapGet("", () => Results.Json(new { id = _storeId, name = "Stand-in store" }));
        store.MapPost("/invoices", async (HttpRequest request) =>
        {
            var body = await JsonDocument.ParseAsync(request.Body);
            // Only whole numbers parse here, and any currency in the request is ignored, so the
            // amount is always read as sats. BTCPay itself takes a decimal amount in the currency
            // the request names.
            var amountSats = long.Parse(body.RootElement.GetProperty("amount").ToString());
            var expiryMinutes = body.RootElement.TryGetProperty("checkout", out var checkout)
                && checkout.TryGetProperty("expirationMinutes", out var minutes) && minutes.ValueKind == JsonValueKind.Number ? minutes.GetInt32() : 15;
            var (bolt11, hash, preimage) = Issue(amountSats * 1000, SHA256.HashData(Encoding.UTF8.GetBytes("BTCPay invoice")));
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var invoice = new Invoice(Guid.NewGuid().ToString("N")[..22], amountSats, bolt11, hash, preimage, now, now + expiryMinutes * 60);
            _invoices[invoice.Id] = invoice;
            return Results.Json(InvoiceJson(invoice));
        });
        store.MapGet("/invoices/{id}", (string id) =>
            _invoices.TryGetValue(id, out var invoice) ? Results.Json(InvoiceJson(invoice)) : Results.NotFound());
        store.MapGet("/invoices/{id}/payment-methods", (string id) => _invoices.TryGetValue(id, out var invoice)
            ? Results.Json(new[]
            {
                new
                {
                    paymentMethodId = "BTC-LN", destination = invoice.Bolt11, paymentLink = "lightning:" + invoice.Bolt11,
                    amount = (invoice.AmountSats / 1e8m).ToString(), due = (invoice.Paid ? 0m : invoice.AmountSats / 1e8m).ToString(),
                    additionalData = new Dictionary<string, string?> { ["paymentHash"] = invoice.PaymentHash, ["preimage"] = invoice.Paid ? invoice.Preimage : null }
                }
            })
            : Results.NotFound());
    }

    public int Port { get; }

    public Task StartAsync() => _app.StartAsync();

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    /// <summary>The preimage of an invoice this server issued, as the payer's wallet learns it on paying.</summary>
    public byte[]? PreimageFor(byte[] paymentHash) => _preimagesByHash.GetValueOrDefault(Convert.ToHexString(paymentHash).ToLowerInvariant());

    /// <summary>Marks a BTCPay invoice paid. Only a test calls this.</summary>
    public void MarkPaid(string invoiceId) => _invoices[invoiceId].Paid = true;

    private (string Bolt11, string PaymentHash, string Preimage) Issue(long amountMsats, byte[] descriptionHash)
    {
        var preimage = RandomNumberGenerator.GetBytes(32);
        var hash = SHA256.HashData(preimage);
        var hashHex = Convert.ToHexString(hash).ToLowerInvariant();
        _preimagesByHash[hashHex] = preimage;
        return (Bolt11.Encode(amountMsats, hash, RandomNumberGenerator.GetBytes(32), descriptionHash), hashHex, Convert.ToHexString(preimage).ToLowerInvariant());
    }

    private object InvoiceJson(Invoice invoice) => new
    {
        id = invoice.Id, status = invoice.Paid ? "Settled" : "New", amount = invoice.AmountSats.ToString(), currency = "SATS",
        createdTime = invoice.CreatedTime, expirationTime = invoice.ExpirationTime,
        checkoutLink = $"https://localhost:{Port}/i/{invoice.Id}"
    };

    private static string Metadata(string user) => JsonSerializer.Serialize(new[] { new[] { "text/plain", $"Payment to {user}" } });

    private static IResult LnurlError(int statusCode, string reason) => Results.Json(new { status = "ERROR", reason }, statusCode: statusCode);

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
