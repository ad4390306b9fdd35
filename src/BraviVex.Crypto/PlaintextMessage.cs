/*
 * Holds an outgoing or decrypted message; defaults give each new instance a fresh Id, the current
 * UTC time and empty collections.
 */
namespace BraviVex.Crypto;

public sealed class PlaintextMessage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Body { get; init; }
    public string Subject { get; init; } = "";
    public Dictionary<string, string> Headers { get; init; } = [];
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<Attachment> Attachments { get; init; } = [];
}
