using System.Text.Json;
using System.Security.Cryptography;

namespace BraviVex.Core;

/// <summary>
/// Tracks keystore version to detect mismatches with password file.
/// </summary>
public class KeystoreVersionTracker
{
    public class Metadata
    {
        public int Version { get; set; } = 1;
        public DateTime Created { get; set; }
        public string KeystoreHash { get; set; } = "";
        public string PasswordHash { get; set; } = "";
        public string PairedWith { get; set; } = "";
    }
    
    /// <summary>
    /// Saves metadata linking keystore to password file.
    /// </summary>
    public static void SaveMetadata(string keystorePath, string passwordPath)
    {
        // Both files must already exist. The hashes cover the full file contents, so any later
        // change to the keystore breaks the pairing. The result is written to
        // "<passwordPath>.meta" and overwrites any earlier one.
        var metadata = new Metadata
        {
            Created = DateTime.UtcNow,
            KeystoreHash = ComputeFileHash(keystorePath),
            PasswordHash = ComputeFileHash(passwordPath),
            PairedWith = Path.GetFileName(keystorePath)
        };
        
        var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(passwordPath + ".meta", json);
    }
    
    /// <summary>
    /// Validates that keystore and password file are paired (same creation).
    /// </summary>
    public static bool ValidatePairing(string keystorePath, string passwordPath)
    {
        // Only a keystore hash mismatch returns false. A missing meta file, or any read or parse
        // error, returns true. PasswordHash, Version and PairedWith are never compared.
        var metaPath = passwordPath + ".meta";
        
        if (!File.Exists(metaPath))
        {
            // No metadata - can't validate (old keystore)
            return true;
        }
        
        try
        {
            var metaJson = File.ReadAllText(metaPath);
            var metadata = JsonSerializer.Deserialize<Metadata>(metaJson);
            
            var currentKeystoreHash = ComputeFileHash(keystorePath);
            
            if (metadata!.KeystoreHash != currentKeystoreHash)
            {
                // Keystore changed but password didn't!
                return false;
            }
            
            return true;
        }
        catch
        {
            // Metadata corrupt or read failed - assume OK
            return true;
        }
    }
    
    /// <summary>
    /// Reads the whole file and throws if it is missing. The result is 64 upper-case hex
    /// characters.
    /// </summary>
    private static string ComputeFileHash(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash);
    }
}
