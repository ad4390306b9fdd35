namespace BraviVex.Storage;

/// <summary>
/// Suchkriterien für die Nachrichtensuche.
/// </summary>
public sealed record SearchCriteria
{
    /// <summary>Optionaler BraviVex-Adress-Filter (Absender).</summary>
    public string? FromAddress { get; init; }

    /// <summary>Optionaler Betreff-Teil-String-Filter.</summary>
    public string? Subject { get; init; }

    /// <summary>Untergrenze des Empfangsdatums.</summary>
    public DateTimeOffset? DateFrom { get; init; }

    /// <summary>Obergrenze des Empfangsdatums.</summary>
    public DateTimeOffset? DateTo { get; init; }

    /// <summary>Optionales Postfach zur Einschränkung der Suche.</summary>
    public MessageFolder? Folder { get; init; }

    /// <summary>Optionaler Gelesen-Status-Filter.</summary>
    public bool? IsRead { get; init; }

    /// <summary>Maximale Anzahl zurückzugebender Ergebnisse. Standard: 100.</summary>
    public int MaxResults { get; init; } = 100;
}
