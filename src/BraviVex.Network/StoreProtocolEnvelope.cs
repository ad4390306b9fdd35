namespace BraviVex.Network;

/// <summary>
///   Envelope for direct Store-and-Forward protocol messages.
/// </summary>
public sealed record StoreProtocolEnvelope
{
  /// <summary>Message type identifier</summary>
  public StoreProtocolMessageType Type { get; init; }
  /// <summary>Correlation ID for request-response matching</summary>
  public Guid CorrelationId { get; init; } = Guid.NewGuid();
  /// <summary>Serialized payload (JSON)</summary>
  public required string PayloadJson { get; init; }
}

/// <summary>
///   Acknowledgment request for messages.
/// </summary>
public sealed record AckRequest
{
  /// <summary>Recipient's key hash</summary>
  public required byte[] RecipientKeyHash { get; init; }
  /// <summary>Message IDs to acknowledge</summary>
  public required IReadOnlyList<Guid> MessageIds { get; init; }
  /// <summary>Proof of ownership of the recipient key</summary>
  public byte[]? OwnershipProof { get; init; }
}

/// <summary>
///   Acknowledgment response.
/// </summary>
public sealed record AckResponse
{
  /// <summary>Whether the ack was processed</summary>
  public bool Success { get; init; }
  /// <summary>Number of messages actually deleted</summary>
  public int DeletedCount { get; init; }
  /// <summary>Error message if failed</summary>
  public string? Error { get; init; }
}
