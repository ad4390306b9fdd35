namespace BraviVex.Identity;

/// <summary>
/// Resolves identities. Its callers only hold it; it has no members yet.
/// </summary>
public interface IIdentityResolver
{
}

/// <summary>
/// Default identity resolver.
/// </summary>
public sealed class IdentityResolver : IIdentityResolver
{
}
