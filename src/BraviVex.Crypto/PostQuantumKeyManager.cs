using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Prng;

namespace BraviVex.Crypto;

/// <summary>
/// Post-quantum cryptographic operations using ML-DSA-65 and ML-KEM-768.
/// Provides key generation, signing, and encapsulation/decapsulation.
/// 
/// Key sizes:
/// - ML-DSA-65 public key: 1952 bytes
/// - ML-DSA-65 private key: 4032 bytes
/// - ML-KEM-768 public key: 1184 bytes
/// - ML-KEM-768 private key: 2400 bytes
/// - ML-KEM-768 ciphertext: 1088 bytes
/// </summary>
public sealed class PostQuantumKeyManager
{
    private readonly SecureRandom _secureRandom;

    public PostQuantumKeyManager()
    {
        // One generator is shared by both random key-generation methods of this instance.
        _secureRandom = new SecureRandom();
    }

    // ==================== ML-DSA-65 (Signatures) ====================

    /// <summary>
    /// Generates a random ML-DSA-65 keypair.
    /// </summary>
    public (byte[] PublicKey, byte[] PrivateKey) GenerateMlDsaKeyPair()
    {
        var keyGenParams = new MLDsaKeyGenerationParameters(_secureRandom, MLDsaParameters.ml_dsa_65);
        var keyPairGen = new MLDsaKeyPairGenerator();
        keyPairGen.Init(keyGenParams);

        var keyPair = keyPairGen.GenerateKeyPair();
        // The encoded forms are what the sign, verify, encapsulate and decapsulate methods expect
        // back. Their lengths must match the size checks in those methods.
        var publicKey = ((MLDsaPublicKeyParameters)keyPair.Public).GetEncoded();
        var privateKey = ((MLDsaPrivateKeyParameters)keyPair.Private).GetEncoded();

        return (publicKey, privateKey);
    }

    /// <summary>
    /// Generates an ML-DSA-65 keypair from a deterministic seed.
    /// Uses the seed to initialize the secure random generator.
    /// </summary>
    /// <param name="seed">32-byte seed for deterministic key generation</param>
    public (byte[] PublicKey, byte[] PrivateKey) GenerateMlDsaKeyPair(byte[] seed)
    {
        if (seed == null || seed.Length != 32)
            throw new ArgumentException("Seed must be exactly 32 bytes", nameof(seed));

        // Create a seeded random number generator
        var random = new DigestRandomGenerator(new Sha256Digest());
        // This seed is the only seed material, so the same 32-byte seed always reproduces the same
        // random stream. That makes the key pair the same for the same seed, and the keys are only
        // as secret as the seed.
        random.AddSeedMaterial(seed);
        var seededRandom = new SecureRandom(random);

        var keyGenParams = new MLDsaKeyGenerationParameters(seededRandom, MLDsaParameters.ml_dsa_65);
        var keyPairGen = new MLDsaKeyPairGenerator();
        keyPairGen.Init(keyGenParams);

        var keyPair = keyPairGen.GenerateKeyPair();
        var publicKey = ((MLDsaPublicKeyParameters)keyPair.Public).GetEncoded();
        var privateKey = ((MLDsaPrivateKeyParameters)keyPair.Private).GetEncoded();

        return (publicKey, privateKey);
    }

    // ==================== ML-KEM-768 (Key Encapsulation) ====================

    /// <summary>
    /// Generates a random ML-KEM-768 keypair.
    /// </summary>
    public (byte[] PublicKey, byte[] PrivateKey) GenerateMlKemKeyPair()
    {
        var keyGenParams = new MLKemKeyGenerationParameters(_secureRandom, MLKemParameters.ml_kem_768);
        var keyPairGen = new MLKemKeyPairGenerator();
        keyPairGen.Init(keyGenParams);

        var keyPair = keyPairGen.GenerateKeyPair();
        var publicKey = ((MLKemPublicKeyParameters)keyPair.Public).GetEncoded();
        var privateKey = ((MLKemPrivateKeyParameters)keyPair.Private).GetEncoded();

        return (publicKey, privateKey);
    }

    /// <summary>
    /// Generates an ML-KEM-768 keypair from a deterministic seed.
    /// Uses the seed to initialize the secure random generator.
    /// </summary>
    /// <param name="seed">32-byte seed for deterministic key generation</param>
    public (byte[] PublicKey, byte[] PrivateKey) GenerateMlKemKeyPair(byte[] seed)
    {
        if (seed == null || seed.Length != 32)
            throw new ArgumentException("Seed must be exactly 32 bytes", nameof(seed));

        // Create a seeded random number generator
        var random = new DigestRandomGenerator(new Sha256Digest());
        // This uses the same seeding as the ML-DSA overload. One seed fed to both methods drives
        // two separate generators, each starting from that seed.
        random.AddSeedMaterial(seed);
        var seededRandom = new SecureRandom(random);

        var keyGenParams = new MLKemKeyGenerationParameters(seededRandom, MLKemParameters.ml_kem_768);
        var keyPairGen = new MLKemKeyPairGenerator();
        keyPairGen.Init(keyGenParams);

        var keyPair = keyPairGen.GenerateKeyPair();
        var publicKey = ((MLKemPublicKeyParameters)keyPair.Public).GetEncoded();
        var privateKey = ((MLKemPrivateKeyParameters)keyPair.Private).GetEncoded();

        return (publicKey, privateKey);
    }

    // ==================== Signing and Verification ====================

    /// <summary>
    /// Signs data using ML-DSA-65.
    /// </summary>
    public byte[] SignMlDsa(byte[] data, byte[] privateKey)
    {
        // Empty data is rejected outright, on both the signing and verifying sides.
        if (data == null || data.Length == 0)
            throw new ArgumentException("Data cannot be null or empty", nameof(data));
        // The length check runs before FromEncoding, so a wrong-size key throws ArgumentException
        // here and not inside BouncyCastle.
        if (privateKey == null || privateKey.Length != 4032)
            throw new ArgumentException("Invalid ML-DSA-65 private key size", nameof(privateKey));

        var keyParams = MLDsaPrivateKeyParameters.FromEncoding(MLDsaParameters.ml_dsa_65, privateKey);
        var signer = new MLDsaSigner(MLDsaParameters.ml_dsa_65, true);
        signer.Init(true, keyParams);

        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Verifies an ML-DSA-65 signature.
    /// </summary>
    public bool VerifyMlDsa(byte[] data, byte[] signature, byte[] publicKey)
    {
        if (data == null || data.Length == 0)
            throw new ArgumentException("Data cannot be null or empty", nameof(data));
        if (signature == null || signature.Length == 0)
            throw new ArgumentException("Signature cannot be null or empty", nameof(signature));
        // Only the key length is checked up front. Content errors surface inside the try block and
        // are mapped to false.
        if (publicKey == null || publicKey.Length != 1952)
            throw new ArgumentException("Invalid ML-DSA-65 public key size", nameof(publicKey));

        try
        {
            var keyParams = MLDsaPublicKeyParameters.FromEncoding(MLDsaParameters.ml_dsa_65, publicKey);
            var signer = new MLDsaSigner(MLDsaParameters.ml_dsa_65, true);
            signer.Init(false, keyParams);

            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
        catch
        {
            // Any parse or verification exception is reported as false. A malformed key or
            // signature is therefore indistinguishable from a signature that simply fails.
            return false;
        }
    }

    // ==================== Encapsulation and Decapsulation ====================

    /// <summary>
    /// Encapsulates a shared secret using ML-KEM-768.
    /// Returns (sharedSecret, ciphertext).
    /// </summary>
    public (byte[] SharedSecret, byte[] Ciphertext) EncapsulateMlKem(byte[] publicKey)
    {
        if (publicKey == null || publicKey.Length != 1184)
            throw new ArgumentException("Invalid ML-KEM-768 public key size", nameof(publicKey));

        var keyParams = MLKemPublicKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, publicKey);
        var encapsulator = new MLKemEncapsulator(MLKemParameters.ml_kem_768);
        encapsulator.Init(keyParams);

        // Encapsulate fills both buffers. The ciphertext is sent to the key holder, while the
        // secret stays local.
        var sharedSecret = new byte[32]; // ML-KEM-768 shared secret is 32 bytes
        var ciphertext = new byte[1088];  // ML-KEM-768 ciphertext is 1088 bytes

        // The ciphertext comes first and the secret second. Swapping the arguments would put the
        // wrong bytes in each buffer.
        encapsulator.Encapsulate(ciphertext, sharedSecret);

        return (sharedSecret, ciphertext);
    }

    /// <summary>
    /// Decapsulates a shared secret using ML-KEM-768.
    /// </summary>
    public byte[] DecapsulateMlKem(byte[] ciphertext, byte[] privateKey)
    {
        if (ciphertext == null || ciphertext.Length != 1088)
            throw new ArgumentException("Invalid ML-KEM-768 ciphertext size", nameof(ciphertext));
        // 2400 bytes is the encoded ML-KEM-768 private key length produced by
        // GenerateMlKemKeyPair.
        if (privateKey == null || privateKey.Length != 2400)
            throw new ArgumentException("Invalid ML-KEM-768 private key size", nameof(privateKey));

        var keyParams = MLKemPrivateKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, privateKey);
        var decapsulator = new MLKemDecapsulator(MLKemParameters.ml_kem_768);
        decapsulator.Init(keyParams);

        var sharedSecret = new byte[32]; // ML-KEM-768 shared secret is 32 bytes
        // This yields the same 32 bytes the sender got from EncapsulateMlKem, provided the
        // ciphertext and private key match the encapsulation.
        decapsulator.Decapsulate(ciphertext, sharedSecret);

        return sharedSecret;
    }

    // ==================== Hybrid Mode Operations ====================

    /// <summary>
    /// Combines a classical X25519 shared secret with a PQ ML-KEM shared secret
    /// using HKDF-SHA256.
    /// </summary>
    /// <param name="classicalSecret">X25519 shared secret (32 bytes)</param>
    /// <param name="pqSecret">ML-KEM shared secret (32 bytes)</param>
    /// <returns>Combined 32-byte shared secret</returns>
    public static byte[] CombineHybridSecrets(byte[] classicalSecret, byte[] pqSecret)
    {
        // Both inputs must be exactly 32 bytes. The 64-byte buffer and the fixed copy offsets
        // depend on this.
        if (classicalSecret == null || classicalSecret.Length != 32)
            throw new ArgumentException("Invalid classical secret size", nameof(classicalSecret));
        if (pqSecret == null || pqSecret.Length != 32)
            throw new ArgumentException("Invalid PQ secret size", nameof(pqSecret));

        // Concatenate the two secrets
        var combined = new byte[64];
        // The classical secret occupies bytes 0–31 and the PQ secret bytes 32–63. Both sides must
        // use this order, because swapping the secrets yields a different session key.
        Buffer.BlockCopy(classicalSecret, 0, combined, 0, 32);
        Buffer.BlockCopy(pqSecret, 0, combined, 32, 32);

        // Use HKDF-SHA256 to derive a 32-byte session key
        using var hkdf = new HKDF(HashAlgorithmName.SHA256, combined);
        var sessionKey = new byte[32];
        // Info and context are both empty, so the session key depends only on the 64 concatenated
        // bytes.
        hkdf.DeriveKey(ReadOnlySpan<byte>.Empty, sessionKey, ReadOnlySpan<byte>.Empty);

        // Zero out the intermediate secrets
        CryptographicOperations.ZeroMemory(combined);

        return sessionKey;
    }
}

/// <summary>
/// HKDF (HMAC-based Key Derivation Function) as specified in RFC 5869.
/// Implements HKDF-SHA256 for key derivation from hybrid shared secrets.
/// </summary>
internal class HKDF : IDisposable
{
    private readonly HashAlgorithmName _hashAlgorithm;
    private readonly byte[] _prk;

    /// <summary>
    /// Initializes HKDF with the given hash algorithm and input key material.
    /// </summary>
    public HKDF(HashAlgorithmName hashAlgorithm, byte[] ikm, byte[]? salt = null)
    {
        _hashAlgorithm = hashAlgorithm;
        
        // Use null salt as zero-filled array
        if (salt == null)
        {
            // A missing salt becomes a zero-filled array of hash length. Any caller passing null
            // for the same input key material therefore gets the same PRK.
            salt = new byte[hashAlgorithm == HashAlgorithmName.SHA256 ? 32 : 64];
        }

        // Extract phase: PRK = HMAC-Hash(salt, IKM)
        // For simplicity, we'll use HMAC with SHA256 for all cases
        _prk = HMACSHA256.HashData(salt, ikm);
    }

    /// <summary>
    /// Derives a key of the specified length using HKDF expand phase.
    /// </summary>
    public void DeriveKey(ReadOnlySpan<byte> info, Span<byte> output, ReadOnlySpan<byte> context)
    {
        var hashLen = _hashAlgorithm == HashAlgorithmName.SHA256 ? 32 : 64;
        // This is a ceiling division. For example, 32 output bytes with hashLen 32 gives n = 1,
        // and 33 bytes gives n = 2.
        var n = (output.Length + hashLen - 1) / hashLen;
        
        // The block counter is a single byte, so the output can hold at most 255 blocks.
        if (n > 255)
            throw new ArgumentException("Output length too large for HKDF");

        var t = new byte[hashLen];
        var tLen = 0;
        var okmPos = 0;

        for (var i = 1; i <= n; i++)
        {
            using var hmac = new HMACSHA256(_prk);
            
            // The first block has no previous T. Every later block chains the previous block's
            // full HMAC output.
            if (tLen > 0)
                hmac.TransformBlock(t, 0, tLen, null, 0);
            
            if (info.Length > 0)
                hmac.TransformBlock(info.ToArray(), 0, info.Length, null, 0);
            
            // The one-byte counter goes in last, after the previous block and the info. The loop
            // counter is an int, so with n capped at 255 it never wraps and the loop always ends.
            hmac.TransformFinalBlock(new byte[] { (byte)i }, 0, 1);
            
            var mac = hmac.Hash!;
            // T is overwritten in place, so the next iteration must read it before this copy.
            Buffer.BlockCopy(mac, 0, t, 0, mac.Length);
            tLen = mac.Length;

            // Only the last block can be cut short. For a 40-byte output this copies 32 bytes and
            // then 8.
            var blockLen = Math.Min(tLen, output.Length - okmPos);
            t.AsSpan(0, blockLen).CopyTo(output.Slice(okmPos, blockLen));
            okmPos += blockLen;
        }

        // Zero out intermediate values
        CryptographicOperations.ZeroMemory(t);
    }

    public void Dispose()
    {
        // Dispose zeroes the PRK, so DeriveKey has to run before disposal. After disposal it would
        // derive from an all-zero key.
        CryptographicOperations.ZeroMemory(_prk);
    }
}
