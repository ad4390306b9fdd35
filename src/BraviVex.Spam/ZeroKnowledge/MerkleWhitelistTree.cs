/*
 * Builds a fixed-size SHA-256 Merkle tree over whitelist values, produces inclusion witnesses for
 * its leaves, and checks witnesses against a root. Values become leaves by hashing behind a 0x00
 * prefix, inner nodes hash their two children behind a 0x01 prefix, and unused slots are padded
 * with the hash of empty input. BuildTree keeps every layer, so witness generation reads siblings
 * straight from memory, while the static verification methods work from a witness and a 32-byte
 * root with no tree instance. Trees can also be written out layer by layer and read back without
 * rehashing.
 */
using System.Security.Cryptography;

namespace BraviVex.Spam.ZeroKnowledge;

public sealed class MerkleWhitelistTree
{
    /// <summary>
    /// Every tree holds exactly this many leaves once padded.
    /// </summary>
    public const int FixedTreeSize = 1024;

    private static readonly byte[] EmptyLeafHash = SHA256.HashData([]);

    private readonly List<byte[]> _leaves;
    private readonly List<List<byte[]>> _layers;
    private readonly int _treeDepth;

    public MerkleWhitelistTree(IEnumerable<byte[]> leafValues)
    {
        // Each value is hashed here, so inputs of any length become 32-byte leaves.
        List<byte[]> leaves = leafValues.Select(ComputeLeafHash).ToList();

        while (leaves.Count < FixedTreeSize)
        {
            leaves.Add(EmptyLeafHash);
        }

        // Padding only fills up to the fixed size, so this check catches inputs that already
        // exceeded it.
        if (leaves.Count > FixedTreeSize)
        {
            throw new ArgumentException($"Too many entries. Maximum is {FixedTreeSize}.", nameof(leafValues));
        }

        _leaves = leaves;
        // With 1024 leaves this is ceil(log2 1024) = 10, one less than the 11 layers BuildTree
        // produces.
        _treeDepth = (int)Math.Ceiling(Math.Log2(FixedTreeSize));
        _layers = BuildTree();
    }

    public static MerkleWhitelistTree FromPublicKeys(IEnumerable<byte[]> publicKeys)
        => new(publicKeys);

    public static MerkleWhitelistTree FromAddresses(IEnumerable<string> addresses)
        => new(addresses.Select(addr => System.Text.Encoding.UTF8.GetBytes(addr)).ToList());

    public byte[] Root => _layers[^1][0];

    public int Depth => _treeDepth;

    /// <summary>
    /// Scans all leaves and counts those that differ from the padding hash.
    /// </summary>
    public int EntryCount => _leaves.Count(l => !l.SequenceEqual(EmptyLeafHash));

    public MembershipWitness? GenerateWitness(byte[] value)
    {
        byte[] leafHash = ComputeLeafHash(value);
        int leafIndex = FindLeafIndex(leafHash);
        if (leafIndex < 0)
        {
            return null;
        }

        return GenerateWitnessForIndex(leafIndex);
    }

    public MembershipWitness GenerateWitnessForIndex(int leafIndex)
    {
        if (leafIndex < 0 || leafIndex >= _leaves.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(leafIndex));
        }

        List<byte[]> siblingHashes = [];
        List<bool> pathIndices = [];

        int currentIndex = leafIndex;

        // Walks from the leaf up to the layer below the root; for index 5 the first levels take
        // siblings 4, 3 and 0 with flags right, left, right, and every later level is left because
        // the index has reached 0.
        for (int level = 0; level < _layers.Count - 1; level++)
        {
            bool isRight = currentIndex % 2 == 1;
            int siblingIndex = isRight ? currentIndex - 1 : currentIndex + 1;

            // A true flag means the current node is the right child, so its sibling is hashed on
            // the left during verification.
            pathIndices.Add(isRight);

            if (siblingIndex < _layers[level].Count)
            {
                siblingHashes.Add(_layers[level][siblingIndex]);
            }
            else
            {
                siblingHashes.Add(EmptyLeafHash);
            }

            currentIndex /= 2;
        }

        return new MembershipWitness(leafIndex, _leaves[leafIndex], siblingHashes, pathIndices);
    }

    public bool VerifyWitness(MembershipWitness witness) => VerifyWitness(witness, Root);

    public static bool VerifyWitness(MembershipWitness witness, byte[] expectedRoot)
    {
        ArgumentNullException.ThrowIfNull(witness);
        if (expectedRoot == null || expectedRoot.Length != 32)
        {
            throw new ArgumentException("Expected root must be 32 bytes", nameof(expectedRoot));
        }

        // Rehashes upward from the leaf, placing each sibling on the side its flag gives, and
        // accepts only if the result equals the expected root byte for byte.
        byte[] currentHash = witness.LeafHash;

        for (int i = 0; i < witness.SiblingHashes.Count; i++)
        {
            byte[] sibling = witness.SiblingHashes[i];

            if (witness.PathIndices[i])
            {
                currentHash = CombineHashes(sibling, currentHash);
            }
            else
            {
                currentHash = CombineHashes(currentHash, sibling);
            }
        }

        return currentHash.SequenceEqual(expectedRoot);
    }

    public static bool VerifyMembership(byte[] value, MembershipWitness witness, byte[] commitment)
    {
        byte[] expectedLeafHash = ComputeLeafHash(value);

        // Comparing the leaf hash first binds the witness to this exact value before its path is
        // checked.
        if (!witness.LeafHash.SequenceEqual(expectedLeafHash))
        {
            return false;
        }

        return VerifyWitness(witness, commitment);
    }

    /// <summary>
    /// Stamps the current root and depth with the current UTC time and commitment version 1.
    /// </summary>
    public WhitelistCommitment CreateCommitment(byte[] ownerPublicKey)
        => new(Root, _treeDepth, ownerPublicKey, DateTimeOffset.UtcNow, 1);

    private List<List<byte[]>> BuildTree()
    {
        // Layer 0 is the leaf list itself; each later layer halves the count, from 1024 down to
        // the single root node.
        List<List<byte[]>> layers = [_leaves];
        List<byte[]> currentLayer = _leaves;

        while (currentLayer.Count > 1)
        {
            List<byte[]> nextLayer = [];

            for (int i = 0; i < currentLayer.Count; i += 2)
            {
                byte[] left = currentLayer[i];
                byte[] right = i + 1 < currentLayer.Count
                    ? currentLayer[i + 1]
                    : EmptyLeafHash;

                nextLayer.Add(CombineHashes(left, right));
            }

            layers.Add(nextLayer);
            currentLayer = nextLayer;
        }

        return layers;
    }

    /// <summary>
    /// Linear scan; a value present more than once resolves to its lowest index.
    /// </summary>
    private int FindLeafIndex(byte[] leafHash)
    {
        for (int i = 0; i < _leaves.Count; i++)
        {
            if (_leaves[i].SequenceEqual(leafHash))
            {
                return i;
            }
        }
        return -1;
    }

    public static byte[] ComputeLeafHash(byte[] value)
    {
        // The 0x00 prefix here and 0x01 in CombineHashes keep leaf inputs and inner-node inputs
        // distinct.
        byte[] prefixed = new byte[value.Length + 1];
        prefixed[0] = 0x00;
        value.CopyTo(prefixed, 1);
        return SHA256.HashData(prefixed);
    }

    public static byte[] CombineHashes(byte[] left, byte[] right)
    {
        byte[] combined = new byte[1 + left.Length + right.Length];
        combined[0] = 0x01;
        left.CopyTo(combined, 1);
        right.CopyTo(combined, 1 + left.Length);
        return SHA256.HashData(combined);
    }

    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        // Layout: version byte 1, int32 depth, int32 layer count, then for each layer an int32
        // count followed by its raw hashes.
        writer.Write((byte)1);
        writer.Write(_treeDepth);
        writer.Write(_layers.Count);

        foreach (List<byte[]> layer in _layers)
        {
            writer.Write(layer.Count);
            foreach (byte[] leaf in layer)
            {
                writer.Write(leaf);
            }
        }

        return ms.ToArray();
    }

    public static MerkleWhitelistTree Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var reader = new BinaryReader(ms);

        byte version = reader.ReadByte();
        if (version != 1)
        {
            throw new InvalidDataException($"Unknown tree version: {version}");
        }

        int treeDepth = reader.ReadInt32();
        int layerCount = reader.ReadInt32();
        // Each layer needs at least a 4-byte count, which bounds how many layers the remaining
        // bytes can hold.
        if (layerCount <= 0 || layerCount > (ms.Length - ms.Position) / 4)
        {
            throw new InvalidDataException($"Invalid layer count: {layerCount}");
        }

        List<List<byte[]>> layers = [];
        for (int i = 0; i < layerCount; i++)
        {
            int leafCount = reader.ReadInt32();
            // Each hash takes 32 bytes, so this bounds the count before the layer is allocated.
            if (leafCount <= 0 || leafCount > (ms.Length - ms.Position) / 32)
            {
                throw new InvalidDataException($"Invalid leaf count: {leafCount}");
            }

            List<byte[]> layer = new(leafCount);
            for (int j = 0; j < leafCount; j++)
            {
                byte[] leaf = reader.ReadBytes(32);
                layer.Add(leaf);
            }
            layers.Add(layer);
        }

        return new MerkleWhitelistTree(layers, treeDepth);
    }

    /// <summary>
    /// Adopts the read layers as they are: layer 0 becomes the leaves and the last layer's first
    /// hash becomes Root.
    /// </summary>
    private MerkleWhitelistTree(List<List<byte[]>> layers, int treeDepth)
    {
        _layers = layers;
        _leaves = layers[0];
        _treeDepth = treeDepth;
    }
}
