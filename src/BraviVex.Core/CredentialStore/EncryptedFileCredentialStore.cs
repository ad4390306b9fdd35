using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace BraviVex.Core.CredentialStore;

/// <summary>
/// Cross-platform encrypted file-based credential storage with security warnings.
/// On Windows: Uses DPAPI (real encryption)
/// On Linux/macOS: Uses AES with a random key kept beside the credentials in .credential-key
///    - The key file is created readable by the owner alone (600)
///    - Any process running as the same user can read the key file
///    - Security relies on file permissions (chmod 600) alone
///    - Files written before the key file existed are still read with the machine-derived key
/// Logs security warnings on Linux/macOS to alert operators of risks.
/// </summary>
public class EncryptedFileCredentialStore : ICredentialStore
{
    private readonly string _credentialDirectory;
    private readonly ILogger? _logger;
    /// <summary>
    /// The warning is logged at most once per instance, on the first store.
    /// </summary>
    private bool _warningLogged = false;
    
    public EncryptedFileCredentialStore(string? credentialDirectory = null, ILogger? logger = null)
    {
        _credentialDirectory = credentialDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".bravivex");
        _logger = logger;
        
        Directory.CreateDirectory(_credentialDirectory);
    }
    
    public bool IsAvailable => true; // Always available as fallback
    
    public Task StoreAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentException.ThrowIfNullOrEmpty(value);
        
        // SECURITY WARNING on Linux/macOS: the key lies in a file beside the credentials
        if (!OperatingSystem.IsWindows() && !_warningLogged)
        {
            _logger?.LogWarning("SECURITY WARNING: Using file-based credential storage on Linux/macOS. " +
                "The AES key lies in a file beside the credentials, so any process of this user can read it. " +
                "Security relies on file permissions (chmod 600). For better security, install " +
                "and use Secret Service (gnome-keyring) on Linux or Keychain on macOS.");
            _warningLogged = true;
        }
        
        // Each invalid file-name character becomes "_", so the key "a/b" maps to the file ".a_b".
        // The keys "a/b" and "a_b" therefore share the same file.
        var filePath = GetCredentialFilePath(key);
        var encryptedData = EncryptCredential(value);
        
        // An existing file for the key is overwritten, and its mode is set only after the write.
        File.WriteAllBytes(filePath, encryptedData);
        
        // Set restrictive permissions (readable/writable only by owner)
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        
        return Task.CompletedTask;
    }
    
    public Task<string?> RetrieveAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        
        var filePath = GetCredentialFilePath(key);
        
        // A missing file returns null. Only CryptographicException maps to null, so the
        // ArgumentException for empty data and the InvalidOperationException for an empty result
        // both reach the caller.
        if (!File.Exists(filePath))
        {
            return Task.FromResult<string?>(null);
        }
        
        try
        {
            var encryptedData = File.ReadAllBytes(filePath);
            return Task.FromResult<string?>(DecryptCredential(encryptedData));
        }
        catch (CryptographicException)
        {
            // Corrupted file - return null
            return Task.FromResult<string?>(null);
        }
    }
    
    public Task DeleteAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        
        var filePath = GetCredentialFilePath(key);
        
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
        
        return Task.CompletedTask;
    }
    
    private string GetCredentialFilePath(string key)
    {
        // Sanitize key for filename
        var sanitized = string.Join("_", key.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(_credentialDirectory, $".{sanitized}");
    }
    
    private byte[] EncryptCredential(string credential)
    {
        // Use DPAPI on Windows, AES with the key file's key on Linux/macOS
        if (OperatingSystem.IsWindows())
        {
            var plaintextBytes = Encoding.UTF8.GetBytes(credential);
            // DPAPI with CurrentUser scope means only the same Windows user can decrypt.
            return ProtectedData.Protect(plaintextBytes, null, DataProtectionScope.CurrentUser);
        }
        
        var key = GetOrCreateFileKey();
        
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV(); // Generate unique IV for each credential
        
        using var encryptor = aes.CreateEncryptor();
        var plaintext = Encoding.UTF8.GetBytes(credential);
        var encrypted = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
        
        // Prepend the format byte and the IV to the ciphertext
        var result = new byte[1 + aes.IV.Length + encrypted.Length];
        result[0] = KeyFileFormat;
        Buffer.BlockCopy(aes.IV, 0, result, 1, aes.IV.Length);
        Buffer.BlockCopy(encrypted, 0, result, 1 + aes.IV.Length, encrypted.Length);
        
        return result;
    }
    
    private string DecryptCredential(byte[] encryptedData)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length == 0)
        {
            throw new ArgumentException("Encrypted data cannot be empty", nameof(encryptedData));
        }

        if (OperatingSystem.IsWindows())
        {
            var plaintextBytes = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
            var plaintext = Encoding.UTF8.GetString(plaintextBytes);
            
            if (string.IsNullOrEmpty(plaintext))
            {
                throw new InvalidOperationException("Decryption returned empty credential");
            }
            
            return plaintext;
        }
        
        // Files from before the key file hold only the IV and whole blocks, a multiple of 16 bytes.
        var fromKeyFile = encryptedData.Length % 16 == 1 && encryptedData[0] == KeyFileFormat;
        var key = fromKeyFile ? GetOrCreateFileKey() : DeriveMachineKey();
        var offset = fromKeyFile ? 1 : 0;
        
        using var aes = Aes.Create();
        aes.Key = key;
        
        // Extract IV from beginning of encrypted data
        var iv = new byte[aes.IV.Length];
        var ciphertext = new byte[encryptedData.Length - offset - iv.Length];
        
        Buffer.BlockCopy(encryptedData, offset, iv, 0, iv.Length);
        Buffer.BlockCopy(encryptedData, offset + iv.Length, ciphertext, 0, ciphertext.Length);
        
        aes.IV = iv;
        
        using var decryptor = aes.CreateDecryptor();
        var decryptedBytes = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
        var decrypted = Encoding.UTF8.GetString(decryptedBytes);
        
        // Rejecting empty output matches StoreAsync, which never stores an empty value.
        if (string.IsNullOrEmpty(decrypted))
        {
            throw new InvalidOperationException("Decryption returned empty credential");
        }
        
        return decrypted;
    }
    
    /// <summary>
    /// The first byte of files encrypted with the key file.
    /// </summary>
    private const byte KeyFileFormat = 2;

    /// <summary>
    /// 32 random bytes in ".credential-key", made on first use: the file is created with owner-only
    /// permissions and moved into place whole, so no other user can read it at any moment and a
    /// second process never sees it half-written.
    /// </summary>
    private byte[] GetOrCreateFileKey()
    {
        var path = Path.Combine(_credentialDirectory, ".credential-key");
        if (!File.Exists(path))
        {
            var temp = $"{path}.{Guid.NewGuid():N}";
            using (var stream = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            }))
            {
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            try { File.Move(temp, path); }
            catch (IOException) when (File.Exists(path)) { File.Delete(temp); } // made meanwhile by another process
        }
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// The key of files written before the key file existed: a hash of the machine identifier.
    /// </summary>
    private static byte[] DeriveMachineKey()
    {
        // Derive encryption key from machine-specific stable values
        string machineIdentifier;
        
        if (OperatingSystem.IsLinux())
        {
            // Linux: /etc/machine-id (stable across reboots)
            if (File.Exists("/etc/machine-id"))
            {
                // Trim drops the trailing newline so the same key is derived on every read.
                machineIdentifier = File.ReadAllText("/etc/machine-id").Trim();
            }
            else if (File.Exists("/var/lib/dbus/machine-id"))
            {
                machineIdentifier = File.ReadAllText("/var/lib/dbus/machine-id").Trim();
            }
            else
            {
                // Fallback to hostname (less stable, but better than nothing)
                machineIdentifier = Environment.MachineName;
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // macOS: hostname
            machineIdentifier = Environment.MachineName;
        }
        else
        {
            // Unsupported platform - fallback to hostname
            machineIdentifier = Environment.MachineName;
        }

        // Derive 256-bit key from machine identifier
        using var sha256 = SHA256.Create();
        var keyMaterial = Encoding.UTF8.GetBytes(machineIdentifier);
        // SHA-256 yields 32 bytes, which selects AES-256.
        return sha256.ComputeHash(keyMaterial);
    }
}
