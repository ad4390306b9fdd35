namespace BraviVex.Identity;

/// <summary>
/// The user's contacts and their key histories.
/// </summary>
public interface IContactBook
{
    /// <summary>All contacts.</summary>
    Task<IReadOnlyList<Contact>> GetAllContactsAsync();

    /// <summary>The contact with this BraviVex address (ignoring case), or null.</summary>
    Task<Contact?> GetContactByAddressAsync(string address);

    /// <summary>The address of the contact with this name (ignoring case), or null.</summary>
    Task<string?> LookupAddressAsync(string name);

    /// <summary>Contacts whose name or address contains the query.</summary>
    Task<IReadOnlyList<Contact>> SearchAsync(string query);

    /// <summary>The sender's contact and the status of the encryption key it used, or (null, null).</summary>
    Task<(Contact? Contact, KeyStatus? KeyStatus)> GetSenderKeyStatusAsync(string address, byte[] encryptionPublicKey);
}
