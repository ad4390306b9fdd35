using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraviVex.SecureIPC;

/// <summary>
/// Represents a signed IPC message with replay protection.
/// </summary>
public sealed class IpcMessage
{
    /// <summary>
    /// Cryptographically random nonce for replay protection (base64 encoded).
    /// </summary>
    public string Nonce { get; init; } = string.Empty;

    /// <summary>
    /// Timestamp when the message was created (UTC).
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Signature of the message data (Nonce + Timestamp + SenderId + MessageType + Payload).
    /// </summary>
    public byte[]? Signature { get; set; }

    /// <summary>
    /// Identifier of the sender (client or server instance).
    /// </summary>
    public string SenderId { get; init; } = string.Empty;

    /// <summary>
    /// Type of request (e.g., "GetPlainPassword", "Ping").
    /// </summary>
    public string MessageType { get; init; } = string.Empty;

    /// <summary>
    /// JSON-encoded payload.
    /// </summary>
    public string Payload { get; init; } = string.Empty;

    /// <summary>
    /// Creates a new IPC message with a cryptographically random nonce.
    /// </summary>
    public static IpcMessage Create(string senderId, string messageType, string payload)
    {
        var nonce = GenerateNonce();
        return new IpcMessage
        {
            Nonce = nonce,
            Timestamp = DateTime.UtcNow,
            SenderId = senderId,
            MessageType = messageType,
            Payload = payload
        };
    }

    private static string GenerateNonce()
    {
        // 32 random bytes give 44 base64 characters, which makes a nonce collision negligible.
        var bytes = new byte[32]; // 256 bits
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Serializes message data for signing (excluding Signature field).
    /// </summary>
    public byte[] GetDataToSign()
    {
        // Signature is left out of this data so that signing does not depend on itself; adding a
        // field here changes every signature.
        var dataToSign = new
        {
            Nonce,
            Timestamp = Timestamp.ToString("O"), // ISO 8601 format
            SenderId,
            MessageType,
            Payload
        };

        var json = JsonSerializer.Serialize(dataToSign);
        return Encoding.UTF8.GetBytes(json);
    }

    /// <summary>
    /// Serializes entire message to JSON.
    /// </summary>
    public string ToJson()
    {
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = false
        });
    }

    /// <summary>
    /// Deserializes a message from JSON.
    /// </summary>
    public static IpcMessage FromJson(string json)
    {
        return JsonSerializer.Deserialize<IpcMessage>(json) 
               ?? throw new InvalidOperationException("Failed to deserialize IPC message");
    }
}
