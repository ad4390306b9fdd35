/*
 * Publishes a Merkle whitelist root with its depth, owner key, creation time and a commitment
 * version, and round-trips it through a binary or Base64 form. The leading format byte is separate
 * from the Version property, whose value comes from the caller.
 */
namespace BraviVex.Spam.ZeroKnowledge;

public sealed class WhitelistCommitment
{
    public byte[] Root { get; }

    public int TreeDepth { get; }

    public byte[] OwnerPublicKey { get; }

    public DateTimeOffset CreatedAt { get; }

    public int Version { get; }

    public WhitelistCommitment(byte[] root, int treeDepth, byte[] ownerPublicKey, DateTimeOffset createdAt, int version)
    {
        Root = root ?? throw new ArgumentNullException(nameof(root));
        TreeDepth = treeDepth;
        OwnerPublicKey = ownerPublicKey ?? throw new ArgumentNullException(nameof(ownerPublicKey));
        CreatedAt = createdAt;
        Version = version;

        // Only 32-byte roots are accepted, the size of a SHA-256 hash; Deserialize relies on this
        // to reject a root cut short by the end of the data.
        if (root.Length != 32)
        {
            throw new ArgumentException("Root must be 32 bytes", nameof(root));
        }
    }

    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // Layout: format byte 1, 32-byte root, int32 depth, int32 key length and the key bytes,
        // int64 UTC ticks, int32 commitment version.
        writer.Write((byte)1);
        writer.Write(Root);
        writer.Write(TreeDepth);
        writer.Write(OwnerPublicKey.Length);
        writer.Write(OwnerPublicKey);
        writer.Write(CreatedAt.UtcTicks);
        writer.Write(Version);

        return ms.ToArray();
    }

    public static WhitelistCommitment Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        byte version = reader.ReadByte();
        if (version != 1)
        {
            throw new InvalidDataException($"Unknown commitment format version: {version}");
        }

        byte[] root = reader.ReadBytes(32);
        int treeDepth = reader.ReadInt32();
        int keyLength = reader.ReadInt32();
        // The key cannot be longer than the bytes left, which stops a corrupt length from driving
        // an oversized read.
        if (keyLength < 0 || keyLength > ms.Length - ms.Position)
        {
            throw new InvalidDataException($"Invalid owner key length: {keyLength}");
        }

        byte[] ownerPublicKey = reader.ReadBytes(keyLength);
        long ticks = reader.ReadInt64();
        // The ticks were written as UTC, so a zero offset restores the same instant.
        DateTimeOffset createdAt = new(ticks, TimeSpan.Zero);
        int commitmentVersion = reader.ReadInt32();

        return new WhitelistCommitment(root, treeDepth, ownerPublicKey, createdAt, commitmentVersion);
    }

    public string ToBase64() => Convert.ToBase64String(Serialize());

    public static WhitelistCommitment FromBase64(string base64) => Deserialize(Convert.FromBase64String(base64));

    public string RootHex => Convert.ToHexString(Root).ToLowerInvariant();
}
