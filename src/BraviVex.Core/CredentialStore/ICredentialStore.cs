namespace BraviVex.Core.CredentialStore;

/// <summary>
/// Provides secure storage for sensitive credentials like passwords, API keys, and private keys.
/// Different platforms use native secure storage: Windows Credential Manager, macOS Keychain, Linux libsecret.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Stores a sensitive string value securely.
    /// </summary>
    /// <param name="key">Unique identifier for the stored value (e.g., "keystore-password", "lnd-macaroon").</param>
    /// <param name="value">The sensitive value to store (will be encrypted by the platform).</param>
    /// <exception cref="ArgumentNullException">If key or value is null or empty.</exception>
    /// <exception cref="InvalidOperationException">If the platform keyring is unavailable.</exception>
    Task StoreAsync(string key, string value);

    /// <summary>
    /// Retrieves a sensitive string value from the secure store.
    /// </summary>
    /// <param name="key">The identifier passed to StoreAsync.</param>
    /// <returns>The stored value, or null if the key is not found.</returns>
    /// <exception cref="ArgumentNullException">If key is null or empty.</exception>
    /// <exception cref="InvalidOperationException">If the platform keyring is unavailable.</exception>
    Task<string?> RetrieveAsync(string key);

    /// <summary>
    /// Deletes a sensitive value from the secure store.
    /// </summary>
    /// <param name="key">The identifier of the value to delete.</param>
    /// <exception cref="ArgumentNullException">If key is null or empty.</exception>
    /// <exception cref="InvalidOperationException">If the platform keyring is unavailable.</exception>
    Task DeleteAsync(string key);

    /// <summary>
    /// Gets whether the secure platform keyring is available on the current system.
    /// </summary>
    bool IsAvailable { get; }
}
