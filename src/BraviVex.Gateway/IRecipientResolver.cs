namespace BraviVex.Gateway;

/// <summary>
/// Interface for resolving recipient email addresses to their cryptographic keys.
/// </summary>
public interface IRecipientResolver
{
    /// <summary>
    /// Resolves a BraviVex address to the recipient user's public keys.
    /// </summary>
    /// <param name="address">The BraviVex address to resolve.</param>
    /// <returns>The recipient keys, or null if not found.</returns>
    Task<RecipientKeys?> ResolveAsync(string address);
}
