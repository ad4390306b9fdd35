#nullable enable

using BraviVex.Crypto;
using BraviVex.Spam;
using BraviVex.Spam.AttentionMarket;
using BraviVex.Spam.ZeroKnowledge;
using System.Text.Json;

namespace BraviVex.Network.NetworkValidation;

/// <summary>
/// Parses the combined PoW + EncryptedMessage payload format.
/// 
/// Payload structure (Version 1 - PoW only):
/// - 4 bytes: PoW JSON length (little-endian int32)
/// - N bytes: PoW JSON
/// - Remaining: EncryptedMessage JSON
///
/// Payload structure (Version 2 - PoW + ZK Proof):
/// - 1 byte: Version (0x02)
/// - 4 bytes: PoW JSON length (little-endian int32)
/// - N bytes: PoW JSON
/// - 4 bytes: Serialized ZK proof length (little-endian int32)
/// - N bytes: Serialized ZK proof (MembershipWitness + WhitelistCommitment)
/// - Remaining: EncryptedMessage JSON
///
/// Payload structure (Version 3 - PoW + various proofs):
/// - 1 byte: Version (0x03)
/// - 4 bytes: PoW JSON length (little-endian int32)
/// - N bytes: PoW JSON
/// - 1 byte: Proof type (0=None, 1=ZkProof, 2=Payment, 3=Both)
/// - 4 bytes: Proof data length (little-endian int32)
/// - N bytes: Proof data (format depends on proof type)
/// - Remaining: EncryptedMessage JSON
/// </summary>
public static class NetworkPayloadParser
{
    /// <summary>
    /// Payload version byte.
    /// </summary>
    private const byte PayloadVersion2 = 2;
    private const byte PayloadVersion3 = 3;

    /// <summary>
    /// Proof type bytes for Version 3 payloads.
    /// </summary>
    public static class ProofType
    {
        public const byte None = 0;
        public const byte ZkProof = 1;
        public const byte Payment = 2;
        public const byte Both = 3;
    }

    /// <summary>
    /// Parses a message payload to extract the proof of work and encrypted message.
    /// Automatically detects Version 1, 2, or 3 format.
    /// </summary>
    /// <param name="payload">The serialized payload.</param>
    /// <returns>Parsed payload or null if invalid.</returns>
    public static ParsedPayload? TryParse(byte[] payload)
    {
        try
        {
            // Anything under 8 bytes is rejected before any version is tried, so no branch below
            // has to handle a payload too short for a length prefix.
            if (payload == null || payload.Length < 8)
            {
                return null;
            }

            // Check version byte. A version 1 payload whose PoW length has a low byte of 2 or 3
            // starts the same way, so it is read as version 1 when the newer format does not fit.
            if (payload[0] == PayloadVersion3)
            {
                return TryParseV3(payload) ?? TryParseV1(payload);
            }
            else if (payload[0] == PayloadVersion2)
            {
                return TryParseV2(payload) ?? TryParseV1(payload);
            }
            else
            {
                // Version 1 format (assume first byte is PoW length LSB)
                return TryParseV1(payload);
            }
        }
        catch
        {
            // Every failure, including malformed JSON, bad Base64 and out-of-range reads, becomes
            // null here. Callers therefore see one outcome for any unreadable payload.
            return null;
        }
    }
    
    private static ParsedPayload? TryParseV1(byte[] payload)
    {
        // BitConverter uses machine byte order, so the documented little-endian layout only holds
        // on little-endian hosts.
        var powLength = BitConverter.ToInt32(payload, 0);
        
        // A powLength larger than the buffer is rejected here before AsSpan, so the slice cannot
        // run past the end. A negative length from a high top byte is also rejected.
        if (powLength <= 0 || powLength > payload.Length - 4)
        {
            return null;
        }
        
        var powBytes = payload.AsSpan(4, powLength);
        var messageBytes = payload.AsSpan(4 + powLength);
        
        if (messageBytes.Length == 0)
        {
            return null;
        }
        
        var pow = ParseProofOfWork(powBytes);
        if (pow == null)
        {
            return null;
        }
        
        var message = ParseEncryptedMessage(messageBytes);
        if (message == null)
        {
            return null;
        }
        
        // SerializedMessage keeps the exact received message bytes. Hashing them for PoW then does
        // not depend on re-serializing the parsed object.
        return new ParsedPayload(pow, message, messageBytes.ToArray(), null, null, null);
    }
    
    private static ParsedPayload? TryParseV2(byte[] payload)
    {
        // Minimum: 1 + 4 + 1 + 4 = 10 bytes
        if (payload.Length < 10)
        {
            return null;
        }
        
        var offset = 1; // Skip version byte
        
        // Read PoW
        var powLength = BitConverter.ToInt32(payload, offset);
        offset += 4;
        
        // The payload must still hold the 4-byte ZK length after the PoW. For example, with 100
        // bytes in total, offset 5 and powLength 91, the check is 96 > 96, which is false, so it
        // passes.
        if (powLength <= 0 || offset + powLength > payload.Length - 4)
        {
            return null;
        }
        
        var powBytes = payload.AsSpan(offset, powLength);
        offset += powLength;
        
        var pow = ParseProofOfWork(powBytes);
        if (pow == null)
        {
            return null;
        }
        
        // Read ZK proof length
        if (offset + 4 > payload.Length)
        {
            return null;
        }
        
        var zkLength = BitConverter.ToInt32(payload, offset);
        offset += 4;
        
        MembershipWitness? witness = null;
        WhitelistCommitment? commitment = null;
        
        // A zero or negative ZK length means no proof, and the reader moves straight on to the
        // message bytes.
        if (zkLength > 0)
        {
            if (offset + zkLength > payload.Length)
            {
                return null;
            }
            
            var zkBytes = payload.AsSpan(offset, zkLength);
            offset += zkLength;
            
            (witness, commitment) = ParseZkProof(zkBytes.ToArray());
        }
        
        // Read encrypted message
        var messageBytes = payload.AsSpan(offset);
        if (messageBytes.Length == 0)
        {
            return null;
        }
        
        var message = ParseEncryptedMessage(messageBytes);
        if (message == null)
        {
            return null;
        }
        
        return new ParsedPayload(pow, message, messageBytes.ToArray(), witness, commitment, null);
    }
    
    private static ParsedPayload? TryParseV3(byte[] payload)
    {
        // Minimum: 1 + 4 + 1 + 1 + 4 + 0 = 11 bytes
        if (payload.Length < 11)
        {
            return null;
        }
        
        var offset = 1; // Skip version byte
        
        // Read PoW
        var powLength = BitConverter.ToInt32(payload, offset);
        offset += 4;
        
        // Reserve 5 bytes after the PoW, one for the proof type byte and four for the proof
        // length.
        if (powLength <= 0 || offset + powLength > payload.Length - 5)
        {
            return null;
        }
        
        var powBytes = payload.AsSpan(offset, powLength);
        offset += powLength;
        
        var pow = ParseProofOfWork(powBytes);
        if (pow == null)
        {
            return null;
        }
        
        // Read proof type
        if (offset >= payload.Length)
        {
            return null;
        }
        
        var proofType = payload[offset];
        offset++;
        
        // Read proof data length
        if (offset + 4 > payload.Length)
        {
            return null;
        }
        
        var proofLength = BitConverter.ToInt32(payload, offset);
        offset += 4;
        
        MembershipWitness? witness = null;
        WhitelistCommitment? commitment = null;
        PaymentProof? payment = null;
        
        // Proof bytes are skipped by length even for an unrecognised proof type. That keeps the
        // message offset correct, and the proof just stays absent.
        if (proofLength > 0)
        {
            if (offset + proofLength > payload.Length)
            {
                return null;
            }
            
            var proofBytes = payload.AsSpan(offset, proofLength).ToArray();
            offset += proofLength;
            
            // Parse proof based on type
            switch (proofType)
            {
                case ProofType.ZkProof:
                    (witness, commitment) = ParseZkProof(proofBytes);
                    break;
                    
                case ProofType.Payment:
                    payment = ParsePaymentProof(proofBytes);
                    break;
                    
                case ProofType.Both:
                    // Parse both
                    (witness, commitment, payment) = ParseBothProofs(proofBytes);
                    break;
            }
        }
        
        // Read encrypted message
        var messageBytes = payload.AsSpan(offset);
        if (messageBytes.Length == 0)
        {
            return null;
        }
        
        var message = ParseEncryptedMessage(messageBytes);
        if (message == null)
        {
            return null;
        }
        
        return new ParsedPayload(pow, message, messageBytes.ToArray(), witness, commitment, payment);
    }
    
    /// <summary>
    /// Parses a serialized payment proof.
    /// </summary>
    private static PaymentProof? ParsePaymentProof(byte[] proofBytes)
    {
        try
        {
            return PaymentProof.Deserialize(proofBytes);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Parses both ZK proof and payment from combined bytes.
    /// </summary>
    private static (MembershipWitness? Witness, WhitelistCommitment? Commitment, PaymentProof? Payment) ParseBothProofs(byte[] proofBytes)
    {
        try
        {
            if (proofBytes.Length < 4)
            {
                return (null, null, null);
            }
            
            // First part: ZK proof
            var zkLength = BitConverter.ToInt32(proofBytes, 0);
            // The ZK part must have positive length and fit in the buffer. Whatever follows it,
            // possibly zero bytes, is handed to the payment parser.
            if (zkLength <= 0 || zkLength > proofBytes.Length - 4)
            {
                return (null, null, null);
            }
            
            var zkBytes = new byte[zkLength];
            Array.Copy(proofBytes, 4, zkBytes, 0, zkLength);
            
            // Second part: payment proof
            var paymentOffset = 4 + zkLength;
            var paymentBytes = new byte[proofBytes.Length - paymentOffset];
            Array.Copy(proofBytes, paymentOffset, paymentBytes, 0, paymentBytes.Length);
            
            var (witness, commitment) = ParseZkProof(zkBytes);
            var payment = ParsePaymentProof(paymentBytes);
            
            return (witness, commitment, payment);
        }
        catch
        {
            return (null, null, null);
        }
    }

    private static ProofOfWork? ParseProofOfWork(ReadOnlySpan<byte> json)
    {
        // Deserialization is case-sensitive by default with System.Text.Json, so the JSON keys
        // must match these property names exactly.
        var dto = JsonSerializer.Deserialize<ProofOfWorkDto>(json);
        if (dto == null)
        {
            return null;
        }

        return new ProofOfWork
        {
            Algorithm = dto.Algorithm ?? HashcashProofOfWork.AlgorithmName,
            Difficulty = dto.Difficulty,
            Nonce = Convert.FromBase64String(dto.Nonce ?? ""),
            MessageHash = Convert.FromBase64String(dto.MessageHash ?? ""),
            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(dto.TimestampMs)
        };
    }

    private static EncryptedMessage? ParseEncryptedMessage(ReadOnlySpan<byte> json)
    {
        var dto = JsonSerializer.Deserialize<EncryptedMessageDto>(json);
        if (dto == null)
        {
            return null;
        }

        return new EncryptedMessage
        {
            Id = dto.Id,
            Version = dto.Version,
            SenderSigningKey = Convert.FromBase64String(dto.SenderSigningKey ?? ""),
            SenderEncryptionKey = Convert.FromBase64String(dto.SenderEncryptionKey ?? ""),
            Recipients = (dto.Recipients ?? Array.Empty<RecipientKeyInfoDto>())
                .Select(r => new RecipientKeyInfo
                {
                    RecipientKeyHash = Convert.FromBase64String(r.RecipientKeyHash ?? ""),
                    EncryptedKey = Convert.FromBase64String(r.EncryptedKey ?? "")
                }).ToArray(),
            EncryptedBody = Convert.FromBase64String(dto.EncryptedBody ?? ""),
            Nonce = Convert.FromBase64String(dto.Nonce ?? ""),
            TimestampMs = dto.TimestampMs,
            Signature = Convert.FromBase64String(dto.Signature ?? "")
        };
    }
    
    /// <summary>
    /// Parses serialized ZK proof into witness and commitment.
    /// Format: 4 bytes witness length + witness bytes + commitment bytes
    /// </summary>
    private static (MembershipWitness?, WhitelistCommitment?) ParseZkProof(byte[] zkBytes)
    {
        try
        {
            if (zkBytes.Length < 4)
            {
                return (null, null);
            }
            
            var witnessLength = BitConverter.ToInt32(zkBytes, 0);
            // witnessLength must be positive and fit within the buffer, and the remainder is all
            // commitment. For example, a 50-byte input with witnessLength 30 leaves 16 commitment
            // bytes.
            if (witnessLength <= 0 || witnessLength > zkBytes.Length - 4)
            {
                return (null, null);
            }
            
            var witnessBytes = new byte[witnessLength];
            Array.Copy(zkBytes, 4, witnessBytes, 0, witnessLength);
            
            var commitmentBytes = new byte[zkBytes.Length - 4 - witnessLength];
            Array.Copy(zkBytes, 4 + witnessLength, commitmentBytes, 0, commitmentBytes.Length);
            
            var witness = MembershipWitness.Deserialize(witnessBytes);
            var commitment = WhitelistCommitment.Deserialize(commitmentBytes);
            
            return (witness, commitment);
        }
        catch
        {
            return (null, null);
        }
    }
    
    /// <summary>
    /// Creates a Version 2 payload from PoW, optional ZK proof, and message.
    /// </summary>
    public static byte[] CreatePayloadV2(
        byte[] powJson,
        byte[] messageJson,
        MembershipWitness? witness = null,
        WhitelistCommitment? commitment = null)
    {
        // Serialize ZK proof if present
        byte[] zkBytes;
        // The ZK section is written only when both halves are present. With only one, the section
        // is left empty and the reader sees length 0.
        if (witness != null && commitment != null)
        {
            var witnessBytes = witness.Serialize();
            var commitmentBytes = commitment.Serialize();
            zkBytes = new byte[4 + witnessBytes.Length + commitmentBytes.Length];
            // The layout written here matches what ParseZkProof reads: a 4-byte witness length,
            // the witness, then the commitment.
            BitConverter.TryWriteBytes(zkBytes.AsSpan(0, 4), witnessBytes.Length);
            witnessBytes.CopyTo(zkBytes.AsSpan(4));
            commitmentBytes.CopyTo(zkBytes.AsSpan(4 + witnessBytes.Length));
        }
        else
        {
            zkBytes = Array.Empty<byte>();
        }
        
        // The buffer size is 1 version byte plus two 4-byte length fields plus the three sections.
        // The offsets below must add up to exactly this.
        var payload = new byte[1 + 4 + powJson.Length + 4 + zkBytes.Length + messageJson.Length];
        var offset = 0;
        
        // Version
        payload[offset++] = PayloadVersion2;
        
        // PoW length
        BitConverter.TryWriteBytes(payload.AsSpan(offset, 4), powJson.Length);
        offset += 4;
        
        // PoW JSON
        powJson.CopyTo(payload.AsSpan(offset));
        offset += powJson.Length;
        
        // ZK proof length
        BitConverter.TryWriteBytes(payload.AsSpan(offset, 4), zkBytes.Length);
        offset += 4;
        
        // ZK proof
        zkBytes.CopyTo(payload.AsSpan(offset));
        offset += zkBytes.Length;
        
        // Message JSON
        messageJson.CopyTo(payload.AsSpan(offset));
        
        return payload;
    }
    
    /// <summary>
    /// Creates a Version 3 payload from PoW, proofs, and message.
    /// </summary>
    public static byte[] CreatePayloadV3(
        byte[] powJson,
        byte[] messageJson,
        MembershipWitness? witness = null,
        WhitelistCommitment? commitment = null,
        PaymentProof? payment = null)
    {
        // The proof type is chosen from which proofs are complete. A witness without a commitment,
        // or the reverse, counts as no ZK proof.
        var hasZk = witness != null && commitment != null;
        var hasPayment = payment != null;
        
        byte proofType;
        byte[] proofBytes;
        
        if (hasZk && hasPayment)
        {
            proofType = ProofType.Both;
            // Serialize both: ZK proof first, then payment
            var zkBytes = SerializeZkProof(witness!, commitment!);
            var paymentBytes = payment!.Serialize();
            proofBytes = new byte[4 + zkBytes.Length + paymentBytes.Length];
            BitConverter.TryWriteBytes(proofBytes.AsSpan(0, 4), zkBytes.Length);
            zkBytes.CopyTo(proofBytes.AsSpan(4));
            paymentBytes.CopyTo(proofBytes.AsSpan(4 + zkBytes.Length));
        }
        else if (hasZk)
        {
            proofType = ProofType.ZkProof;
            proofBytes = SerializeZkProof(witness!, commitment!);
        }
        else if (hasPayment)
        {
            proofType = ProofType.Payment;
            proofBytes = payment!.Serialize();
        }
        else
        {
            proofType = ProofType.None;
            proofBytes = Array.Empty<byte>();
        }
        
        // The size adds one proof-type byte over V2, which matches the 5 bytes reserved after the
        // PoW in TryParseV3.
        var payload = new byte[1 + 4 + powJson.Length + 1 + 4 + proofBytes.Length + messageJson.Length];
        var offset = 0;
        
        // Version
        payload[offset++] = PayloadVersion3;
        
        // PoW length
        BitConverter.TryWriteBytes(payload.AsSpan(offset, 4), powJson.Length);
        offset += 4;
        
        // PoW JSON
        powJson.CopyTo(payload.AsSpan(offset));
        offset += powJson.Length;
        
        // Proof type
        payload[offset++] = proofType;
        
        // Proof data length
        BitConverter.TryWriteBytes(payload.AsSpan(offset, 4), proofBytes.Length);
        offset += 4;
        
        // Proof data
        proofBytes.CopyTo(payload.AsSpan(offset));
        offset += proofBytes.Length;
        
        // Message JSON
        messageJson.CopyTo(payload.AsSpan(offset));
        
        return payload;
    }
    
    private static byte[] SerializeZkProof(MembershipWitness witness, WhitelistCommitment commitment)
    {
        var witnessBytes = witness.Serialize();
        var commitmentBytes = commitment.Serialize();
        var result = new byte[4 + witnessBytes.Length + commitmentBytes.Length];
        
        BitConverter.TryWriteBytes(result.AsSpan(0, 4), witnessBytes.Length);
        witnessBytes.CopyTo(result.AsSpan(4));
        commitmentBytes.CopyTo(result.AsSpan(4 + witnessBytes.Length));
        
        return result;
    }

    /// <summary>
    /// Computes the SHA256 hash of the message (for PoW verification).
    /// </summary>
    public static byte[] ComputeMessageHash(byte[] serializedMessage)
    {
        // The hash covers the serialized message bytes exactly as they are, so the sender and the
        // validator must hash identical bytes.
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        return sha256.ComputeHash(serializedMessage);
    }

    // DTOs for JSON deserialization
    private sealed class ProofOfWorkDto
    {
        public string? Algorithm { get; set; }
        public int Difficulty { get; set; }
        public string? Nonce { get; set; }
        public string? MessageHash { get; set; }
        public long TimestampMs { get; set; }
    }

    private sealed class EncryptedMessageDto
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public string? SenderSigningKey { get; set; }
        public string? SenderEncryptionKey { get; set; }
        public RecipientKeyInfoDto[]? Recipients { get; set; }
        public string? EncryptedBody { get; set; }
        public string? Nonce { get; set; }
        public long TimestampMs { get; set; }
        public string? Signature { get; set; }
    }

    private sealed class RecipientKeyInfoDto
    {
        public string? RecipientKeyHash { get; set; }
        public string? EncryptedKey { get; set; }
    }
}

/// <summary>
/// Contains the parsed Proof of Work (always visible for validation) 
/// and the encrypted message (hidden from validators).
/// May also contain ZK proof for whitelist-based spam prevention.
/// </summary>
public sealed record ParsedPayload(
    ProofOfWork Pow,
    EncryptedMessage Message,
    byte[] SerializedMessage,
    MembershipWitness? ZkWitness,
    WhitelistCommitment? ZkCommitment,
    PaymentProof? Payment)
{
    /// <summary>
    /// Returns true if this message includes a ZK proof for whitelist membership.
    /// </summary>
    public bool HasZkProof => ZkWitness != null && ZkCommitment != null;
    
    /// <summary>
    /// Returns true if this message includes a payment proof.
    /// </summary>
    public bool HasPayment => Payment != null;
}
