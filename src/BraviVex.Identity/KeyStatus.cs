namespace BraviVex.Identity;

/// <summary>
/// Status of a contact's key in its key history.
/// </summary>
public enum KeyStatus
{
    /// <summary>The key in use; messages under it are accepted.</summary>
    Active,

    /// <summary>The key is known to be compromised; messages under it are rejected.</summary>
    Compromised,

    /// <summary>The key was replaced by a newer one.</summary>
    Superseded
}
