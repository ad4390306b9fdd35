namespace BraviVex.Identity;

/// <summary>
/// Resolves ENS names to BraviVex addresses.
/// </summary>
public interface IEnsResolver
{
    /// <summary>Whether the name ends with a supported ENS TLD.</summary>
    bool IsEnsName(string name);

    /// <summary>Resolves an ENS name's BraviVex address and optional encryption key.</summary>
    Task<EnsResolutionResult> ResolveAsync(string ensName, CancellationToken cancellationToken = default);

    /// <summary>Forgets all cached results.</summary>
    void ClearCache();
}

/// <summary>
/// The outcome of an ENS resolution.
/// </summary>
public sealed record EnsResolutionResult
{
    public string EnsName { get; init; } = "";
    public string? BravivexAddress { get; init; }
    public byte[]? EncryptionPublicKey { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTimeOffset? CachedAt { get; init; }

    /// <summary>True when an address was found and no error occurred.</summary>
    public bool Success => ErrorMessage == null && !string.IsNullOrEmpty(BravivexAddress);
}
