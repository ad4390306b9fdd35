namespace BraviVex.Core.CredentialStore;

/// <summary>
/// Factory for creating platform-specific credential stores.
/// Detects OS and returns appropriate implementation.
/// </summary>
public static class CredentialStoreFactory
{
    /// <summary>
    /// Linux always gets the encrypted file store; LinuxCredentialStore is never chosen here.
    /// Availability is checked once, when the store is created. Platforms other than Windows, macOS
    /// and Linux throw.
    /// </summary>
    public static ICredentialStore Create()
    {
        // Security: Never fall back to plaintext on any platform
        // If OS credential store unavailable, use encrypted file store
        
        if (OperatingSystem.IsWindows())
        {
            var windowsStore = new WindowsCredentialStore();
            if (windowsStore.IsAvailable)
            {
                return windowsStore;
            }
            // Windows CredentialManager unavailable, use encrypted file store
            return new EncryptedFileCredentialStore();
        }
        
        if (OperatingSystem.IsMacOS())
        {
            var macStore = new MacOSCredentialStore();
            if (macStore.IsAvailable)
            {
                return macStore;
            }
            // Keychain unavailable, use encrypted file store
            return new EncryptedFileCredentialStore();
        }
        
        if (OperatingSystem.IsLinux())
        {
            // Linux: encrypted file store
            return new EncryptedFileCredentialStore();
        }
        
        throw new PlatformNotSupportedException(
            "Unsupported platform. BraviVex requires secure OS credential storage: " +
            "Windows (DPAPI), macOS (Keychain), or Linux (Secret Service).");
    }
}
