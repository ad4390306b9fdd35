/*
 * Gets payable BOLT11 invoices by asking a Lightning address resolver for a payment request, then
 * tracks each invoice in an in-memory table keyed by the lowercase hex of its payment hash.
 * GenerateInvoiceAsync adds a Pending entry. RegisterPayment marks an entry Paid when a 32-byte
 * preimage's SHA-256 matches a key. CheckPaymentStatusAsync and WaitForPaymentAsync read entries
 * and turn expired pending ones into Expired. The payment hash is cut from the BOLT11 text with a
 * regex and a bech32 5-to-8-bit conversion. Every access to the table goes through one lock, and
 * the records at the end model LNURL JSON responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// Lightning invoice service that fetches real BOLT11 invoices from Lightning addresses.
/// Uses LNURL-pay protocol to generate actual payable invoices from user wallets.
/// </summary>
public sealed partial class LnurlInvoiceService : IInvoiceService, IDisposable
{
    /// <summary>
    /// Disposed by Dispose only when this instance created it through the parameterless
    /// constructor.
    /// </summary>
    private readonly ILightningAddressResolver _resolver;
    /// <summary>
    /// Entries are added or overwritten here but never removed, and reads and writes happen only
    /// while holding _lock.
    /// </summary>
    private readonly Dictionary<string, InvoiceState> _invoices = new();
    private readonly object _lock = new();
    private readonly bool _ownsResolver;

    public LnurlInvoiceService() : this(new LightningAddressResolver())
    {
        // Set after the chained constructor has stored the resolver, so only this path marks it as
        // owned.
        _ownsResolver = true;
    }

    public LnurlInvoiceService(ILightningAddressResolver resolver)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    /// <summary>
    /// Generates a real BOLT11 invoice from a Lightning address.
    /// The recipientLightningAddress parameter is required.
    /// </summary>
    public async Task<LightningInvoice> GenerateInvoiceAsync(
        ulong amountSats,
        string? memo = null,
        string? recipientLightningAddress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(recipientLightningAddress))
        {
            throw new ArgumentException(
                "Lightning address is required for LNURL-pay invoice generation",
                nameof(recipientLightningAddress));
        }

        // Converts to millisatoshis for the resolver, for example 21 sats become 21000 msats.
        var amountMsats = (long)amountSats * 1000;

        var lnurlInvoice = await _resolver.GetInvoiceAsync(
            recipientLightningAddress,
            amountMsats,
            memo,
            cancellationToken).ConfigureAwait(false);

        // A missing or empty payment request throws before anything is stored, so callers never
        // get an untracked invoice.
        if (lnurlInvoice == null || string.IsNullOrEmpty(lnurlInvoice.PaymentRequest))
        {
            throw new InvalidOperationException(
                $"Failed to get invoice from Lightning address: {recipientLightningAddress}");
        }

        // AmountSats and Memo come from the caller's arguments, not from the BOLT11 text; only the
        // payment hash is taken from the string.
        var invoice = ParseBolt11Invoice(lnurlInvoice.PaymentRequest, amountSats, memo);
        var paymentHashHex = Convert.ToHexString(invoice.PaymentHash).ToLowerInvariant();

        lock (_lock)
        {
            // The indexer overwrites, so a second invoice with the same hash replaces the earlier
            // state.
            _invoices[paymentHashHex] = new InvoiceState
            {
                Invoice = invoice,
                Status = InvoiceStatus.Pending,
                LnurlInvoice = lnurlInvoice
            };
        }

        return invoice;
    }

    public Task<InvoiceStatus> CheckPaymentStatusAsync(byte[] paymentHash, CancellationToken cancellationToken = default)
    {
        // Builds the key the same way GenerateInvoiceAsync and RegisterPayment do, because
        // Convert.ToHexString yields uppercase and the table uses lowercase.
        var hashHex = Convert.ToHexString(paymentHash).ToLowerInvariant();

        lock (_lock)
        {
            if (!_invoices.TryGetValue(hashHex, out var state))
            {
                return Task.FromResult(InvoiceStatus.Unknown);
            }

            // Expiry is applied lazily when the entry is read, and a Paid entry keeps its status
            // even after ExpiresAt.
            if (state.Status == InvoiceStatus.Pending && state.Invoice.IsExpired)
            {
                state.Status = InvoiceStatus.Expired;
            }

            return Task.FromResult(state.Status);
        }
    }

    public async Task<PaymentResult> WaitForPaymentAsync(
        byte[] paymentHash,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var hashHex = Convert.ToHexString(paymentHash).ToLowerInvariant();

        InvoiceState? state;
        lock (_lock)
        {
            // The state reference is taken once, and the loop below reads its mutable fields under
            // the lock so that RegisterPayment calls from other threads are seen.
            if (!_invoices.TryGetValue(hashHex, out state))
            {
                return PaymentResult.Failed("Invoice not found");
            }
        }

        // Checks every 500 ms until the deadline, so a 2-second timeout gives about four checks,
        // and a payment can be noticed up to half a second late.
        var deadline = DateTimeOffset.UtcNow.Add(timeout);
        var pollInterval = TimeSpan.FromMilliseconds(500);

        try
        {
            while (DateTimeOffset.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            {
                lock (_lock)
                {
                    if (state.Status == InvoiceStatus.Paid && state.Preimage != null)
                    {
                        return PaymentResult.Paid(state.Preimage, state.Invoice.AmountSats);
                    }

                    // An expired, unpaid invoice ends the wait with a Timeout result rather than a
                    // separate expired result.
                    if (state.Invoice.IsExpired)
                    {
                        state.Status = InvoiceStatus.Expired;
                        return PaymentResult.Timeout();
                    }
                }

                // Delay throws OperationCanceledException when the token fires, and the catch
                // below turns it into a failed result.
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return PaymentResult.Failed("Payment cancelled");
        }

        // The loop can also end without an exception when the token is seen at the loop condition,
        // so both exits are told apart here.
        return cancellationToken.IsCancellationRequested
            ? PaymentResult.Failed("Payment cancelled")
            : PaymentResult.Timeout();
    }

    public bool RegisterPayment(byte[] preimage)
    {
        // Only 32-byte preimages are accepted, and any other length is rejected before hashing.
        if (preimage.Length != 32)
            return false;

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(preimage);
        var hashHex = Convert.ToHexString(hash).ToLowerInvariant();

        lock (_lock)
        {
            // Unknown hashes and entries that are already Paid or Expired return false, so
            // registering the same preimage twice succeeds only once.
            if (!_invoices.TryGetValue(hashHex, out var state))
                return false;

            if (state.Status != InvoiceStatus.Pending)
                return false;

            state.Status = InvoiceStatus.Paid;
            state.Preimage = preimage;
            state.PaidAt = DateTimeOffset.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// Stateless check that does not consult the table: SHA-256 of the preimage must equal the
    /// expected hash byte for byte.
    /// </summary>
    public static bool ValidatePreimage(byte[] preimage, byte[] expectedPaymentHash)
    {
        if (preimage.Length != 32 || expectedPaymentHash.Length != 32)
            return false;

        using var sha256 = SHA256.Create();
        var computedHash = sha256.ComputeHash(preimage);
        return computedHash.SequenceEqual(expectedPaymentHash);
    }

    private static LightningInvoice ParseBolt11Invoice(string bolt11, ulong amountSats, string? memo)
    {
        // Expiry is counted from now, not from the invoice's own timestamp.
        var paymentHash = ExtractPaymentHash(bolt11);
        var expiry = ExtractExpiry(bolt11);

        return new LightningInvoice
        {
            Bolt11 = bolt11,
            PaymentHash = paymentHash,
            AmountSats = amountSats,
            ExpiresAt = DateTimeOffset.UtcNow.Add(expiry),
            Memo = memo
        };
    }

    /// <summary>
    /// Reads the "p" tagged field ("pp5": type p, length 52) that follows the separator "1" and the
    /// 7 timestamp characters. At 5 bits per character its 52 characters are 260 bits, which
    /// ConvertBits turns into 32 whole bytes and drops the 4 leftover bits.
    /// </summary>
    [GeneratedRegex(@"1[qpzry9x8gf2tvdw0s3jn54khce6mua7l]{7}pp5([qpzry9x8gf2tvdw0s3jn54khce6mua7l]{52})", RegexOptions.IgnoreCase)]
    private static partial Regex PaymentHashRegex();

    /// <summary>
    /// If the p field is found and decodes to 32 bytes, that value is returned; otherwise the
    /// result is SHA-256 of the whole string's UTF-8 bytes, so every input still yields a 32-byte
    /// key.
    /// </summary>
    private static byte[] ExtractPaymentHash(string bolt11)
    {
        var match = PaymentHashRegex().Match(bolt11);
        if (match.Success)
        {
            try
            {
                var data = match.Groups[1].Value;
                // 52 characters at 5 bits are 260 bits, which give 32 bytes with 4 bits dropped,
                // so the length check passes for any regex match.
                var decoded = Bech32DecodeData(data);
                if (decoded.Length == 32)
                    return decoded;
            }
            catch
            {
            }
        }

        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(bolt11));
    }

    /// <summary>
    /// Returns one hour for every input; the string is not read.
    /// </summary>
    private static TimeSpan ExtractExpiry(string bolt11)
    {
        return TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Lowercases first because the regex matches without regard to case, maps each character to
    /// its 0–31 index, and skips characters outside the charset.
    /// </summary>
    private static byte[] Bech32DecodeData(string data)
    {
        var result = new List<byte>();
        var dataLower = data.ToLowerInvariant();
        const string charset = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";

        foreach (var c in dataLower)
        {
            var idx = charset.IndexOf(c);
            if (idx >= 0)
                result.Add((byte)idx);
        }

        return ConvertBits(result.ToArray(), 5, 8, false);
    }

    /// <summary>
    /// Shifts each input group into acc from the most significant end and emits a toBits chunk
    /// whenever enough bits have built up. For example, 5-bit values 1 and 2 give acc 34 with 10
    /// bits, which emits (34 &gt;&gt; 2) &amp; 255 = 8 and leaves 2 bits.
    /// </summary>
    private static byte[] ConvertBits(byte[] data, int fromBits, int toBits, bool pad)
    {
        var acc = 0;
        var bits = 0;
        var result = new List<byte>();
        // Mask for one output group, 255 when toBits is 8.
        var maxv = (1 << toBits) - 1;

        foreach (var value in data)
        {
            acc = (acc << fromBits) | value;
            bits += fromBits;
            while (bits >= toBits)
            {
                bits -= toBits;
                result.Add((byte)((acc >> bits) & maxv));
            }
        }

        // The only caller passes pad false, so leftover bits are dropped.
        if (pad && bits > 0)
        {
            result.Add((byte)((acc << (toBits - bits)) & maxv));
        }

        return result.ToArray();
    }

    /// <summary>
    /// Mutable per-invoice record, changed only while holding the service's _lock.
    /// </summary>
    private sealed class InvoiceState
    {
        public required LightningInvoice Invoice { get; init; }
        public required LnurlPayInvoice LnurlInvoice { get; init; }
        public InvoiceStatus Status { get; set; }
        public byte[]? Preimage { get; set; }
        public DateTimeOffset? PaidAt { get; set; }
    }

    public void Dispose()
    {
        // A resolver passed in by the caller is left for the caller to dispose.
        if (_ownsResolver && _resolver is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}

/// <summary>
/// LNURL-pay invoice response from a Lightning address resolver.
/// </summary>
public sealed record LnurlPayInvoice
{
    /// <summary>
    /// The BOLT11 payment request, under the JSON name "pr".
    /// </summary>
    [JsonPropertyName("pr")]
    public string PaymentRequest { get; init; } = "";

    [JsonPropertyName("successAction")]
    public LnurlSuccessAction? SuccessAction { get; init; }

    /// <summary>
    /// Defaults to true when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("disposable")]
    public bool Disposable { get; init; } = true;

    [JsonPropertyName("routes")]
    public string[][]? Routes { get; init; }
}

/// <summary>
/// LNURL success action returned after payment.
/// </summary>
public sealed record LnurlSuccessAction
{
    [JsonPropertyName("tag")]
    public string Tag { get; init; } = "";

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("ciphertext")]
    public string? Ciphertext { get; init; }

    [JsonPropertyName("iv")]
    public string? Iv { get; init; }
}

/// <summary>
/// LNURL error response.
/// </summary>
public sealed record LnurlError
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    /// <summary>
    /// Matches "ERROR" in any case, and JsonIgnore keeps this computed flag out of serialized
    /// output.
    /// </summary>
    [JsonIgnore]
    public bool IsError => Status.Equals("ERROR", StringComparison.OrdinalIgnoreCase);
}
