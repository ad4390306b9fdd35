#nullable enable

namespace BraviVex.Network;

/// <summary>
/// JSON-serializable message types for the store node protocol.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum StoreProtocolMessageType
{
    /// <summary>
    /// JsonStringEnumConverter writes these members by name, so renaming one changes the wire
    /// format.
    /// </summary>
    Store,
    StoreResponse,
    Fetch,
    FetchResponse,
    Ack,
    AckResponse
}
