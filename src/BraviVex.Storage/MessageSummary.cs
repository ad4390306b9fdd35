namespace BraviVex.Storage;

/// <summary>
/// Ein zusammengefasster Nachrichteneintrag für die Nachrichtenliste.
/// Leichtgewichtige Projektion der vollständigen Nachricht — keine Nutzlast
/// oder Zahlungsdaten.
/// </summary>
public sealed record MessageSummary
{
    /// <summary>Nachrichten-ID.</summary>
    public required Guid Id { get; init; }

    /// <summary>Postfach, in dem sich diese Nachricht befindet.</summary>
    public required MessageFolder Folder { get; init; }

    /// <summary>BraviVex-Adresse des Absenders.</summary>
    public required string FromAddress { get; init; }

    /// <summary>Optionaler Anzeigename des Absenders.</summary>
    public string? FromDisplayName { get; init; }

    /// <summary>Betreff, falls vorhanden.</summary>
    public string? Subject { get; init; }

    /// <summary>
    /// Kurzer Vorschau-Ausschnitt des Textkörpers für die Nachrichtenliste.
    /// </summary>
    public string? BodyPreview { get; init; }

    /// <summary>Empfangszeit-Stempel.</summary>
    public required DateTimeOffset ReceivedAt { get; init; }

    /// <summary>Gibt an, ob die Nachricht als gelesen markiert wurde.</summary>
    public required bool IsRead { get; init; }
}
