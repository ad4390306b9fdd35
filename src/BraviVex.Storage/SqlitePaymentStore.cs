/*
 * Records payments in one SQLite table and answers lookups, filtered lists, memo searches, counts
 * and summary statistics over them. Enums are stored as their names, times as text from ToText,
 * and fiat amounts and rates as invariant-culture decimal text. ReadPayment reverses each of
 * these, so the writer and the reader must change together. The list, search, count and stats
 * queries build their WHERE clause through Filter and then append their own parameters. After
 * insertion, only status, settled time and preimage are changed, and only through
 * UpdatePaymentStatusAsync.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace BraviVex.Storage;

/// <summary>
/// SQLite-based payment store.
/// </summary>
public sealed class SqlitePaymentStore : SqliteStore, IPaymentStore
{
    public SqlitePaymentStore(string databasePath) : base(databasePath)
    {
    }

    /// <summary>
    /// payment_hash is indexed but not unique, so several rows can share a hash. created_at is
    /// indexed descending to serve the newest-first queries.
    /// </summary>
    protected override string Schema => """
        CREATE TABLE IF NOT EXISTS payments (
            id TEXT PRIMARY KEY,
            direction TEXT NOT NULL,
            status TEXT NOT NULL,
            amount_sats INTEGER NOT NULL,
            counterparty_address TEXT NOT NULL,
            counterparty_name TEXT,
            payment_hash TEXT,
            payment_request TEXT,
            preimage TEXT,
            message_id TEXT,
            backend TEXT NOT NULL,
            created_at TEXT NOT NULL,
            settled_at TEXT,
            memo TEXT,
            metadata TEXT,
            amount_fiat TEXT,
            display_currency TEXT,
            exchange_rate TEXT,
            invoice_id TEXT,
            lnurl_pay_url TEXT,
            fee_sats INTEGER,
            routed_via TEXT,
            received_at TEXT,
            expires_at TEXT
        );

        CREATE INDEX IF NOT EXISTS idx_payments_hash ON payments(payment_hash);
        CREATE INDEX IF NOT EXISTS idx_payments_created ON payments(created_at DESC);
        """;

    /// <summary>
    /// This is a plain INSERT, so storing an Id that already exists fails on the primary key
    /// instead of being skipped.
    /// </summary>
    public async Task<Guid> StorePaymentAsync(PaymentRecord payment, CancellationToken ct = default)
    {
        // Decimals are written as invariant-culture text, so the separator never depends on the
        // machine's culture and the exact value parses back. A default ReceivedAt is stored as
        // NULL, and ReadPayment turns NULL back into default.
        await ExecuteAsync("""
            INSERT INTO payments (id, direction, status, amount_sats, counterparty_address, counterparty_name, payment_hash,
                payment_request, preimage, message_id, backend, created_at, settled_at, memo, metadata, amount_fiat,
                display_currency, exchange_rate, invoice_id, lnurl_pay_url, fee_sats, routed_via, received_at, expires_at)
            VALUES (@id, @direction, @status, @amount, @address, @name, @hash, @request, @preimage, @messageId, @backend,
                @createdAt, @settledAt, @memo, @metadata, @amountFiat, @currency, @rate, @invoiceId, @lnurl, @fee, @routedVia,
                @receivedAt, @expiresAt)
            """, ct,
            ("@id", payment.Id.ToString()), ("@direction", payment.Direction.ToString()), ("@status", payment.Status.ToString()),
            ("@amount", payment.AmountSats), ("@address", payment.CounterpartyAddress), ("@name", payment.CounterpartyName),
            ("@hash", payment.PaymentHash), ("@request", payment.PaymentRequest), ("@preimage", payment.Preimage),
            ("@messageId", payment.MessageId?.ToString()), ("@backend", payment.Backend.ToString()),
            ("@createdAt", ToText(payment.CreatedAt)), ("@settledAt", payment.SettledAt is { } settled ? ToText(settled) : null),
            ("@memo", payment.Memo), ("@metadata", payment.Metadata), ("@amountFiat", payment.AmountFiat?.ToString(CultureInfo.InvariantCulture)),
            ("@currency", payment.DisplayCurrency), ("@rate", payment.ExchangeRate?.ToString(CultureInfo.InvariantCulture)), ("@invoiceId", payment.InvoiceId),
            ("@lnurl", payment.LnurlPayUrl), ("@fee", payment.FeeSats), ("@routedVia", payment.RoutedVia),
            ("@receivedAt", payment.ReceivedAt == default ? null : ToText(payment.ReceivedAt)),
            ("@expiresAt", payment.ExpiresAt is { } expires ? ToText(expires) : null)).ConfigureAwait(false);
        return payment.Id;
    }

    public async Task<PaymentRecord?> GetPaymentAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync("SELECT * FROM payments WHERE id = @id", ReadPayment, ct, ("@id", id.ToString())).ConfigureAwait(false))
            .FirstOrDefault();

    /// <summary>
    /// When several payments share a hash, the newest by created_at is returned. If none match, the
    /// result is null.
    /// </summary>
    public async Task<PaymentRecord?> GetPaymentByHashAsync(string paymentHash, CancellationToken ct = default) =>
        (await QueryAsync("SELECT * FROM payments WHERE payment_hash = @hash ORDER BY created_at DESC LIMIT 1", ReadPayment, ct,
            ("@hash", paymentHash)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Status is always overwritten, while a null settledAt or preimage keeps the stored value. For
    /// example, marking a payment Failed with no time leaves an earlier settled_at untouched.
    /// </summary>
    public Task UpdatePaymentStatusAsync(Guid id, PaymentStatus status, DateTime? settledAt = null, string? preimage = null, CancellationToken ct = default) =>
        ExecuteAsync("""
            UPDATE payments SET status = @status, settled_at = COALESCE(@settledAt, settled_at), preimage = COALESCE(@preimage, preimage)
            WHERE id = @id
            """, ct, ("@status", status.ToString()), ("@settledAt", settledAt is { } settled ? ToText(settled) : null),
            ("@preimage", preimage), ("@id", id.ToString()));

    public async Task<IReadOnlyList<PaymentRecord>> ListPaymentsAsync(PaymentDirection? direction = null, PaymentStatus? status = null,
        DateTime? startDate = null, DateTime? endDate = null, int skip = 0, int take = 100, CancellationToken ct = default)
    {
        // The paging parameters are appended after Filter's, so a single array binds every
        // placeholder.
        var (where, parameters) = Filter(direction, status, startDate, endDate);
        parameters.Add(("@take", take));
        parameters.Add(("@skip", skip));
        // Results come newest first. For example, take 20 and skip 40 return the 41st to 60th
        // newest matching rows.
        return await QueryAsync($"SELECT * FROM payments WHERE {where} ORDER BY created_at DESC LIMIT @take OFFSET @skip",
            ReadPayment, ct, parameters.ToArray()).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PaymentRecord>> SearchPaymentsAsync(string searchTerm, PaymentDirection? direction = null, CancellationToken ct = default)
    {
        // Only direction narrows the search. The term matches anywhere in the memo, and a row
        // whose memo is NULL never matches LIKE.
        var (where, parameters) = Filter(direction, null, null, null);
        parameters.Add(("@term", $"%{searchTerm}%"));
        return await QueryAsync($"SELECT * FROM payments WHERE {where} AND memo LIKE @term ORDER BY created_at DESC",
            ReadPayment, ct, parameters.ToArray()).ConfigureAwait(false);
    }

    /// <summary>
    /// Amounts, counts and fees of settled payments; the status counts cover every payment in the range.
    /// </summary>
    public async Task<PaymentStats> GetPaymentStatsAsync(DateTime? startDate = null, DateTime? endDate = null, CancellationToken ct = default)
    {
        var (where, parameters) = Filter(null, null, startDate, endDate);
        // Columns are read by position, so the SELECT order (direction, status, amount, fee) must
        // stay in step with this reader. A NULL fee counts as 0.
        var payments = await QueryAsync($"SELECT direction, status, amount_sats, fee_sats FROM payments WHERE {where}",
            reader => (Direction: Enum.Parse<PaymentDirection>(reader.GetString(0)), Status: Enum.Parse<PaymentStatus>(reader.GetString(1)),
                Amount: reader.GetInt64(2), Fee: reader.IsDBNull(3) ? 0 : reader.GetInt64(3)),
            ct, parameters.ToArray()).ConfigureAwait(false);

        // Only settled rows feed the amounts, counts and average, and fees are summed over settled
        // sent payments alone.
        var settled = payments.Where(p => p.Status == PaymentStatus.Settled).ToList();
        var sent = settled.Where(p => p.Direction == PaymentDirection.Sent).ToList();
        var received = settled.Where(p => p.Direction == PaymentDirection.Received).ToList();
        // The status counts run over every row in the date range, not only the settled ones.
        int CountOf(PaymentStatus status) => payments.Count(p => p.Status == status);

        // AverageAmountSats mixes sent and received settled amounts and divides as integers, which
        // truncates. For example, settled amounts of 100 and 151 give 251 / 2 = 125. With no
        // settled rows it is 0 instead of a division by zero.
        return new PaymentStats
        {
            TotalSentSats = sent.Sum(p => p.Amount),
            TotalReceivedSats = received.Sum(p => p.Amount),
            TotalSentCount = sent.Count,
            TotalReceivedCount = received.Count,
            SentCount = sent.Count,
            ReceivedCount = received.Count,
            TotalFeesSats = sent.Sum(p => p.Fee),
            AverageAmountSats = settled.Count > 0 ? settled.Sum(p => p.Amount) / settled.Count : 0,
            PendingCount = CountOf(PaymentStatus.Pending),
            SettledCount = CountOf(PaymentStatus.Settled),
            CancelledCount = CountOf(PaymentStatus.Cancelled),
            FailedCount = CountOf(PaymentStatus.Failed)
        };
    }

    public Task<int> GetPaymentCountAsync(PaymentDirection? direction = null, PaymentStatus? status = null, DateTime? startDate = null,
        DateTime? endDate = null, CancellationToken ct = default)
    {
        var (where, parameters) = Filter(direction, status, startDate, endDate);
        // Counts with the same filters as ListPaymentsAsync, without paging.
        return CountAsync($"SELECT COUNT(*) FROM payments WHERE {where}", ct, parameters.ToArray());
    }

    private static (string Where, List<(string Name, object? Value)> Parameters) Filter(
        PaymentDirection? direction, PaymentStatus? status, DateTime? startDate, DateTime? endDate)
    {
        // Starting from "1 = 1" keeps the WHERE clause valid when no filter is given and lets
        // every real condition join with AND. For example, direction Received plus a start date
        // give 1 = 1 AND direction = @direction AND created_at >= @start.
        var conditions = new List<string> { "1 = 1" };
        var parameters = new List<(string Name, object? Value)>();
        void Add(string condition, string name, object value)
        {
            conditions.Add(condition);
            parameters.Add((name, value));
        }

        if (direction is { } d) Add("direction = @direction", "@direction", d.ToString());
        if (status is { } s) Add("status = @status", "@status", s.ToString());
        // Both date bounds are inclusive. They compare the stored created_at text against ToText
        // output.
        if (startDate is { } start) Add("created_at >= @start", "@start", ToText(start));
        if (endDate is { } end) Add("created_at <= @end", "@end", ToText(end));
        return (string.Join(" AND ", conditions), parameters);
    }

    private static PaymentRecord ReadPayment(SqliteDataReader reader)
    {
        // Stored times are converted through UtcDateTime, so every DateTime on the record is in
        // UTC.
        DateTime? Date(string column) => GetDateOrNull(reader, column)?.UtcDateTime;
        // The optional Guid and decimal columns are parsed only when they are not NULL, and a
        // stored value that fails to parse throws.
        return new PaymentRecord
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            Direction = Enum.Parse<PaymentDirection>(reader.GetString(reader.GetOrdinal("direction"))),
            Status = Enum.Parse<PaymentStatus>(reader.GetString(reader.GetOrdinal("status"))),
            AmountSats = reader.GetInt64(reader.GetOrdinal("amount_sats")),
            CounterpartyAddress = reader.GetString(reader.GetOrdinal("counterparty_address")),
            CounterpartyName = GetStringOrNull(reader, "counterparty_name"),
            PaymentHash = GetStringOrNull(reader, "payment_hash"),
            PaymentRequest = GetStringOrNull(reader, "payment_request"),
            Preimage = GetStringOrNull(reader, "preimage"),
            MessageId = GetStringOrNull(reader, "message_id") is { } messageId ? Guid.Parse(messageId) : null,
            Backend = Enum.Parse<PaymentBackend>(reader.GetString(reader.GetOrdinal("backend"))),
            CreatedAt = Date("created_at")!.Value,
            SettledAt = Date("settled_at"),
            Memo = GetStringOrNull(reader, "memo"),
            Metadata = GetStringOrNull(reader, "metadata"),
            AmountFiat = GetStringOrNull(reader, "amount_fiat") is { } fiat ? decimal.Parse(fiat, CultureInfo.InvariantCulture) : null,
            DisplayCurrency = GetStringOrNull(reader, "display_currency"),
            ExchangeRate = GetStringOrNull(reader, "exchange_rate") is { } rate ? decimal.Parse(rate, CultureInfo.InvariantCulture) : null,
            InvoiceId = GetStringOrNull(reader, "invoice_id"),
            LnurlPayUrl = GetStringOrNull(reader, "lnurl_pay_url"),
            FeeSats = reader.IsDBNull(reader.GetOrdinal("fee_sats")) ? null : reader.GetInt64(reader.GetOrdinal("fee_sats")),
            RoutedVia = GetStringOrNull(reader, "routed_via"),
            ReceivedAt = Date("received_at") ?? default,
            ExpiresAt = Date("expires_at")
        };
    }
}
