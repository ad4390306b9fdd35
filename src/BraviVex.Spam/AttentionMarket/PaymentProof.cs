using System.Security.Cryptography;

namespace BraviVex.Spam.AttentionMarket;

/// <summary>
/// Proof that a sender paid a recipient's attention price: the paid invoice, its payment hash and
/// amount, and the preimage that settles it.
/// </summary>
public sealed record PaymentProof
{
    public int Version { get; init; } = 1;

    /// <summary>SHA-256 of the payment preimage (32 bytes).</summary>
    public byte[] PaymentHash { get; init; } = [];

    public ulong AmountSats { get; init; }

    /// <summary>The BOLT11 invoice that was paid.</summary>
    public string Invoice { get; init; } = "";

    /// <summary>The payment preimage (32 bytes); a proof without it is not valid.</summary>
    public byte[]? Preimage { get; init; }

    /// <summary>When the payment was made.</summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Checks the structure, the payment hash when one is expected, the minimum amount, the age,
    /// and that the preimage hashes to PaymentHash.
    /// </summary>
    public PaymentVerificationResult Validate(byte[]? expectedPaymentHash, ulong minimumSats, TimeSpan maxAge)
    {
        if (PaymentHash.Length != 32)
            return PaymentVerificationResult.Failure("Payment hash must be 32 bytes");
        if (string.IsNullOrWhiteSpace(Invoice))
            return PaymentVerificationResult.Failure("Payment proof has no invoice");
        if (expectedPaymentHash != null && !CryptographicOperations.FixedTimeEquals(expectedPaymentHash, PaymentHash))
            return PaymentVerificationResult.Failure("Payment hash does not match the expected invoice");
        if (AmountSats < minimumSats)
            return PaymentVerificationResult.Failure($"Payment of {AmountSats} sats is below the minimum of {minimumSats} sats");
        if (DateTimeOffset.UtcNow - Timestamp > maxAge)
            return PaymentVerificationResult.Failure("Payment proof is too old");
        if (Preimage == null || !Lightning.LnurlInvoiceService.ValidatePreimage(Preimage, PaymentHash))
            return PaymentVerificationResult.Failure("Preimage does not match the payment hash");

        return new PaymentVerificationResult { IsValid = true, VerifiedAmountSats = AmountSats };
    }

    /// <summary>
    /// Serializes this proof to bytes for network transmission.
    /// </summary>
    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // This write order is the wire format, and Deserialize reads the fields in the same order.
        writer.Write(Version);
        writer.Write(PaymentHash.Length);
        writer.Write(PaymentHash);
        writer.Write(AmountSats);
        writer.Write(Invoice);
        // A length of zero stands for no preimage.
        writer.Write(Preimage?.Length ?? 0);
        writer.Write(Preimage ?? []);
        writer.Write(Timestamp.ToUnixTimeMilliseconds());

        return ms.ToArray();
    }

    /// <summary>
    /// Deserializes a proof; truncated or malformed input throws.
    /// </summary>
    public static PaymentProof Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        var version = reader.ReadInt32();
        var paymentHash = ReadExactly(reader, reader.ReadInt32());
        var amountSats = reader.ReadUInt64();
        var invoice = reader.ReadString();
        var preimageLength = reader.ReadInt32();
        var preimage = preimageLength == 0 ? null : ReadExactly(reader, preimageLength);
        var timestampMs = reader.ReadInt64();

        if (ms.Position != data.Length)
            throw new FormatException("Trailing bytes after payment proof");

        return new PaymentProof
        {
            Version = version,
            PaymentHash = paymentHash,
            AmountSats = amountSats,
            Invoice = invoice,
            Preimage = preimage,
            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(timestampMs)
        };
    }

    private static byte[] ReadExactly(BinaryReader reader, int length)
    {
        if (length < 0 || length > 1024)
            throw new FormatException("Invalid field length in payment proof");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException("Payment proof is truncated");
        return bytes;
    }
}
