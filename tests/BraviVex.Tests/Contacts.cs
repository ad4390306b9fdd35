/*
 * Add inserts rows with plain SQL, bypassing the contact book, and needs the contacts and
 * contact_keys tables to exist already, since it creates nothing. OpenAsync then reads those rows
 * back through SqliteContactBook.
 */
using BraviVex.Crypto;
using BraviVex.Identity;
using BraviVex.Storage;
using Microsoft.Data.Sqlite;

namespace BraviVex.Tests;

/// <summary>Writes contacts into contacts.db as the GUI does, and opens the service's contact book over it.</summary>
internal static class Contacts
{
    public static async Task<SqliteContactBook> OpenAsync(string path)
    {
        var book = new SqliteContactBook(path, new IdentityResolver());
        await book.InitializeAsync();
        return book;
    }

    public static void Add(string path, string name, IdentityKeyPair keys, params (byte[] Key, string Status)[] history)
    {
        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();
        var id = Guid.NewGuid().ToString();
        var now = DateTimeOffset.UtcNow;
        // Positional insert: the contacts table's column order must match these eight values, with
        // the sixth left NULL and both timestamps the same round-trip ISO 8601 string.
        Execute(connection, "INSERT INTO contacts VALUES (@id, @name, @address, @signing, @encryption, NULL, @now, @now)",
            ("@id", id), ("@name", name), ("@address", new BraviVexAddress(keys.SigningPublicKey).Address),
            ("@signing", keys.SigningPublicKey), ("@encryption", keys.EncryptionPublicKey), ("@now", now.ToString("o")));
        // With no history given, the contact gets one Active key equal to its own encryption key.
        if (history.Length == 0)
            history = [(keys.EncryptionPublicKey, "Active")];
        // Each later entry is dated one minute earlier, so the first entry is the newest: three
        // entries get now, now minus 1 minute and now minus 2 minutes.
        for (var i = 0; i < history.Length; i++)
            Execute(connection, "INSERT INTO contact_keys (id, contact_id, encryption_public_key, status, added_at) VALUES (@id, @contact, @key, @status, @at)",
                ("@id", Guid.NewGuid().ToString()), ("@contact", id), ("@key", history[i].Key), ("@status", history[i].Status),
                ("@at", now.AddMinutes(-i).ToString("o")));
    }

    /// <summary>
    /// Binds each pair by name, so byte arrays go in as blobs and strings as text.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }
}
