using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using NSec.Cryptography;

namespace BraviVex.SecureIPC;

/// <summary>
/// Wrapper around NSec Ed25519 key pair for IPC operations.
/// </summary>
public sealed class IpcKeyPair : IDisposable
{
    private readonly Key _privateKey;

    public byte[] PublicKey { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// The fingerprint is computed once here, from the public key as given, so it tracks exactly
    /// the bytes the caller supplied.
    /// </summary>
    private IpcKeyPair(Key privateKey, byte[] publicKey)
    {
        _privateKey = privateKey;
        PublicKey = publicKey;
        Fingerprint = ComputeFingerprint(publicKey);
    }

    /// <summary>
    /// Generates a new Ed25519 key pair.
    /// </summary>
    public static IpcKeyPair Generate()
    {
        var algorithm = SignatureAlgorithm.Ed25519;
        // Plaintext export must be allowed or SaveToFile could not export the raw private key.
        var creationParams = new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport };
        var key = Key.Create(algorithm, creationParams);
        var publicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        return new IpcKeyPair(key, publicKey);
    }

    /// <summary>
    /// Saves the key pair to a file in JSON format.
    /// </summary>
    public void SaveToFile(string path)
    {
        // Export the raw private key
        var privateBytes = _privateKey.Export(KeyBlobFormat.RawPrivateKey);
        
        var keyData = new IpcKeyData
        {
            PrivateKey = Convert.ToBase64String(privateBytes),
            PublicKey = Convert.ToBase64String(PublicKey)
        };

        var json = JsonSerializer.Serialize(keyData, new JsonSerializerOptions { WriteIndented = true });
        
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        // The file is written before its mode is narrowed, so it briefly has the default
        // permissions of a new file.
        File.WriteAllText(path, json);
        
        // Set restrictive permissions (user read/write only)
        if (!OperatingSystem.IsWindows())
        {
            // On Unix this limits the file to the owning user; on Windows the file keeps the
            // permissions inherited from its folder.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        
        // The exported private key bytes are wiped after use so they stay in memory for less time.
        Array.Clear(privateBytes);
    }

    /// <summary>
    /// Loads a key pair from a file.
    /// </summary>
    public static IpcKeyPair LoadFromFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"IPC key file not found: {path}");
        }

        var json = File.ReadAllText(path);
        // A file missing either field deserializes to empty strings, and importing an empty
        // private key then fails in Key.Import.
        var keyData = JsonSerializer.Deserialize<IpcKeyData>(json);
        
        if (keyData == null)
        {
            throw new InvalidOperationException("Failed to deserialize IPC key data");
        }

        var privateBytes = Convert.FromBase64String(keyData.PrivateKey);
        // The stored public key is used as is and is not checked against the private key.
        var publicBytes = Convert.FromBase64String(keyData.PublicKey);
        
        var algorithm = SignatureAlgorithm.Ed25519;
        var importParams = new KeyCreationParameters 
        { 
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport 
        };
        
        // Import keeps the export policy so that a loaded pair can be saved again.
        var privateKey = Key.Import(algorithm, privateBytes, KeyBlobFormat.RawPrivateKey, importParams);
        
        Array.Clear(privateBytes);
        
        return new IpcKeyPair(privateKey, publicBytes);
    }

    /// <summary>
    /// Signs data with this key.
    /// </summary>
    public byte[] Sign(byte[] data)
    {
        return SignatureAlgorithm.Ed25519.Sign(_privateKey, data);
    }

    /// <summary>
    /// Verifies a signature using the given public key.
    /// </summary>
    public static bool Verify(byte[] publicKeyBytes, byte[] data, byte[] signature)
    {
        var algorithm = SignatureAlgorithm.Ed25519;
        // Import throws if the bytes are not a valid 32-byte Ed25519 public key, so callers get an
        // exception rather than false.
        var publicKey = NSec.Cryptography.PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
        return algorithm.Verify(publicKey, data, signature);
    }

    /// <summary>
    /// X25519 agreement between this key and the peer's Ed25519 public key, each taken in its
    /// X25519 form, and HKDF-SHA256 over the secret with the given context: both ends get the same
    /// 32 bytes, and only they can compute them.
    /// </summary>
    public byte[] AgreeSharedKey(byte[] remotePublicKey, byte[] context)
    {
        var seed = _privateKey.Export(KeyBlobFormat.RawPrivateKey);
        var scalar = SHA512.HashData(seed)[..32];
        Array.Clear(seed);
        var algorithm = KeyAgreementAlgorithm.X25519;
        using var localKey = Key.Import(algorithm, scalar, KeyBlobFormat.RawPrivateKey);
        Array.Clear(scalar);

        // Edwards y to Montgomery u: u = (1 + y) / (1 - y) mod 2^255 - 19.
        var p = BigInteger.Pow(2, 255) - 19;
        var yBytes = (byte[])remotePublicKey.Clone();
        yBytes[^1] &= 0x7F;
        var y = new BigInteger(yBytes, isUnsigned: true);
        var u = (1 + y) * BigInteger.ModPow(((1 - y) % p + p) % p, p - 2, p) % p;
        var uBytes = new byte[32];
        u.TryWriteBytes(uBytes, out _, isUnsigned: true);
        var remoteKey = NSec.Cryptography.PublicKey.Import(algorithm, uBytes, KeyBlobFormat.RawPublicKey);

        using var secret = algorithm.Agree(localKey, remoteKey)
            ?? throw new CryptographicException("Key agreement failed");
        return KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(secret, ReadOnlySpan<byte>.Empty, context, 32);
    }

    private static string ComputeFingerprint(byte[] publicKey)
    {
        var hash = SHA256.HashData(publicKey);
        // The result is 64 lowercase hex characters for the 32-byte SHA-256 hash.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void Dispose()
    {
        _privateKey?.Dispose();
    }

    private sealed class IpcKeyData
    {
        public string PrivateKey { get; set; } = string.Empty;
        public string PublicKey { get; set; } = string.Empty;
    }
}
