using CredentialManagement;

namespace BraviVex.Core.CredentialStore;

/// <summary>
/// Windows Credential Manager implementation of credential storage.
/// Uses the native Windows Credential Manager (CredMan) API to securely
/// store, retrieve, and delete sensitive strings.
/// Credentials are stored in the generic credential type with a "BraviVex:" target prefix.
/// </summary>
public class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// All targets share this prefix. Changing it hides entries written under the old prefix.
    /// </summary>
    private const string TargetPrefix = "BraviVex:";
    private bool? _isAvailable;

    /// <summary>
    /// Gets whether Windows Credential Manager is available on this system.
    /// Attempts a credential lookup to check that the Credential Manager can be used.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            if (_isAvailable.HasValue)
                return _isAvailable.Value;

            try
            {
                // Attempt to construct a credential object — this validates .NET can interact
                // with the Credential Manager. If CredentialManagement throws, we're not available.
                using var cred = new Credential
                {
                    Target = $"{TargetPrefix}availability-check",
                    Type = CredentialType.Generic
                };
                // The Load result is ignored, so a missing probe credential still counts as
                // available. Only an exception marks the store unavailable, and that result is
                // cached.
                cred.Load(); // Will fail gracefully if credential doesn't exist
                _isAvailable = true;
                return true;
            }
            catch
            {
                _isAvailable = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Stores a sensitive string value in Windows Credential Manager.
    /// Updates existing entry if the key already exists.
    /// Uses Local persistence (current user only).
    /// </summary>
    public Task StoreAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentException.ThrowIfNullOrEmpty(value);

        if (!IsAvailable)
            throw new InvalidOperationException(
                "Windows Credential Manager is not available on this system. " +
                "Use EncryptedFileCredentialStore as fallback.");

        // This target must match the ones built in RetrieveAsync and DeleteAsync. Saving with the
        // same target and type replaces an existing entry.
        using var cred = new Credential
        {
            Target = $"{TargetPrefix}{key}",
            Username = "BraviVex", // Required field; we use a constant since we have one service
            Password = value,
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer // Only current user on this machine
        };

        // Save() returns bool indicating success (true) or failure (false)
        if (!cred.Save())
        {
            throw new InvalidOperationException(
                $"Failed to store credential '{key}' in Windows Credential Manager. " +
                "Ensure you have permission to write to the credential store.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Retrieves a sensitive string value from Windows Credential Manager.
    /// Returns null if the key is not found.
    /// </summary>
    public Task<string?> RetrieveAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        if (!IsAvailable)
            return Task.FromResult<string?>(null);

        using var cred = new Credential
        {
            Target = $"{TargetPrefix}{key}",
            Type = CredentialType.Generic
        };

        // Load() returns false if credential doesn't exist
        if (!cred.Load())
            return Task.FromResult<string?>(null);

        var value = cred.Password;
        // An empty password is turned into null, so callers cannot tell it apart from a missing
        // key.
        return Task.FromResult<string?>(string.IsNullOrEmpty(value) ? null : value);
    }

    /// <summary>
    /// Deletes a sensitive value from Windows Credential Manager.
    /// No-op if the key doesn't exist (does not throw).
    /// </summary>
    public Task DeleteAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        if (!IsAvailable)
            return Task.CompletedTask;

        using var cred = new Credential
        {
            Target = $"{TargetPrefix}{key}",
            Type = CredentialType.Generic
        };

        // Delete() handles missing keys gracefully
        cred.Delete();
        return Task.CompletedTask;
    }
}
