namespace BraviVex.Storage;

/// <summary>
/// Ein Zahlungseintrag im Zahlungsbuch.
/// Repräsentiert sowohl eingehende als auch ausgehende Lightning-Zahlungen,
/// die mit BraviVex-Nachrichten verknüpft sind.
/// </summary>
public sealed partial class PaymentRecord
{
    /// <summary>Eindeutige ID dieses Zahlungseintrags.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Richtung der Zahlung im Verhältnis zum Account.</summary>
    public PaymentDirection Direction { get; init; }

    /// <summary>Aktueller Status der Zahlung.</summary>
    public PaymentStatus Status { get; set; }

    /// <summary>Zahlungsbetrag in Sats.</summary>
    public long AmountSats { get; init; }

    /// <summary>
    /// BraviVex-Adresse der Gegenstelle.
    /// Bei ausgehenden Zahlungen: Recipient; bei eingehenden: Sender.
    /// </summary>
    public string CounterpartyAddress { get; init; } = string.Empty;

    /// <summary>
    /// Anzeigename der Gegenstelle.
    /// Null, falls nicht bekannt.
    /// </summary>
    public string? CounterpartyName { get; init; }

    /// <summary>SHA-256-Hash des Zahlungspreimages — einmalige Zahlungsanforderungs-ID.</summary>
    public string? PaymentHash { get; init; }

    /// <summary>
    /// BOLT11-Rechnung (Lnbc...) für diese Zahlung.
    /// </summary>
    public string? PaymentRequest { get; init; }

    /// <summary>
    /// Preimage (Hex-kodiert) — Beleg der abgeschlossenen Zahlung.
    /// </summary>
    public string? Preimage { get; set; }

    /// <summary>ID der BraviVex-Nachricht, mit der diese Zahlung verknüpft ist.</summary>
    public Guid? MessageId { get; init; }

    /// <summary>Backend, das diese Zahlung verarbeitet hat.</summary>
    public PaymentBackend Backend { get; init; }

    /// <summary>Erstellungszeitpunkt (UTC).</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Abschlusszeitpunkt (UTC). Null solange noch ausstehend.</summary>
    public DateTime? SettledAt { get; set; }

    /// <summary>
    /// Optionale vom Nutzer zugewiesene Notiz / Memo.
    /// </summary>
    public string? Memo { get; init; }

    /// <summary>
    /// Optionales JSON-Metadaten-Blob.
    /// </summary>
    public string? Metadata { get; init; }
}
