using BraviVex.Core;
using NBitcoin;
using NSec.Cryptography;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraviVex.Crypto;

/// <summary>
/// Manages cryptographic key operations including generation, storage, and derivation.
/// Handles post-quantum (ML-DSA, ML-KEM) keys.
/// </summary>
public sealed class KeyManager : IKeyManager
{
    private static readonly NSec.Cryptography.ChaCha20Poly1305 EncryptionAlgorithm = AeadAlgorithm.ChaCha20Poly1305;
    private readonly PostQuantumKeyManager _pqKeyManager;
    private const int Argon2MemoryCost = 65536; // 64 MB
    private const int Argon2TimeCost = 3;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    
    /// <summary>
    /// Initializes a new instance of KeyManager with default configuration
    /// </summary>
    public KeyManager()
    {
        _pqKeyManager = new PostQuantumKeyManager();
    }
    
    /// <summary>
    /// Generates a complete identity key pair with both signing and encryption keys
    /// </summary>
    public IdentityKeyPair GenerateIdentityKeyPair()
    {
        // Generate ML-DSA key pair for signing (post-quantum signatures)
        var (signingPublicKey, signingPrivateKey) = _pqKeyManager.GenerateMlDsaKeyPair();
        
        // Generate ML-KEM key pair for encryption (post-quantum key encapsulation)
        var (encryptionPublicKey, encryptionPrivateKey) = _pqKeyManager.GenerateMlKemKeyPair();
        
        return new IdentityKeyPair
        {
            Id = Guid.NewGuid(),
            SigningPublicKey = signingPublicKey,
            SigningPrivateKey = signingPrivateKey,
            EncryptionPublicKey = encryptionPublicKey,
            EncryptionPrivateKey = encryptionPrivateKey,
            CreatedAt = DateTimeOffset.UtcNow
        };
    }
    
    /// <summary>
    /// Stores a key pair in an encrypted keystore file with file locking
    /// </summary>
    public void StoreKeyPair(IdentityKeyPair keyPair, string keystorePath, string password)
    {
        // The lock is held across serialize, encrypt, write and metadata update so that a
        // concurrent load never sees a half-written file.
        using var fileLock = new KeystoreFileLock(keystorePath);

        var serializedKey = SerializeKeyPair(keyPair);
        var encryptedData = EncryptWithPassword(serializedKey, password);
        
        // Log file modification for debugging
        var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var logPath = Path.Combine(homeDir, ".bravivex", "key-modifications.log");
        var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ⚠️ MODIFYING KEYSTORE FILE\n" +
            $"   Location: KeyManager.cs:58 (StoreKeyPair)\n" +
            $"   Destination: {keystorePath}\n" +
            $"   Action: File.WriteAllBytes\n" +
            $"   KeyPair ID: {keyPair.Id}\n\n";
        // Logging failures are swallowed so that a log that cannot be written never blocks saving
        // the keystore.
        try
        {
            var logDir = Path.GetDirectoryName(logPath);
            Directory.CreateDirectory(logDir!);
            File.AppendAllText(logPath, logEntry);
        }
        catch { }
        
        // The new keystore is written beside the old one and then moved over it, so a write that
        // stops partway leaves the previous keystore whole.
        var tempPath = keystorePath + ".tmp";
        File.WriteAllBytes(tempPath, encryptedData);
        File.Move(tempPath, keystorePath, overwrite: true);
        // Permissions are set only after the write, so until then the file carries the default
        // mode.
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            // Keystore only readable by owner
            File.SetUnixFileMode(keystorePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        // Update metadata if there's a password file
        var keystoreDir = Path.GetDirectoryName(keystorePath) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex");
        var passwordPath = Path.Combine(keystoreDir, ".keystore-password");
        // Version metadata is written only when a password file sits next to the keystore; without
        // one, this step is skipped.
        if (File.Exists(passwordPath))
        {
            KeystoreVersionTracker.SaveMetadata(keystorePath, passwordPath);
        }
    }
    
    /// <summary>
    /// Loads a key pair from an encrypted keystore file with file locking
    /// </summary>
    public IdentityKeyPair LoadKeyPair(string keystorePath, string password)
    {
        // The same lock as StoreKeyPair keeps a read from overlapping with a write in progress.
        using var fileLock = new KeystoreFileLock(keystorePath);

        var encryptedData = File.ReadAllBytes(keystorePath);
        var decryptedData = DecryptWithPassword(encryptedData, password);
        // When the password is wrong, decryption throws before deserialization, so a bad password
        // never produces a half-built key pair.
        return DeserializeKeyPair(decryptedData);
    }
    
    /// <summary>
    /// Derives a shared secret using ML-KEM key encapsulation mechanism
    /// </summary>
    public byte[] DeriveSharedSecret(byte[] myPrivateKey, byte[] theirPublicKey)
    {
        // ML-KEM has no agreement from two key pairs alone: the secret is shared only through the
        // ciphertext that encapsulation makes and the key holder decapsulates, as MessageCrypto
        // does. A secret made here would be one the peer could never derive.
        throw new NotSupportedException(
            "ML-KEM derives no shared secret from a private and a public key; use " +
            "PostQuantumKeyManager.EncapsulateMlKem and DecapsulateMlKem with the ciphertext.");
    }
    
    /// <summary>
    /// Exports a key pair to a file with password protection
    /// </summary>
    public void ExportKeyPair(IdentityKeyPair keyPair, string exportPath, string password)
    {
        StoreKeyPair(keyPair, exportPath, password);
    }
    
    /// <summary>
    /// Imports a key pair from a password-protected file
    /// </summary>
    public IdentityKeyPair ImportKeyPair(string importPath, string password)
    {
        return LoadKeyPair(importPath, password);
    }
    
    /// <summary>
    /// Stores a key pair with an associated mnemonic in an encrypted keystore file.
    /// The mnemonic can be used for account recovery if the keystore is lost.
    /// </summary>
    /// <param name="keyPair">The identity key pair to store</param>
    /// <param name="mnemonic">The mnemonic to associate with the key pair</param>
    /// <param name="keystorePath">Path to the keystore file</param>
    /// <param name="password">Password for encrypting the keystore</param>
    public void StoreKeyPairWithMnemonic(IdentityKeyPair keyPair, Mnemonic mnemonic, string keystorePath, string password)
    {
        if (mnemonic == null)
            throw new ArgumentNullException(nameof(mnemonic));
        
        var mnemonicBytes = System.Text.Encoding.UTF8.GetBytes(mnemonic.ToString());
        // The mnemonic gets its own salt and nonce under the keystore password, so it stays
        // encrypted inside a keystore that is already encrypted as a whole.
        var encryptedMnemonic = EncryptMnemonic(mnemonicBytes, password);
        
        // A copy is built because the init-only properties cannot be changed on the caller's
        // instance; every field except Mnemonic is carried over.
        var keyPairWithMnemonic = new IdentityKeyPair
        {
            Id = keyPair.Id,
            SigningPublicKey = keyPair.SigningPublicKey,
            SigningPrivateKey = keyPair.SigningPrivateKey,
            EncryptionPublicKey = keyPair.EncryptionPublicKey,
            EncryptionPrivateKey = keyPair.EncryptionPrivateKey,
            CreatedAt = keyPair.CreatedAt,
            Mnemonic = new MnemonicMetadata
            {
                IsMnemonicDerived = true,
                EncryptedMnemonic = encryptedMnemonic,
                HasPassphrase = keyPair.Mnemonic?.HasPassphrase ?? false,
                Created = keyPair.Mnemonic?.Created ?? DateTime.UtcNow
            },
            EmailPassword = keyPair.EmailPassword
        };
        
        StoreKeyPair(keyPairWithMnemonic, keystorePath, password);
        
        // Zeroing happens only after a successful store; if StoreKeyPair throws, this line is not
        // reached.
        CryptographicOperations.ZeroMemory(mnemonicBytes);
    }
    
    /// <summary>
    /// Loads a key pair with mnemonic from an encrypted keystore file.
    /// Returns both the key pair and the decrypted mnemonic if available.
    /// </summary>
    /// <param name="keystorePath">Path to the keystore file</param>
    /// <param name="password">Password for decrypting the keystore</param>
    /// <returns>Tuple containing the key pair and mnemonic (null if keystore doesn't contain a mnemonic)</returns>
    public (IdentityKeyPair KeyPair, Mnemonic? Mnemonic) LoadKeyPairWithMnemonic(string keystorePath, string password)
    {
        var keyPair = LoadKeyPair(keystorePath, password);
        
        // Returns no mnemonic when the metadata is missing, has no ciphertext, or is not marked as
        // mnemonic-derived.
        if (keyPair.Mnemonic?.EncryptedMnemonic == null || !keyPair.Mnemonic.IsMnemonicDerived)
        {
            return (keyPair, null);
        }
        
        var mnemonicBytes = DecryptMnemonic(keyPair.Mnemonic.EncryptedMnemonic, password);
        try
        {
            var mnemonicWords = System.Text.Encoding.UTF8.GetString(mnemonicBytes);
            // Parsing assumes the English wordlist; a phrase stored in another language fails
            // here.
            var mnemonic = new Mnemonic(mnemonicWords, Wordlist.English);
            return (keyPair, mnemonic);
        }
        finally
        {
            // Only the byte buffer is zeroed; the string built from it stays in memory.
            CryptographicOperations.ZeroMemory(mnemonicBytes);
        }
    }

    /// <summary>
    /// Signs data using the provided private key
    /// </summary>
    public byte[] Sign(byte[] data, byte[] privateKey)
        => _pqKeyManager.SignMlDsa(data, privateKey);

    /// <summary>
    /// Verifies a signature using the provided public key
    /// </summary>
    public bool Verify(byte[] data, byte[] signature, byte[] publicKey)
        => _pqKeyManager.VerifyMlDsa(data, signature, publicKey);


    
    private static byte[] SerializeKeyPair(IdentityKeyPair keyPair)
    {
        var dto = new KeyPairDto
        {
            Id = keyPair.Id,
            SigningPublicKey = Convert.ToBase64String(keyPair.SigningPublicKey),
            SigningPrivateKey = Convert.ToBase64String(keyPair.SigningPrivateKey),
            EncryptionPublicKey = Convert.ToBase64String(keyPair.EncryptionPublicKey),
            EncryptionPrivateKey = Convert.ToBase64String(keyPair.EncryptionPrivateKey),
            CreatedAt = keyPair.CreatedAt,
            Mnemonic = keyPair.Mnemonic != null ? new MnemonicMetadataDto
            {
                IsMnemonicDerived = keyPair.Mnemonic.IsMnemonicDerived,
                EncryptedMnemonic = keyPair.Mnemonic.EncryptedMnemonic != null ? Convert.ToBase64String(keyPair.Mnemonic.EncryptedMnemonic) : null,
                HasPassphrase = keyPair.Mnemonic.HasPassphrase,
                Created = keyPair.Mnemonic.Created
            } : null,
            EmailPassword = keyPair.EmailPassword
        };
        
        return JsonSerializer.SerializeToUtf8Bytes(dto);
    }
    
    private static IdentityKeyPair DeserializeKeyPair(byte[] data)
    {
        // JSON null deserializes to null and is turned into an exception; missing key fields
        // default to "" and decode to empty arrays.
        var dto = JsonSerializer.Deserialize<KeyPairDto>(data) 
            ?? throw new InvalidOperationException("Failed to deserialize keypair");
        
        return new IdentityKeyPair
        {
            Id = dto.Id,
            SigningPublicKey = Convert.FromBase64String(dto.SigningPublicKey),
            SigningPrivateKey = Convert.FromBase64String(dto.SigningPrivateKey),
            EncryptionPublicKey = Convert.FromBase64String(dto.EncryptionPublicKey),
            EncryptionPrivateKey = Convert.FromBase64String(dto.EncryptionPrivateKey),
            CreatedAt = dto.CreatedAt,
            Mnemonic = dto.Mnemonic != null ? new MnemonicMetadata
            {
                IsMnemonicDerived = dto.Mnemonic.IsMnemonicDerived,
                EncryptedMnemonic = dto.Mnemonic.EncryptedMnemonic != null ? Convert.FromBase64String(dto.Mnemonic.EncryptedMnemonic) : null,
                HasPassphrase = dto.Mnemonic.HasPassphrase,
                Created = dto.Mnemonic.Created
            } : null,
            EmailPassword = dto.EmailPassword
        };
    }
    
    private byte[] EncryptWithPassword(byte[] plaintext, string password)
    {
        // Generate random salt and nonce
        var salt = new byte[SaltSize];
        RandomNumberGenerator.Fill(salt);
        
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);
        
        // Derive encryption key from password using Argon2id
        var key = DeriveKeyFromPassword(password, salt);
        
        try
        {
            // A new random salt and nonce on every call gives each write a fresh key and nonce, so
            // reusing the password never reuses a key/nonce pair.
            using var encryptionKey = NSec.Cryptography.Key.Import(EncryptionAlgorithm, key, KeyBlobFormat.RawSymmetricKey);
            var ciphertext = EncryptionAlgorithm.Encrypt(encryptionKey, nonce, default, plaintext);
            
            // Combine salt, nonce, and ciphertext
            var result = new byte[SaltSize + NonceSize + ciphertext.Length];
            Buffer.BlockCopy(salt, 0, result, 0, SaltSize);
            Buffer.BlockCopy(nonce, 0, result, SaltSize, NonceSize);
            Buffer.BlockCopy(ciphertext, 0, result, SaltSize + NonceSize, ciphertext.Length);
            
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
    
    private byte[] DecryptWithPassword(byte[] encryptedData, string password)
    {
        // The smallest valid blob is 16 salt + 12 nonce + 16 tag = 44 bytes, which is an empty
        // plaintext; anything shorter cannot be sliced into these parts.
        if (encryptedData.Length < SaltSize + NonceSize + EncryptionAlgorithm.TagSize)
            throw new CryptographicException("Invalid encrypted data format");
        
        // Extract salt, nonce, and ciphertext
        var salt = encryptedData[..SaltSize];
        // Layout read back must match what EncryptWithPassword writes: salt, then nonce, then
        // ciphertext with the tag appended.
        var nonce = encryptedData[SaltSize..(SaltSize + NonceSize)];
        var ciphertext = encryptedData[(SaltSize + NonceSize)..];
        
        // Derive decryption key from password using Argon2id
        var key = DeriveKeyFromPassword(password, salt);
        
        try
        {
            using var encryptionKey = NSec.Cryptography.Key.Import(EncryptionAlgorithm, key, KeyBlobFormat.RawSymmetricKey);
            // NSec returns null rather than throwing when the tag fails, so a wrong password and a
            // corrupted file end up in the same exception below.
            var plaintext = EncryptionAlgorithm.Decrypt(encryptionKey, nonce, default, ciphertext);
            
            if (plaintext == null)
                throw new CryptographicException("Decryption failed - invalid password or corrupted data");
            
            return plaintext;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
    
    private static byte[] DeriveKeyFromPassword(string password, byte[] salt)
    {
        // Use Argon2id for password-based key derivation
        var argon2id = PasswordBasedKeyDerivationAlgorithm.Argon2id(new Argon2Parameters
        {
            MemorySize = Argon2MemoryCost,
            NumberOfPasses = Argon2TimeCost,
            DegreeOfParallelism = 1
        });
        
        var passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
        try
        {
            // Parameters here and the 32-byte output length must stay fixed: changing any of them
            // makes every existing keystore and stored mnemonic undecryptable.
            return argon2id.DeriveBytes(passwordBytes, salt, 32); // 256-bit key size
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
    
    /// <summary>
    /// The JSON field names of these DTOs form the plaintext keystore format; renaming a property
    /// breaks loading of existing files.
    /// </summary>
    private sealed class KeyPairDto
    {
        public Guid Id { get; set; }
        public string SigningPublicKey { get; set; } = "";
        public string SigningPrivateKey { get; set; } = "";
        public string EncryptionPublicKey { get; set; } = "";
        public string EncryptionPrivateKey { get; set; } = "";
        public DateTimeOffset CreatedAt { get; set; }
        public MnemonicMetadataDto? Mnemonic { get; set; }
        public string? EmailPassword { get; set; }
    }

    private sealed class MnemonicMetadataDto
    {
        public bool IsMnemonicDerived { get; set; }
        public string? EncryptedMnemonic { get; set; }
        public bool HasPassphrase { get; set; }
        public DateTime Created { get; set; }
    }
    
    /// <summary>
    /// Produces the same salt | nonce | ciphertext layout as EncryptWithPassword.
    /// </summary>
    private byte[] EncryptMnemonic(byte[] mnemonicBytes, string password)
    {
        var salt = new byte[SaltSize];
        RandomNumberGenerator.Fill(salt);
        
        var nonce = new byte[NonceSize];
        RandomNumberGenerator.Fill(nonce);
        
        var key = DeriveKeyFromPassword(password, salt);
        
        try
        {
            using var encryptionKey = NSec.Cryptography.Key.Import(EncryptionAlgorithm, key, KeyBlobFormat.RawSymmetricKey);
            var ciphertext = EncryptionAlgorithm.Encrypt(encryptionKey, nonce, default, mnemonicBytes);
            
            var result = new byte[SaltSize + NonceSize + ciphertext.Length];
            Buffer.BlockCopy(salt, 0, result, 0, SaltSize);
            Buffer.BlockCopy(nonce, 0, result, SaltSize, NonceSize);
            Buffer.BlockCopy(ciphertext, 0, result, SaltSize + NonceSize, ciphertext.Length);
            
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
    
    private byte[] DecryptMnemonic(byte[] encryptedMnemonic, string password)
    {
        if (encryptedMnemonic.Length < SaltSize + NonceSize + EncryptionAlgorithm.TagSize)
            throw new CryptographicException("Invalid encrypted mnemonic format");
        
        var salt = encryptedMnemonic[..SaltSize];
        var nonce = encryptedMnemonic[SaltSize..(SaltSize + NonceSize)];
        var ciphertext = encryptedMnemonic[(SaltSize + NonceSize)..];
        
        var key = DeriveKeyFromPassword(password, salt);
        
        try
        {
            using var encryptionKey = NSec.Cryptography.Key.Import(EncryptionAlgorithm, key, KeyBlobFormat.RawSymmetricKey);
            var plaintext = EncryptionAlgorithm.Decrypt(encryptionKey, nonce, default, ciphertext);
            
            if (plaintext == null)
                throw new CryptographicException("Failed to decrypt mnemonic - invalid password");
            
            return plaintext;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
