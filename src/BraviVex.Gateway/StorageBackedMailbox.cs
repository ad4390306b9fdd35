using BraviVex.Identity;
using BraviVex.Storage;
using MimeKit;

namespace BraviVex.Gateway;

/// <summary>
/// Storage-backed mailbox implementation that converts StoredMessages to RFC 2822 format for POP3.
/// </summary>
public sealed class StorageBackedMailbox : IMailbox
{
    private readonly IMessageStore _messageStore;
    private readonly IContactBook? _contactBook;
    private readonly MessageFolder _folder;
    /// <summary>
    /// Null means the cache must be rebuilt from storage; message numbers are only stable while
    /// this list lives.
    /// </summary>
    private List<MailboxMessage>? _cachedMessages;
    private readonly object _lock = new();
    /// <summary>
    /// Holds the session message numbers marked with DELE, not storage ids, so they become invalid
    /// once the cache is reloaded.
    /// </summary>
    private readonly HashSet<int> _deletionMarks = new();

    public StorageBackedMailbox(IMessageStore messageStore, IContactBook? contactBook = null, MessageFolder folder = MessageFolder.Inbox)
    {
        _messageStore = messageStore ?? throw new ArgumentNullException(nameof(messageStore));
        _contactBook = contactBook;
        _folder = folder;
    }

    public int MessageCount
    {
        get
        {
            lock (_lock)
            {
                EnsureCacheLoaded();
                // Messages marked for deletion are hidden from counts, sizes and lookups until
                // RSET clears them.
                return _cachedMessages!.Count(m => !_deletionMarks.Contains(m.Number));
            }
        }
    }

    public long TotalSize
    {
        get
        {
            lock (_lock)
            {
                EnsureCacheLoaded();
                return _cachedMessages!
                    .Where(m => !_deletionMarks.Contains(m.Number))
                    .Sum(m => m.Size);
            }
        }
    }

    public MailboxMessage? GetMessage(int messageNumber)
    {
        lock (_lock)
        {
            EnsureCacheLoaded();
            var message = _cachedMessages!.FirstOrDefault(m => m.Number == messageNumber);
            return message != null && !_deletionMarks.Contains(messageNumber) ? message : null;
        }
    }

    public IReadOnlyList<MailboxMessage> GetAllMessages()
    {
        lock (_lock)
        {
            EnsureCacheLoaded();
            return _cachedMessages!.Where(m => !_deletionMarks.Contains(m.Number)).ToList().AsReadOnly();
        }
    }

    public void MarkForDeletion(int messageNumber)
    {
        lock (_lock)
        {
            EnsureCacheLoaded();
            // Numbers that are not in the cache are ignored silently.
            if (_cachedMessages!.Any(m => m.Number == messageNumber))
            {
                _deletionMarks.Add(messageNumber);
            }
        }
    }

    public void ResetDeletionMarks()
    {
        lock (_lock)
        {
            _deletionMarks.Clear();
        }
    }

    public async Task CommitDeletionsAsync()
    {
        await EnsureCacheLoadedAsync().ConfigureAwait(false);

        List<int> toDelete;
        lock (_lock)
        {
            // The marks are copied so the storage calls can run outside the lock.
            toDelete = new List<int>(_deletionMarks);
        }

        foreach (var messageNumber in toDelete)
        {
            MailboxMessage? mailboxMessage;
            lock (_lock)
            {
                mailboxMessage = _cachedMessages!.FirstOrDefault(m => m.Number == messageNumber);
            }

            // Only entries whose UniqueId parses as a Guid are deleted from storage.
            if (mailboxMessage != null && Guid.TryParse(mailboxMessage.UniqueId, out var guid))
            {
                await _messageStore.MarkAsDeletedAsync(guid).ConfigureAwait(false);
            }
        }

        // Clear cache to force reload on next access
        lock (_lock)
        {
            // After commit the numbers are assigned again from 1 on the next load.
            _cachedMessages = null;
            _deletionMarks.Clear();
        }
    }

    public bool IsMarkedForDeletion(int messageNumber)
    {
        lock (_lock)
        {
            return _deletionMarks.Contains(messageNumber);
        }
    }

    public void Refresh()
    {
        lock (_lock)
        {
            _cachedMessages = null;
            _deletionMarks.Clear();
        }
    }

    public async Task UpdateFlagsAsync(int uid, bool? isRead = null, bool? isFlagged = null, bool? isAnswered = null, bool? isDeleted = null)
    {
        // Update flags in storage
        await _messageStore.UpdateMessageFlagsAsync(uid, isFlagged, isAnswered, isRead, isDeleted).ConfigureAwait(false);

        // The cached entry takes the new flags in place: a reload could number the messages anew
        // and leave the deletion marks on other messages.
        lock (_lock)
        {
            var index = _cachedMessages?.FindIndex(m => m.Uid == uid) ?? -1;
            if (index >= 0)
                _cachedMessages![index] = _cachedMessages[index].WithFlags(isRead, isFlagged, isAnswered, isDeleted);
        }
    }

    public async Task<IReadOnlyList<int>> ExpungeDeletedAsync()
    {
        // Ensure cache is loaded so we can get sequence numbers
        EnsureCacheLoaded();

        List<int> expungedSequenceNumbers;
        lock (_lock)
        {
            // Build list of sequence numbers for messages marked deleted
            expungedSequenceNumbers = _cachedMessages!
                .Where(m => m.IsDeleted)
                .Select(m => m.Number)
                .OrderBy(n => n)
                .ToList();
        }

        // Permanently remove from storage
        await _messageStore.ExpungeDeletedMessagesAsync(_folder).ConfigureAwait(false);

        // Clear cache
        lock (_lock)
        {
            _cachedMessages = null;
        }

        return expungedSequenceNumbers;
    }

    private async Task EnsureCacheLoadedAsync()
    {
        if (_cachedMessages != null)
        {
            return;
        }

        // Loads the whole folder at once, from offset 0 with no upper limit.
        var summaries = await _messageStore.ListMessagesAsync(_folder, 0, int.MaxValue).ConfigureAwait(false);

        // The list is filled first and published whole, so a reader never sees it half-built.
        var loaded = new List<MailboxMessage>();
        // Numbers start at 1 and skip no gaps; a summary whose message has vanished is left out
        // without using a number.
        var messageNumber = 1;

        foreach (var summary in summaries)
        {
            var storedMessage = await _messageStore.GetMessageAsync(summary.Id).ConfigureAwait(false);
            if (storedMessage == null)
            {
                continue;
            }

            var rfc2822 = ConvertToRfc2822(storedMessage, _contactBook);
            loaded.Add(new MailboxMessage
            {
                Number = messageNumber++,
                UniqueId = storedMessage.Id.ToString(),
                Uid = storedMessage.Uid,  // Preserve UID from database
                Size = System.Text.Encoding.UTF8.GetByteCount(rfc2822),
                Content = rfc2822,
                Subject = storedMessage.Subject ?? string.Empty,
                IsRead = storedMessage.IsRead,
                IsFlagged = storedMessage.IsFlagged,
                IsAnswered = storedMessage.IsAnswered,
                IsDeleted = storedMessage.IsDeleted,
                ReceivedAt = storedMessage.ReceivedAt
            });
        }

        _cachedMessages = loaded;
    }

    private void EnsureCacheLoaded()
    {
        if (_cachedMessages != null)
        {
            return;
        }

        // Running the load on the thread pool keeps the blocking wait from deadlocking on a
        // captured synchronization context.
        Task.Run(async () => await EnsureCacheLoadedAsync().ConfigureAwait(false))
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// Looks up the contact name for an address from the contact book.
    /// </summary>
    private static string? LookupContactName(string address, IContactBook? contactBook)
    {
        if (contactBook == null)
        {
            return null;
        }

        try
        {
            var cleanAddress = address.Replace("@bravivex.local", "");
            var contact = contactBook.GetContactByAddressAsync(cleanAddress).GetAwaiter().GetResult();
            return contact?.Name;
        }
        catch (Exception)
        {
            // Any failure in the lookup just means the address is shown without a name.
            return null;
        }
    }

    /// <summary>
    /// Converts a StoredMessage to RFC 2822 format for POP3 clients using MimeKit.
    /// </summary>
    private static string ConvertToRfc2822(StoredMessage message, IContactBook? contactBook)
    {
        var mimeMessage = new MimeMessage();

        // Look up contact names for better display
        var senderContactName = message.FromDisplayName ?? LookupContactName(message.FromAddress, contactBook);

        var senderAddress = !string.IsNullOrEmpty(senderContactName)
            ? SanitizeForEmailLocalPart(senderContactName) + "@bravivex.local"
            : EnsureLocalDomain(message.FromAddress);

        mimeMessage.From.Add(new MailboxAddress(senderContactName ?? message.FromAddress, senderAddress));

        // Convert To addresses
        foreach (var to in message.ToAddresses)
        {
            var toContactName = LookupContactName(to, contactBook);
            var toAddress = !string.IsNullOrEmpty(toContactName)
                ? SanitizeForEmailLocalPart(toContactName) + "@bravivex.local"
                : EnsureLocalDomain(to);
            mimeMessage.To.Add(new MailboxAddress(toContactName ?? to, toAddress));
        }

        // Set ReplyTo to the same as From (for reply functionality)
        mimeMessage.ReplyTo.Add(new MailboxAddress(senderContactName, senderAddress));

        // Standard headers
        mimeMessage.Subject = message.Subject ?? "";
        mimeMessage.Date = message.SentAt ?? message.ReceivedAt;
        mimeMessage.MessageId = $"{message.Id}@bravivex.local";

        if (!string.IsNullOrEmpty(message.ThreadId))
        {
            mimeMessage.InReplyTo = message.ThreadId;
        }

        // BraviVex custom headers for round-trip preservation
        // Store original addresses with all domains for filtering
        mimeMessage.Headers.Add("X-BraviVex-From", message.FromAddress);
        foreach (var to in message.ToAddresses)
        {
            mimeMessage.Headers.Add("X-BraviVex-To", to);
        }

        // PoW and signature metadata
        if (message.PowDifficulty.HasValue)
        {
            mimeMessage.Headers.Add("X-BraviVex-PoW-Difficulty", message.PowDifficulty.Value.ToString());
        }

        if (message.SignatureValid.HasValue)
        {
            mimeMessage.Headers.Add("X-BraviVex-Signature-Valid", message.SignatureValid.Value ? "true" : "false");
        }

        // Security validation status
        if (message.SenderKeyCompromised)
        {
            mimeMessage.Headers.Add("X-BraviVex-Key-Compromised", "true");
        }

        if (!string.IsNullOrEmpty(message.SenderKeyStatus))
        {
            mimeMessage.Headers.Add("X-BraviVex-Key-Status", message.SenderKeyStatus);
        }

        // Build body
        if (message.HasAttachments)
        {
            var builder = new Multipart("mixed");

            var bodyPart = new TextPart("plain")
            {
                Text = message.Body
            };
            builder.Add(bodyPart);

            foreach (var attachment in message.Attachments)
            {
                var mimePart = new MimePart(attachment.ContentType)
                {
                    Content = new MimeContent(new MemoryStream(attachment.Data), ContentEncoding.Default),
                    ContentDisposition = new ContentDisposition(attachment.IsInline ? ContentDisposition.Inline : ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = attachment.Filename
                };

                if (!string.IsNullOrEmpty(attachment.ContentId))
                {
                    mimePart.ContentId = attachment.ContentId;
                }

                builder.Add(mimePart);
            }

            mimeMessage.Body = builder;
        }
        else
        {
            mimeMessage.Body = new TextPart("plain")
            {
                Text = message.Body
            };
        }

        // Prepared for 7-bit transport, the text is pure ASCII: POP3 writes it as ASCII and IMAP
        // sizes and literals count its characters as bytes.
        mimeMessage.Prepare(EncodingConstraint.SevenBit);
        using var stream = new MemoryStream();
        mimeMessage.WriteTo(stream);
        return System.Text.Encoding.ASCII.GetString(stream.ToArray());
    }

    /// <summary>
    /// Formats an email address with optional display name (RFC 5322).
    /// </summary>
    private static string FormatAddress(string address, string? displayName)
    {
        if (string.IsNullOrEmpty(displayName))
        {
            return address;
        }

        // Quote display name if it contains special characters
        if (displayName.Contains(',') || displayName.Contains('"') || displayName.Contains('<'))
        {
            displayName = "\"" + displayName.Replace("\"", "\\\"") + "\"";
        }

        return $"{displayName} <{address}>";
    }

    /// <summary>
    /// Formats a DateTimeOffset for RFC 2822 format.
    /// </summary>
    private static string FormatDate(DateTimeOffset date)
    {
        return date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz");
    }

    /// <summary>
    /// Ensures an address has a local domain for email clients.
    /// </summary>
    private static string EnsureLocalDomain(string address)
    {
        if (string.IsNullOrEmpty(address))
        {
            return address;
        }

        // If already has domain, keep it
        if (address.Contains('@'))
        {
            return address;
        }

        // Add local domain for compatibility with email clients
        return $"{address}@bravivex.local";
    }

    /// <summary>
    /// Sanitizes a display name for use in email local part.
    /// Keeps only printable ASCII characters that are valid in an email local part.
    /// </summary>
    private static string SanitizeForEmailLocalPart(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            // An empty name gives "user" rather than an empty local part.
            return "user";
        }

        // Replace invalid email characters with hyphen
        // Email local part cannot contain: space, @, <, >, comma, semicolon, colon, quote, backslash, slash
        var sanitized = name
            .Replace(' ', '-')
            .Replace('@', '-')
            .Replace('<', '-')
            .Replace('>', '-')
            .Replace(',', '-')
            .Replace(';', '-')
            .Replace(':', '-')
            .Replace('"', '-')
            .Replace('\\', '-')
            .Replace('/', '-');

        // Keep printable ASCII (33-126) except parentheses
        sanitized = new string(sanitized.Where(c => c >= 33 && c <= 126 && c != 40 && c != 41).ToArray());

        // If result is empty, fall back to default
        if (string.IsNullOrEmpty(sanitized))
        {
            return "user";
        }

        // Lower-casing means that names differing only by case give the same address.
        return sanitized.ToLowerInvariant();
    }
}
