/*
 * Carries a Merkle inclusion path for one leaf and converts it to and from a compact binary or
 * Base64 form. The layout is a version byte of 1, the leaf index as an int32, the raw leaf hash
 * with no length prefix, an int32 sibling count, each raw sibling, then the path flags packed one
 * bit per level. Deserialize reads every hash as exactly 32 bytes, the size of a SHA-256 output.
 */
using System.Security.Cryptography;

namespace BraviVex.Spam.ZeroKnowledge;

public sealed class MembershipWitness
{
    public int LeafIndex { get; }

    public byte[] LeafHash { get; }

    public IReadOnlyList<byte[]> SiblingHashes { get; }

    public IReadOnlyList<bool> PathIndices { get; }

    public MembershipWitness(int leafIndex, byte[] leafHash, IEnumerable<byte[]> siblingHashes, IEnumerable<bool> pathIndices)
    {
        LeafIndex = leafIndex;
        LeafHash = leafHash ?? throw new ArgumentNullException(nameof(leafHash));
        SiblingHashes = siblingHashes?.ToList() ?? throw new ArgumentNullException(nameof(siblingHashes));
        PathIndices = pathIndices?.ToList() ?? throw new ArgumentNullException(nameof(pathIndices));

        // Each level of the path needs one sibling and one flag, so the two lists must pair up.
        if (SiblingHashes.Count != PathIndices.Count)
        {
            throw new ArgumentException("Sibling hashes and path indices must have the same length");
        }
    }

    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        writer.Write((byte)1);
        writer.Write(LeafIndex);
        writer.Write(LeafHash);
        writer.Write(SiblingHashes.Count);

        foreach (byte[] sibling in SiblingHashes)
        {
            writer.Write(sibling);
        }

        // Flags are packed lowest bit first: ten flags need (10+7)/8 = 2 bytes, and flag 9 sets
        // bit 1 of byte 1.
        byte[] pathBytes = new byte[(PathIndices.Count + 7) / 8];
        for (int i = 0; i < PathIndices.Count; i++)
        {
            if (PathIndices[i])
            {
                pathBytes[i / 8] |= (byte)(1 << (i % 8));
            }
        }
        writer.Write(pathBytes);

        return ms.ToArray();
    }

    public static MembershipWitness Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        byte version = reader.ReadByte();
        if (version != 1)
        {
            throw new InvalidDataException($"Unknown witness version: {version}");
        }

        int leafIndex = reader.ReadInt32();
        byte[] leafHash = reader.ReadBytes(32);
        if (leafHash.Length != 32)
        {
            throw new InvalidDataException("Witness data is truncated");
        }

        int siblingCount = reader.ReadInt32();
        // Each sibling takes 32 bytes, so a count larger than the remaining bytes divided by 32
        // cannot be satisfied and is rejected before the list is allocated.
        if (siblingCount < 0 || siblingCount > (ms.Length - ms.Position) / 32)
        {
            throw new InvalidDataException($"Invalid sibling count: {siblingCount}");
        }

        var siblingHashes = new List<byte[]>(siblingCount);
        for (int i = 0; i < siblingCount; i++)
        {
            siblingHashes.Add(reader.ReadBytes(32));
        }

        // The same rounding as in Serialize gives the packed flag length; fewer bytes back means
        // the data ended early.
        byte[] pathBytes = reader.ReadBytes((siblingCount + 7) / 8);
        if (pathBytes.Length != (siblingCount + 7) / 8)
        {
            throw new InvalidDataException("Witness data is truncated");
        }

        var pathIndices = new List<bool>(siblingCount);
        for (int i = 0; i < siblingCount; i++)
        {
            pathIndices.Add((pathBytes[i / 8] & (1 << (i % 8))) != 0);
        }

        return new MembershipWitness(leafIndex, leafHash, siblingHashes, pathIndices);
    }

    public string ToBase64() => Convert.ToBase64String(Serialize());

    public static MembershipWitness FromBase64(string base64) => Deserialize(Convert.FromBase64String(base64));
}
