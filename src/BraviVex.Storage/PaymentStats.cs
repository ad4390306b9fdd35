namespace BraviVex.Storage;

/// <summary>
/// Aggregierte Zahlungsstatistiken für einen BraviVex-Account.
/// </summary>
public sealed partial class PaymentStats
{
    /// <summary>Gesamtbetrag ausgehend (gesendete Zahlungen) in Sats.</summary>
    public long TotalSentSats { get; init; }

    /// <summary>Gesamtbetrag eingehend (empfangene Zahlungen) in Sats.</summary>
    public long TotalReceivedSats { get; init; }

    /// <summary>Anzahl gesendeter Zahlungen.</summary>
    public int TotalSentCount { get; init; }

    /// <summary>Anzahl empfangener Zahlungen.</summary>
    public int TotalReceivedCount { get; init; }

    /// <summary>Durchschnittliche Zahlung (ausgehend) in Sats.</summary>
    public long AverageSentSats => TotalSentCount > 0
        ? TotalSentSats / TotalSentCount
        : 0;

    /// <summary>Durchschnittliche Zahlung (eingehend) in Sats.</summary>
    public long AverageReceivedSats => TotalReceivedCount > 0
        ? TotalReceivedSats / TotalReceivedCount
        : 0;

    /// <summary>Netto-Saldo: eingehend minus ausgehend.</summary>
    public long NetBalanceSats => TotalReceivedSats - TotalSentSats;
}
