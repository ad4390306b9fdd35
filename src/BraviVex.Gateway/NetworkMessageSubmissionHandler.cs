/*
 * Packages an EncryptedMessage for the network and unpacks it again. The message is serialized to
 * UTF-8 JSON with every byte field as base64. A SHA-256 hash of those bytes is passed to the
 * proof-of-work service at the configured difficulty. Each recipient then gets a NetworkMessage
 * whose payload has three parts: a 4-byte length, the proof-of-work JSON, and the message JSON.
 * ParsePayload and DeserializeMessage read that same layout back. Submission failures are logged
 * and reported as false rather than thrown.
 */
using System.Text.Json;
using System.Security.Cryptography;
using BraviVex.Crypto;
using BraviVex.Network;
using BraviVex.Spam;
using Microsoft.Extensions.Logging;

namespace BraviVex.Gateway;

/// <summary>
/// Handles message submission by computing PoW and publishing encrypted messages to the network.
/// </summary>
public sealed class NetworkMessageSubmissionHandler : IMessageSubmissionHandler
{
    private readonly INetworkAdapter _networkAdapter;
    private readonly IProofOfWork _proofOfWork;
    /// <summary>
    /// Passed unchanged to every ComputeAsync call. It is not range-checked here, and it defaults
    /// to 16 when the caller gives none.
    /// </summary>
    private readonly int _difficulty;
    private readonly TimeSpan _messageTtl;
    private readonly ILogger<NetworkMessageSubmissionHandler>? _logger;

    public NetworkMessageSubmissionHandler(
        INetworkAdapter networkAdapter,
        IProofOfWork proofOfWork,
        int difficulty = 16,
        TimeSpan? messageTtl = null,
        ILogger<NetworkMessageSubmissionHandler>? logger = null)
    {
        _networkAdapter = networkAdapter ?? throw new ArgumentNullException(nameof(networkAdapter));
        _proofOfWork = proofOfWork ?? throw new ArgumentNullException(nameof(proofOfWork));
        _difficulty = difficulty;
        // A null TTL becomes seven days, and that value is stamped on every NetworkMessage this
        // handler publishes.
        _messageTtl = messageTtl ?? TimeSpan.FromDays(7);
        _logger = logger;
    }

    public async Task<bool> SubmitMessageAsync(EncryptedMessage message)
    {
        try
        {
            var messageBytes = SerializeMessage(message);

            using var sha256 = SHA256.Create();
            // The proof is computed once, over the hash of the whole serialized message. Every
            // recipient copy shares it, so the work done does not grow with the number of
            // recipients.
            var messageHash = sha256.ComputeHash(messageBytes);
            var powResult = await _proofOfWork.ComputeAsync(messageHash, _difficulty).ConfigureAwait(false);

            foreach (var recipient in message.Recipients)
            {
                // Each copy gets its own Guid and send time. Only RecipientKeyHash differs between
                // copies, and the payload still carries the full recipient list.
                var networkMessage = new BraviVex.Network.NetworkMessage
                {
                    Id = Guid.NewGuid(),
                    RecipientKeyHash = recipient.RecipientKeyHash,
                    Payload = CreatePayload(messageBytes, powResult.Proof),
                    Timestamp = DateTimeOffset.UtcNow,
                    TTL = _messageTtl
                };

                // Publishes are awaited one at a time. If one throws, copies already sent stay
                // sent, the remaining recipients are skipped, and the method returns false.
                await _networkAdapter.PublishMessageAsync(networkMessage).ConfigureAwait(false);
            }

            // True is returned only after every recipient was published. An empty Recipients array
            // publishes nothing and still returns true.
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to submit message to network (MessageId={MessageId}, Recipients={RecipientCount})", message.Id, message.Recipients.Length);
            return false;
        }
    }

    private static byte[] SerializeMessage(EncryptedMessage message)
    {
        var dto = new EncryptedMessageDto
        {
            Id = message.Id,
            Version = message.Version,
            SenderSigningKey = Convert.ToBase64String(message.SenderSigningKey),
            SenderEncryptionKey = Convert.ToBase64String(message.SenderEncryptionKey),
            Recipients = message.Recipients.Select(r => new RecipientKeyInfoDto
            {
                RecipientKeyHash = Convert.ToBase64String(r.RecipientKeyHash),
                EncryptedKey = Convert.ToBase64String(r.EncryptedKey)
            }).ToArray(),
            EncryptedBody = Convert.ToBase64String(message.EncryptedBody),
            Nonce = Convert.ToBase64String(message.Nonce),
            TimestampMs = message.TimestampMs,
            Signature = Convert.ToBase64String(message.Signature)
        };

        // Default serializer options are used, giving PascalCase property names.
        // DeserializeMessage uses the same defaults, so the two round-trip.
        return JsonSerializer.SerializeToUtf8Bytes(dto);
    }

    public static EncryptedMessage DeserializeMessage(byte[] data)
    {
        // A JSON null literal yields null and is turned into an exception. Bad base64 in any field
        // makes Convert.FromBase64String throw a FormatException instead.
        var dto = JsonSerializer.Deserialize<EncryptedMessageDto>(data) 
            ?? throw new InvalidOperationException("Failed to deserialize message");

        return new EncryptedMessage
        {
            Id = dto.Id,
            Version = dto.Version,
            SenderSigningKey = Convert.FromBase64String(dto.SenderSigningKey),
            SenderEncryptionKey = Convert.FromBase64String(dto.SenderEncryptionKey),
            Recipients = dto.Recipients.Select(r => new RecipientKeyInfo
            {
                RecipientKeyHash = Convert.FromBase64String(r.RecipientKeyHash),
                EncryptedKey = Convert.FromBase64String(r.EncryptedKey)
            }).ToArray(),
            EncryptedBody = Convert.FromBase64String(dto.EncryptedBody),
            Nonce = Convert.FromBase64String(dto.Nonce),
            TimestampMs = dto.TimestampMs,
            Signature = Convert.FromBase64String(dto.Signature)
        };
    }

    private static byte[] CreatePayload(byte[] messageBytes, ProofOfWork pow)
    {
        var powDto = new ProofOfWorkDto
        {
            Algorithm = pow.Algorithm,
            Difficulty = pow.Difficulty,
            Nonce = Convert.ToBase64String(pow.Nonce),
            MessageHash = Convert.ToBase64String(pow.MessageHash),
            TimestampMs = pow.Timestamp.ToUnixTimeMilliseconds()
        };

        var powBytes = JsonSerializer.SerializeToUtf8Bytes(powDto);
        
        // Layout is [int32 proof length][proof JSON][message JSON]. For example, a 120-byte proof
        // and a 500-byte message give a 624-byte array: the proof sits at offsets 4–123 and the
        // message starts at 124.
        var result = new byte[4 + powBytes.Length + messageBytes.Length];
        // BitConverter uses the machine's byte order. ParsePayload reads the prefix with
        // BitConverter as well, so both ends must share that order.
        BitConverter.TryWriteBytes(result.AsSpan(0, 4), powBytes.Length);
        powBytes.CopyTo(result, 4);
        messageBytes.CopyTo(result, 4 + powBytes.Length);

        return result;
    }

    public static (ProofOfWork pow, EncryptedMessage message) ParsePayload(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.Length < 4)
            throw new InvalidOperationException("Payload too short");

        var powLength = BitConverter.ToInt32(payload, 0);
        // This bound keeps both slices inside the array. A length equal to payload.Length - 4
        // leaves zero message bytes, and DeserializeMessage then fails on the empty JSON.
        if (powLength < 0 || powLength > payload.Length - 4)
            throw new InvalidOperationException("Invalid PoW length in payload");

        var powBytes = payload.AsSpan(4, powLength);
        var messageBytes = payload.AsSpan(4 + powLength);

        var powDto = JsonSerializer.Deserialize<ProofOfWorkDto>(powBytes) 
            ?? throw new InvalidOperationException("Failed to deserialize PoW");
        
        var pow = new ProofOfWork
        {
            Algorithm = powDto.Algorithm,
            Difficulty = powDto.Difficulty,
            Nonce = Convert.FromBase64String(powDto.Nonce),
            MessageHash = Convert.FromBase64String(powDto.MessageHash),
            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(powDto.TimestampMs)
        };

        var message = DeserializeMessage(messageBytes.ToArray());
        return (pow, message);
    }

    /// <summary>
    /// Mirrors EncryptedMessage, holding every byte array as a base64 string so the whole message
    /// is plain JSON text. The class is private, so this wire format is defined only inside this
    /// class.
    /// </summary>
    private sealed class EncryptedMessageDto
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public string SenderSigningKey { get; set; } = "";
        public string SenderEncryptionKey { get; set; } = "";
        public RecipientKeyInfoDto[] Recipients { get; set; } = Array.Empty<RecipientKeyInfoDto>();
        public string EncryptedBody { get; set; } = "";
        public string Nonce { get; set; } = "";
        public long TimestampMs { get; set; }
        public string Signature { get; set; } = "";
    }

    private sealed class RecipientKeyInfoDto
    {
        public string RecipientKeyHash { get; set; } = "";
        public string EncryptedKey { get; set; } = "";
    }

    /// <summary>
    /// The timestamp travels as Unix milliseconds, so any precision below a millisecond in
    /// ProofOfWork.Timestamp is lost on a round trip.
    /// </summary>
    private sealed class ProofOfWorkDto
    {
        public string Algorithm { get; set; } = "";
        public int Difficulty { get; set; }
        public string Nonce { get; set; } = "";
        public string MessageHash { get; set; } = "";
        public long TimestampMs { get; set; }
    }
}
