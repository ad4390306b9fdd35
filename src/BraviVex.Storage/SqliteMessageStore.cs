/*
 * Keeps mail in SQLite as one row per message plus attachment rows linked by the message's Guid
 * text. StoreMessageAsync writes a message and its attachments in one transaction, and
 * GetMessageAsync reads both back. The list, count and search queries return light summaries that
 * ReadSummary builds from SummaryColumns. Deletion has two stages: a deleted flag (set by
 * MarkAsDeletedAsync or UpdateMessageFlagsAsync) hides a row from lists, counts and searches, and
 * then PermanentDeleteAsync or ExpungeDeletedMessagesAsync removes it. Most calls address a
 * message by its Guid, but flag updates use the integer UID.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BraviVex.Storage;

/// <summary>
/// SQLite-based message store. UIDs come from an autoincrement key; lists and searches leave out
/// messages marked deleted and keep UID order, which POP3 and IMAP number messages by.
/// </summary>
public sealed class SqliteMessageStore : SqliteStore, IMessageStore
{
    /// <summary>
    /// Summaries skip the full body and take only its first 100 characters as body_preview.
    /// ReadSummary reads the preview by that alias.
    /// </summary>
    private const string SummaryColumns = "id, folder, from_address, from_display_name, subject, substr(body, 1, 100) AS body_preview, received_at, is_read";

    public SqliteMessageStore(string databasePath) : base(databasePath)
    {
    }

    /// <summary>
    /// The (folder, is_deleted, uid) index fits the list and count queries: they filter on the
    /// first two columns and order by the third.
    /// </summary>
    protected override string Schema => """
        CREATE TABLE IF NOT EXISTS messages (
            uid INTEGER PRIMARY KEY AUTOINCREMENT,
            id TEXT NOT NULL UNIQUE,
            folder TEXT NOT NULL,
            from_address TEXT NOT NULL,
            from_display_name TEXT,
            to_addresses TEXT NOT NULL,
            subject TEXT,
            body TEXT NOT NULL,
            received_at TEXT NOT NULL,
            sent_at TEXT,
            thread_id TEXT,
            is_read INTEGER NOT NULL DEFAULT 0,
            is_flagged INTEGER NOT NULL DEFAULT 0,
            is_answered INTEGER NOT NULL DEFAULT 0,
            is_deleted INTEGER NOT NULL DEFAULT 0,
            signature_valid INTEGER,
            pow_difficulty INTEGER,
            sender_key_compromised INTEGER NOT NULL DEFAULT 0,
            sender_key_status TEXT
        );

        CREATE TABLE IF NOT EXISTS attachments (
            id TEXT PRIMARY KEY,
            message_id TEXT NOT NULL REFERENCES messages(id) ON DELETE CASCADE,
            filename TEXT NOT NULL,
            content_type TEXT NOT NULL,
            data BLOB NOT NULL,
            content_id TEXT,
            is_inline INTEGER NOT NULL DEFAULT 0
        );

        CREATE INDEX IF NOT EXISTS idx_messages_folder ON messages(folder, is_deleted, uid);
        CREATE INDEX IF NOT EXISTS idx_attachments_message ON attachments(message_id);
        PRAGMA foreign_keys = ON;
        """;

    /// <summary>
    /// Stores a message and its attachments. A message whose Id is already stored (a redelivery)
    /// is left as it is.
    /// </summary>
    public Task<Guid> StoreMessageAsync(StoredMessage message, CancellationToken ct = default) =>
        RunAsync(async connection =>
        {
            // The message and its attachments commit together. If any insert throws, the
            // transaction is disposed uncommitted and rolled back, so no message is left half
            // stored.
            using var transaction = connection.BeginTransaction();
            // INSERT OR IGNORE turns a clash on the UNIQUE id into zero changed rows instead of an
            // error. Boolean flags are bound as bool, and recipients are stored as a single JSON
            // array string.
            using var insert = Command(connection, """
                INSERT OR IGNORE INTO messages (id, folder, from_address, from_display_name, to_addresses, subject, body,
                    received_at, sent_at, thread_id, is_read, is_flagged, is_answered, is_deleted, signature_valid,
                    pow_difficulty, sender_key_compromised, sender_key_status)
                VALUES (@id, @folder, @from, @fromName, @to, @subject, @body, @receivedAt, @sentAt, @threadId, @isRead,
                    @isFlagged, @isAnswered, @isDeleted, @signatureValid, @powDifficulty, @keyCompromised, @keyStatus)
                """,
                [("@id", message.Id.ToString()), ("@folder", message.Folder.ToString()), ("@from", message.FromAddress),
                 ("@fromName", message.FromDisplayName), ("@to", JsonSerializer.Serialize(message.ToAddresses)),
                 ("@subject", message.Subject), ("@body", message.Body), ("@receivedAt", ToText(message.ReceivedAt)),
                 ("@sentAt", message.SentAt is { } sent ? ToText(sent) : null), ("@threadId", message.ThreadId),
                 ("@isRead", message.IsRead), ("@isFlagged", message.IsFlagged), ("@isAnswered", message.IsAnswered),
                 ("@isDeleted", message.IsDeleted), ("@signatureValid", message.SignatureValid),
                 ("@powDifficulty", message.PowDifficulty), ("@keyCompromised", message.SenderKeyCompromised),
                 ("@keyStatus", message.SenderKeyStatus)]);
            // Microsoft.Data.Sqlite requires every command on a connection with an open
            // transaction to name that transaction, otherwise executing it throws.
            insert.Transaction = transaction;

            // Attachments are written only when the message row was actually inserted, so a
            // redelivery does not duplicate them. For example, storing the same Id twice gives 1
            // and then 0, and the second call adds no attachments.
            if (await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1)
            {
                foreach (var attachment in message.Attachments)
                {
                    // An attachment with an empty Guid gets a fresh one, because id is the primary
                    // key and repeated empty ids would collide.
                    using var cmd = Command(connection, """
                        INSERT INTO attachments (id, message_id, filename, content_type, data, content_id, is_inline)
                        VALUES (@id, @messageId, @filename, @contentType, @data, @contentId, @isInline)
                        """,
                        [("@id", (attachment.Id == Guid.Empty ? Guid.NewGuid() : attachment.Id).ToString()),
                         ("@messageId", message.Id.ToString()), ("@filename", attachment.Filename),
                         ("@contentType", attachment.ContentType), ("@data", attachment.Data),
                         ("@contentId", attachment.ContentId), ("@isInline", attachment.IsInline)]);
                    cmd.Transaction = transaction;
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // The transaction is committed even when the insert was ignored. The caller's Id is
            // returned either way, so a redelivery looks the same as a first store.
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return message.Id;
        }, ct);

    /// <summary>
    /// Gets the full message with its attachments, or null when there is none with this Id.
    /// </summary>
    public Task<StoredMessage> GetMessageAsync(Guid id, CancellationToken ct = default) =>
        RunAsync(async connection =>
        {
            // One parameter array serves both queries, since both bind the same @id.
            var parameters = new[] { ("@id", (object?)id.ToString()) };
            // Ordering by rowid keeps the attachments in the order they were inserted.
            var attachments = await ReadAllAsync(
                Command(connection, "SELECT * FROM attachments WHERE message_id = @id ORDER BY rowid", parameters),
                reader => new StoredAttachment
                {
                    Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
                    MessageId = id,
                    Filename = reader.GetString(reader.GetOrdinal("filename")),
                    ContentType = reader.GetString(reader.GetOrdinal("content_type")),
                    Data = GetBytes(reader, "data"),
                    ContentId = GetStringOrNull(reader, "content_id"),
                    IsInline = reader.GetBoolean(reader.GetOrdinal("is_inline"))
                }, ct).ConfigureAwait(false);

            // Recipient JSON that deserializes to null becomes an empty array. The nullable
            // integer columns are checked with IsDBNull first, so NULL maps to null instead of
            // making the typed getter throw.
            var messages = await ReadAllAsync(
                Command(connection, "SELECT * FROM messages WHERE id = @id", parameters),
                reader => new StoredMessage
                {
                    Id = id,
                    Uid = reader.GetInt32(reader.GetOrdinal("uid")),
                    Folder = Enum.Parse<MessageFolder>(reader.GetString(reader.GetOrdinal("folder"))),
                    FromAddress = reader.GetString(reader.GetOrdinal("from_address")),
                    FromDisplayName = GetStringOrNull(reader, "from_display_name"),
                    ToAddresses = JsonSerializer.Deserialize<string[]>(reader.GetString(reader.GetOrdinal("to_addresses"))) ?? [],
                    Subject = GetStringOrNull(reader, "subject"),
                    Body = reader.GetString(reader.GetOrdinal("body")),
                    ReceivedAt = GetDateOrNull(reader, "received_at")!.Value,
                    SentAt = GetDateOrNull(reader, "sent_at"),
                    ThreadId = GetStringOrNull(reader, "thread_id"),
                    IsRead = reader.GetBoolean(reader.GetOrdinal("is_read")),
                    IsFlagged = reader.GetBoolean(reader.GetOrdinal("is_flagged")),
                    IsAnswered = reader.GetBoolean(reader.GetOrdinal("is_answered")),
                    IsDeleted = reader.GetBoolean(reader.GetOrdinal("is_deleted")),
                    SignatureValid = reader.IsDBNull(reader.GetOrdinal("signature_valid")) ? null : reader.GetBoolean(reader.GetOrdinal("signature_valid")),
                    PowDifficulty = reader.IsDBNull(reader.GetOrdinal("pow_difficulty")) ? null : reader.GetInt32(reader.GetOrdinal("pow_difficulty")),
                    SenderKeyCompromised = reader.GetBoolean(reader.GetOrdinal("sender_key_compromised")),
                    SenderKeyStatus = GetStringOrNull(reader, "sender_key_status"),
                    Attachments = attachments
                }, ct).ConfigureAwait(false);

            // With no matching row the list is empty and this yields null, which callers have to
            // check for.
            return messages.FirstOrDefault()!;
        }, ct);

    /// <summary>
    /// Pages through one folder's visible messages in UID order. For example, skip 50 and take 50
    /// return the 51st to 100th messages. Deleted-flagged rows are filtered out before paging, so
    /// they never use up a page slot.
    /// </summary>
    public async Task<IReadOnlyList<MessageSummary>> ListMessagesAsync(MessageFolder folder, int skip = 0, int take = 50, CancellationToken ct = default) =>
        await QueryAsync(
            $"SELECT {SummaryColumns} FROM messages WHERE folder = @folder AND is_deleted = 0 ORDER BY uid LIMIT @take OFFSET @skip",
            ReadSummary, ct, ("@folder", folder.ToString()), ("@take", take), ("@skip", skip)).ConfigureAwait(false);

    /// <summary>
    /// Counts exactly the rows that ListMessagesAsync pages over, so the two agree on totals.
    /// </summary>
    public Task<int> GetMessageCountAsync(MessageFolder folder, CancellationToken ct = default) =>
        CountAsync("SELECT COUNT(*) FROM messages WHERE folder = @folder AND is_deleted = 0", ct, ("@folder", folder.ToString()));

    public Task MarkAsReadAsync(Guid id, bool isRead = true, CancellationToken ct = default) =>
        ExecuteAsync("UPDATE messages SET is_read = @isRead WHERE id = @id", ct, ("@isRead", isRead), ("@id", id.ToString()));

    /// <summary>
    /// Only the folder changes and the uid stays the same, so in the new folder the message sorts
    /// by its original UID.
    /// </summary>
    public Task MoveToFolderAsync(Guid id, MessageFolder folder, CancellationToken ct = default) =>
        ExecuteAsync("UPDATE messages SET folder = @folder WHERE id = @id", ct, ("@folder", folder.ToString()), ("@id", id.ToString()));

    /// <summary>
    /// This is a soft delete. The row and its attachments stay, but every list, count and search
    /// skips the message until an expunge or permanent delete removes it.
    /// </summary>
    public Task MarkAsDeletedAsync(Guid id, CancellationToken ct = default) =>
        ExecuteAsync("UPDATE messages SET is_deleted = 1 WHERE id = @id", ct, ("@id", id.ToString()));

    /// <summary>
    /// Removes the row whatever its flags or folder. Attachment rows reference it with ON DELETE
    /// CASCADE.
    /// </summary>
    public Task PermanentDeleteAsync(Guid id, CancellationToken ct = default) =>
        ExecuteAsync("DELETE FROM messages WHERE id = @id", ct, ("@id", id.ToString()));

    public async Task<IReadOnlyList<MessageSummary>> SearchAsync(SearchCriteria criteria, CancellationToken ct = default)
    {
        // The non-deleted condition is always present, so the joined WHERE clause is never empty.
        var conditions = new List<string> { "is_deleted = 0" };
        // @max is bound before any filter. It feeds the LIMIT at the end of the query.
        var parameters = new List<(string, object?)> { ("@max", criteria.MaxResults) };
        void Add(string condition, string name, object? value)
        {
            conditions.Add(condition);
            parameters.Add((name, value));
        }

        // The sender must match exactly, ignoring ASCII case. The subject filter below is a
        // substring LIKE match.
        if (criteria.FromAddress != null) Add("from_address = @from COLLATE NOCASE", "@from", criteria.FromAddress);
        if (criteria.Subject != null) Add("subject LIKE @subject", "@subject", $"%{criteria.Subject}%");
        // Both date bounds are inclusive. They compare the text that ToText produces against the
        // stored received_at text.
        if (criteria.DateFrom is { } from) Add("received_at >= @dateFrom", "@dateFrom", ToText(from));
        if (criteria.DateTo is { } to) Add("received_at <= @dateTo", "@dateTo", ToText(to));
        if (criteria.Folder is { } folder) Add("folder = @folder", "@folder", folder.ToString());
        if (criteria.IsRead is { } isRead) Add("is_read = @isRead", "@isRead", isRead);

        // For example, FromAddress set and IsRead false give WHERE is_deleted = 0 AND from_address
        // = @from COLLATE NOCASE AND is_read = @isRead, returning at most MaxResults rows in UID
        // order.
        return await QueryAsync(
            $"SELECT {SummaryColumns} FROM messages WHERE {string.Join(" AND ", conditions)} ORDER BY uid LIMIT @max",
            ReadSummary, ct, parameters.ToArray()).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes only the flags that are given.
    /// </summary>
    public Task UpdateMessageFlagsAsync(int uid, bool? isFlagged = null, bool? isAnswered = null, bool? isRead = null, bool? isDeleted = null, CancellationToken ct = default) =>
        ExecuteAsync("""
            UPDATE messages SET is_flagged = COALESCE(@isFlagged, is_flagged), is_answered = COALESCE(@isAnswered, is_answered),
                is_read = COALESCE(@isRead, is_read), is_deleted = COALESCE(@isDeleted, is_deleted)
            WHERE uid = @uid
            """, ct, ("@isFlagged", isFlagged), ("@isAnswered", isAnswered), ("@isRead", isRead), ("@isDeleted", isDeleted), ("@uid", uid));

    /// <summary>
    /// Physically removes every deleted-flagged message in one folder and returns the count that
    /// ExecuteAsync reports. Flagged rows in other folders stay.
    /// </summary>
    public Task<int> ExpungeDeletedMessagesAsync(MessageFolder folder, CancellationToken ct = default) =>
        ExecuteAsync("DELETE FROM messages WHERE folder = @folder AND is_deleted = 1", ct, ("@folder", folder.ToString()));

    /// <summary>
    /// Only SummaryColumns are selected, so recipients, the full body and every flag except is_read
    /// are not read here.
    /// </summary>
    private static MessageSummary ReadSummary(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
        Folder = Enum.Parse<MessageFolder>(reader.GetString(reader.GetOrdinal("folder"))),
        FromAddress = reader.GetString(reader.GetOrdinal("from_address")),
        FromDisplayName = GetStringOrNull(reader, "from_display_name"),
        Subject = GetStringOrNull(reader, "subject"),
        BodyPreview = GetStringOrNull(reader, "body_preview"),
        ReceivedAt = GetDateOrNull(reader, "received_at")!.Value,
        IsRead = reader.GetBoolean(reader.GetOrdinal("is_read"))
    };
}
