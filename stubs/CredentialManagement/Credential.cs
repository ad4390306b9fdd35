// Stand-in for the CredentialManagement NuGet package (not served here): the members that
// BraviVex.Core WindowsCredentialStore uses, handing the work on to the Windows Credential
// Manager through Meziantou.Framework.Win32.CredentialManager. Works only on Windows.
using Win32 = Meziantou.Framework.Win32;

namespace CredentialManagement;

public enum CredentialType
{
    Generic = 1
}

public enum PersistanceType
{
    LocalComputer = 2
}

public class Credential : IDisposable
{
    public string? Target { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public CredentialType Type { get; set; } = CredentialType.Generic;
    public PersistanceType PersistanceType { get; set; } = PersistanceType.LocalComputer;

    /// <summary>Reads the credential named by Target; false when it does not exist.</summary>
    public bool Load()
    {
        var credential = Win32.CredentialManager.ReadCredential(Target!, Win32.CredentialType.Generic);
        if (credential == null)
            return false;
        Username = credential.UserName;
        Password = credential.Password;
        return true;
    }

    public bool Save()
    {
        try
        {
            Win32.CredentialManager.WriteCredential(Target!, Username ?? string.Empty, Password ?? string.Empty,
                Win32.CredentialPersistence.LocalMachine, Win32.CredentialType.Generic);
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>Deletes the credential; a missing one is not an error.</summary>
    public bool Delete() => Win32.CredentialManager.TryDeleteCredential(Target!, Win32.CredentialType.Generic);

    public void Dispose()
    {
        Password = null;
    }
}
