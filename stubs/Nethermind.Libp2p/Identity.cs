// Stand-in for Nethermind.Libp2p (not served here): a peer identity with an Ed25519 key and the
// PeerId libp2p derives from it (base58 of the identity multihash of the protobuf public key).
using NSec.Cryptography;

namespace Nethermind.Libp2p.Core.Dto
{
    public enum KeyType
    {
        Ed25519 = 1
    }
}

namespace Nethermind.Libp2p.Core
{
    using Nethermind.Libp2p.Core.Dto;

    public sealed class PeerId(string value)
    {
        private const string Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

        public static PeerId FromEd25519PublicKey(byte[] publicKey)
        {
            // protobuf PublicKey { Type = Ed25519 (1), Data = key } inside an identity multihash.
            byte[] multihash = [0x00, (byte)(4 + publicKey.Length), 0x08, 0x01, 0x12, (byte)publicKey.Length, .. publicKey];
            return new PeerId(Base58(multihash));
        }

        private static string Base58(byte[] data)
        {
            var number = new System.Numerics.BigInteger(data, isUnsigned: true, isBigEndian: true);
            var text = new System.Text.StringBuilder();
            while (number > 0)
            {
                text.Insert(0, Alphabet[(int)(number % 58)]);
                number /= 58;
            }
            return new string('1', data.TakeWhile(b => b == 0).Count()) + text;
        }

        public override string ToString() => value;
        public override bool Equals(object? obj) => obj is PeerId other && other.ToString() == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public sealed class Identity
    {
        private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

        /// <summary>Uses the given 32-byte Ed25519 private key, or makes a new one.</summary>
        public Identity(byte[]? privateKey = null, KeyType keyType = KeyType.Ed25519)
        {
            if (keyType != KeyType.Ed25519)
                throw new NotSupportedException("Only Ed25519 identities are supported");
            if (privateKey == null)
            {
                using var created = Key.Create(Algorithm, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
                privateKey = created.Export(KeyBlobFormat.RawPrivateKey);
            }
            ImportECPrivateKey(privateKey, 0);
        }

        /// <summary>The raw Ed25519 private key, which LibP2pNetworkAdapter persists.</summary>
        public byte[] PrivateKey { get; private set; } = [];

        public PeerId PeerId { get; private set; } = null!;

        /// <summary>Replaces the key with a persisted raw private key starting at offset.</summary>
        public void ImportECPrivateKey(byte[] key, int offset)
        {
            using var imported = Key.Import(Algorithm, key.AsSpan(offset), KeyBlobFormat.RawPrivateKey);
            PrivateKey = key[offset..];
            PeerId = PeerId.FromEd25519PublicKey(imported.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        }
    }
}
