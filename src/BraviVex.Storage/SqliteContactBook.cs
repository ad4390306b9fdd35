/*
 * Reads contacts and their key histories from SQLite so callers can look a contact up by address,
 * by name or by search text. Every public query hands a SQL filter fragment to FindAsync.
 * FindAsync loads the matching contact rows, then loads each contact's keys on the same
 * connection, newest first, and attaches them as KeyHistory. Key status is read back from its
 * stored name, ignoring case.
 */
using BraviVex.Identity;
using Microsoft.Data.Sqlite;

namespace BraviVex.Storage;

/// <summary>
/// SQLite-based contact book. The GUI fills contacts.db: a row per contact and a row per key in
/// its history, the status written as its name (Active, Compromised, Superseded).
/// </summary>
public sealed class SqliteContactBook : SqliteStore, IContactBook
{
    private readonly IIdentityResolver _identityResolver;

    public SqliteContactBook(string databasePath, IIdentityResolver identityResolver) : base(databasePath)
    {
        // A null resolver is rejected here, so an instance is never built without one.
        _identityResolver = identityResolver ?? throw new ArgumentNullException(nameof(identityResolver));
    }

    protected override string Schema => """
        CREATE TABLE IF NOT EXISTS contacts (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            address TEXT NOT NULL UNIQUE COLLATE NOCASE,
            signing_public_key BLOB,
            encryption_public_key BLOB,
            notes TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS contact_keys (
            id TEXT PRIMARY KEY,
            contact_id TEXT NOT NULL REFERENCES contacts(id) ON DELETE CASCADE,
            encryption_public_key BLOB NOT NULL,
            status TEXT NOT NULL DEFAULT 'Active',
            added_at TEXT NOT NULL,
            status_changed_at TEXT,
            status_note TEXT
        );

        CREATE INDEX IF NOT EXISTS idx_contact_keys_contact ON contact_keys(contact_id, added_at DESC);
        """;

    /// <summary>
    /// The always-true condition lets the ORDER BY travel in the same fragment that FindAsync
    /// places straight after WHERE.
    /// </summary>
    public Task<IReadOnlyList<Contact>> GetAllContactsAsync() => FindAsync("1 = 1 ORDER BY name");

    /// <summary>
    /// The address column is declared COLLATE NOCASE, so this equality ignores ASCII case. Being
    /// UNIQUE, it matches at most one row.
    /// </summary>
    public async Task<Contact?> GetContactByAddressAsync(string address) =>
        (await FindAsync("address = @value", address).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Matches a contact name ignoring case, also in the form mail clients see it in From
    /// addresses: lower case with spaces as '-'.
    /// </summary>
    public async Task<string?> LookupAddressAsync(string name) =>
        (await FindAsync("name = @value COLLATE NOCASE OR lower(replace(name, ' ', '-')) = lower(@value)", name)
            .ConfigureAwait(false)).FirstOrDefault()?.Address;

    /// <summary>
    /// The query is wrapped in % on both sides, so it matches anywhere in the name or address. For
    /// example, "lic" finds "Alice", and SQLite's LIKE ignores ASCII case.
    /// </summary>
    public Task<IReadOnlyList<Contact>> SearchAsync(string query) =>
        FindAsync("name LIKE @value OR address LIKE @value ORDER BY name", $"%{query}%");

    public async Task<(Contact? Contact, KeyStatus? KeyStatus)> GetSenderKeyStatusAsync(string address, byte[] encryptionPublicKey)
    {
        // An unknown address yields (null, null), which tells callers there is no contact at all,
        // as opposed to a known contact with some key status.
        var contact = await GetContactByAddressAsync(address).ConfigureAwait(false);
        return contact == null ? (null, null) : (contact, contact.GetKeyStatus(encryptionPublicKey));
    }

    private Task<IReadOnlyList<Contact>> FindAsync(string where, string? value = null) =>
        RunAsync<IReadOnlyList<Contact>>(async connection =>
        {
            var contacts = await ReadAllAsync(
                Command(connection, $"SELECT * FROM contacts WHERE {where}", [("@value", value)]),
                ReadContact, ct: default).ConfigureAwait(false);

            // One extra query per contact loads that contact's key history, newest first by
            // added_at, which matches the order of idx_contact_keys_contact.
            for (var i = 0; i < contacts.Count; i++)
            {
                var keys = await ReadAllAsync(
                    Command(connection, "SELECT * FROM contact_keys WHERE contact_id = @id ORDER BY added_at DESC",
                        [("@id", contacts[i].Id.ToString())]),
                    ReadKey, ct: default).ConfigureAwait(false);
                // Contact is a record, so the with expression builds a copy that carries the keys,
                // and that copy replaces the list entry.
                contacts[i] = contacts[i] with { KeyHistory = keys };
            }

            return contacts;
        }, default);

    /// <summary>
    /// created_at and updated_at are NOT NULL in the schema, so their nullable read results are
    /// unwrapped with !.Value.
    /// </summary>
    private static Contact ReadContact(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
        Name = reader.GetString(reader.GetOrdinal("name")),
        Address = reader.GetString(reader.GetOrdinal("address")),
        SigningPublicKey = GetBytes(reader, "signing_public_key"),
        EncryptionPublicKey = GetBytes(reader, "encryption_public_key"),
        Notes = GetStringOrNull(reader, "notes"),
        CreatedAt = GetDateOrNull(reader, "created_at")!.Value,
        UpdatedAt = GetDateOrNull(reader, "updated_at")!.Value
    };

    /// <summary>
    /// Status text is parsed ignoring case, so "active" and "Active" both give KeyStatus.Active,
    /// while an unknown name makes Enum.Parse throw. The change time and note are null whenever
    /// their columns are NULL.
    /// </summary>
    private static ContactKey ReadKey(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
        EncryptionPublicKey = GetBytes(reader, "encryption_public_key"),
        Status = Enum.Parse<KeyStatus>(reader.GetString(reader.GetOrdinal("status")), ignoreCase: true),
        AddedAt = GetDateOrNull(reader, "added_at")!.Value,
        StatusChangedAt = GetDateOrNull(reader, "status_changed_at"),
        StatusNote = GetStringOrNull(reader, "status_note")
    };
}
