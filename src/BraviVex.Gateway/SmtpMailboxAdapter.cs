/*
 * In-memory building blocks for the gateway: an immutable mailbox message record, a submission
 * handler that only collects encrypted messages, a mailbox with two separate deletion paths, and a
 * recipient key directory. Each mutable class guards its state with a private lock object, and
 * list readers receive copies rather than the live collections. InMemoryMailbox numbers messages
 * 1..n in list order and assigns UIDs that strictly increase. Message numbers are reassigned after
 * deletions are committed or expunged, while the UID and unique id stay with each message.
 * Deletion goes either through marks keyed by message number or through the IsDeleted flag.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using BraviVex.Identity;
using Microsoft.Extensions.Logging;
using SmtpServer.Mail;

namespace BraviVex.Gateway;

/// <summary>
/// A mailbox message representation for SMTP/POP3.
/// </summary>
public sealed class MailboxMessage
{
    /// <summary>
    /// Number is the 1-based position in the mailbox and changes when earlier messages are removed,
    /// whereas Uid stays the same for the life of the message.
    /// </summary>
    public required int Number { get; init; }
    public required string UniqueId { get; init; }
    public string Subject { get; init; } = string.Empty;
    public required int Uid { get; init; }
    public required long Size { get; init; }
    public required string Content { get; init; }
    public bool IsRead { get; init; }
    public bool IsFlagged { get; init; }
    public bool IsAnswered { get; init; }
    public bool IsDeleted { get; init; }
    public DateTimeOffset ReceivedAt { get; init; }

    /// <summary>A copy with the given flags; a null argument keeps the current value.</summary>
    public MailboxMessage WithFlags(bool? isRead, bool? isFlagged, bool? isAnswered, bool? isDeleted) => new()
    {
        Number = Number,
        UniqueId = UniqueId,
        Uid = Uid,
        Size = Size,
        Content = Content,
        Subject = Subject,
        IsRead = isRead ?? IsRead,
        IsFlagged = isFlagged ?? IsFlagged,
        IsAnswered = isAnswered ?? IsAnswered,
        IsDeleted = isDeleted ?? IsDeleted,
        ReceivedAt = ReceivedAt
    };
}

/// <summary>
/// A message submission handler that keeps outgoing BraviVex messages in memory.
/// </summary>
public sealed class LocalMessageSubmissionHandler : IMessageSubmissionHandler
{
    /// <summary>
    /// Every submitted message stays here until Clear is called.
    /// </summary>
    private readonly List<BraviVex.Crypto.EncryptedMessage> _submittedMessages = new();
    private readonly object _lock = new();

    /// <summary>
    /// Gets all submitted messages for inspection.
    /// </summary>
    public IReadOnlyList<BraviVex.Crypto.EncryptedMessage> SubmittedMessages
    {
        get
        {
            lock (_lock)
            {
                // A snapshot copy taken under the lock, so callers can enumerate it while further
                // submissions arrive.
                return _submittedMessages.ToList().AsReadOnly();
            }
        }
    }

    /// <summary>
    /// Stores a submitted message.
    /// </summary>
    public Task<bool> SubmitMessageAsync(BraviVex.Crypto.EncryptedMessage message)
    {
        lock (_lock)
        {
            _submittedMessages.Add(message);
        }
        // Always reports success, because storing in the list cannot be refused.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Clears all submitted messages.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _submittedMessages.Clear();
        }
    }
}

/// <summary>
/// In-memory mailbox for testing SMTP/POP3 functionality.
/// </summary>
public sealed class InMemoryMailbox : IMailbox
{
    private readonly List<MailboxMessage> _messages = new();
    /// <summary>
    /// Holds message numbers, not UIDs. A marked message is hidden from counts, sizes and lookups
    /// until CommitDeletionsAsync removes it or ResetDeletionMarks restores it.
    /// </summary>
    private readonly HashSet<int> _deletionMarks = new();
    private readonly object _lock = new();
    /// <summary>
    /// The last UID handed out. It starts at 0, so the first message gets UID 1.
    /// </summary>
    private int _nextUid;

    /// <summary>
    /// Gets the number of messages in the mailbox.
    /// </summary>
    public int MessageCount
    {
        get
        {
            lock (_lock)
            {
                return _messages.Count(m => !_deletionMarks.Contains(m.Number));
            }
        }
    }

    /// <summary>
    /// Gets the total size in bytes.
    /// </summary>
    public long TotalSize
    {
        get
        {
            lock (_lock)
            {
                return _messages.Where(m => !_deletionMarks.Contains(m.Number)).Sum(m => m.Size);
            }
        }
    }

    public void AddMessage(string uniqueId, string content)
    {
        lock (_lock)
        {
            // Numbers are kept contiguous from 1, so a new message always takes the next position
            // after the current count.
            var number = _messages.Count + 1;
            var subject = ExtractSubject(content);
            // The UID grows by at least one on every add, even when the number is reused. Example:
            // with three messages, after one is deleted and committed the count is 2, so the next
            // add gets number 3 but UID max(4, 3) = 4.
            _nextUid = Math.Max(_nextUid + 1, number);
            _messages.Add(new MailboxMessage
            {
                Number = number,
                UniqueId = uniqueId,
                Uid = _nextUid,
                Size = System.Text.Encoding.UTF8.GetByteCount(content),
                Content = content,
                Subject = subject,
                IsRead = false,
                IsFlagged = false,
                IsAnswered = false,
                IsDeleted = false,
                ReceivedAt = DateTimeOffset.UtcNow
            });
        }
    }

    public MailboxMessage? GetMessage(int messageNumber)
    {
        lock (_lock)
        {
            var msg = _messages.FirstOrDefault(m => m.Number == messageNumber);
            // A marked message is reported as null, exactly like an unknown number.
            if (msg is not null && _deletionMarks.Contains(messageNumber))
            {
                return null;
            }
            return msg;
        }
    }

    public IReadOnlyList<MailboxMessage> GetAllMessages()
    {
        lock (_lock)
        {
            return _messages.Where(m => !_deletionMarks.Contains(m.Number)).ToList().AsReadOnly();
        }
    }

    public void MarkForDeletion(int messageNumber)
    {
        lock (_lock)
        {
            // Numbers that match no message are ignored, so every mark refers to an existing
            // message.
            if (_messages.Any(m => m.Number == messageNumber))
            {
                _deletionMarks.Add(messageNumber);
            }
        }
    }

    /// <summary>
    /// Clears all marks without removing anything, bringing back every hidden message.
    /// </summary>
    public void ResetDeletionMarks()
    {
        lock (_lock)
        {
            _deletionMarks.Clear();
        }
    }

    public Task CommitDeletionsAsync()
    {
        lock (_lock)
        {
            // Marked messages are removed first, then the rest are renumbered in list order.
            // Example: with numbers 1, 2, 3 and 2 marked, the former number 3 becomes number 2 but
            // keeps UID 3.
            _messages.RemoveAll(m => _deletionMarks.Contains(m.Number));
            _deletionMarks.Clear();
            // Renumber
            for (int i = 0; i < _messages.Count; i++)
            {
                var msg = _messages[i];
                _messages[i] = new MailboxMessage
                {
                    Number = i + 1,
                    UniqueId = msg.UniqueId,
                    Uid = msg.Uid,
                    Size = msg.Size,
                    Content = msg.Content,
                    Subject = msg.Subject,
                    IsRead = msg.IsRead,
                    IsFlagged = msg.IsFlagged,
                    IsAnswered = msg.IsAnswered,
                    IsDeleted = msg.IsDeleted,
                    ReceivedAt = msg.ReceivedAt
                };
            }
        }
        return Task.CompletedTask;
    }

    public bool IsMarkedForDeletion(int messageNumber)
    {
        lock (_lock)
        {
            return _deletionMarks.Contains(messageNumber);
        }
    }

    /// <summary>
    /// Refreshes the mailbox from storage (for file-based stores).
    /// </summary>
    public void Refresh()
    {
        // In-memory mailbox is always current
    }

    /// <summary>
    /// Updates message flags (IMAP STORE).
    /// </summary>
    public Task UpdateFlagsAsync(int uid, bool? isRead = null, bool? isFlagged = null, bool? isAnswered = null, bool? isDeleted = null)
    {
        lock (_lock)
        {
            // Looks up by UID rather than by number. An unknown UID is ignored without error.
            var msg = _messages.FirstOrDefault(m => m.Uid == uid);
            if (msg is not null)
            {
                var idx = _messages.IndexOf(msg);
                // The flagged copy replaces the original at the same index, so list order and
                // numbering stay unchanged.
                _messages[idx] = msg.WithFlags(isRead, isFlagged, isAnswered, isDeleted);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Expunges deleted messages (IMAP EXPUNGE).
    /// </summary>
    public Task<IReadOnlyList<int>> ExpungeDeletedAsync()
    {
        lock (_lock)
        {
            // Uses the IsDeleted flag, not the deletion marks. The numbers are captured in
            // ascending order before renumbering. Example: with five messages and 2 and 4 flagged,
            // the method returns [2, 4] and the remaining three become 1 to 3.
            var expungedNumbers = _messages.Where(m => m.IsDeleted).Select(m => m.Number).OrderBy(n => n).ToList();
            _messages.RemoveAll(m => m.IsDeleted);
            // Renumber
            for (int i = 0; i < _messages.Count; i++)
            {
                var msg = _messages[i];
                _messages[i] = new MailboxMessage
                {
                    Number = i + 1,
                    UniqueId = msg.UniqueId,
                    Uid = msg.Uid,
                    Size = msg.Size,
                    Content = msg.Content,
                    Subject = msg.Subject,
                    IsRead = msg.IsRead,
                    IsFlagged = msg.IsFlagged,
                    IsAnswered = msg.IsAnswered,
                    IsDeleted = msg.IsDeleted,
                    ReceivedAt = msg.ReceivedAt
                };
            }
            return Task.FromResult<IReadOnlyList<int>>(expungedNumbers);
        }
    }

    /// <summary>
    /// Scans only the header block, stopping at the first blank line, and returns the text after
    /// the first "Subject:" header, matched without regard to case. Only that physical line is
    /// read, so a folded continuation line is not included.
    /// </summary>
    private static string ExtractSubject(string content)
    {
        using var reader = new StringReader(content);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
                break;
            if (line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
            {
                return line["Subject:".Length..].Trim();
            }
        }
        return string.Empty;
    }
}

/// <summary>
/// Recipient keys for encryption and signature verification.
/// </summary>
public sealed class RecipientKeys
{
    public required byte[] SigningPublicKey { get; init; }
    public required byte[] EncryptionPublicKey { get; init; }
    
    /// <summary>
    /// Attention pricing for this recipient (optional).
    /// </summary>
    public BraviVex.Spam.AttentionMarket.AttentionPricing? AttentionPricing { get; init; }
}

/// <summary>
/// Simple in-memory recipient resolver for testing.
/// </summary>
public sealed class InMemoryRecipientResolver : IRecipientResolver
{
    /// <summary>
    /// The dictionary comparer ignores case as well, on top of the lowercasing done in
    /// NormalizeAddress.
    /// </summary>
    private readonly Dictionary<string, RecipientKeys> _recipients = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>
    /// Registers a recipient with their public keys.
    /// </summary>
    public void Register(string address, byte[] signingPublicKey, byte[] encryptionPublicKey)
    {
        // Registers the recipient without attention pricing.
        Register(address, signingPublicKey, encryptionPublicKey, null);
    }

    /// <summary>
    /// Registers a recipient with their public keys and attention pricing.
    /// </summary>
    public void Register(string address, byte[] signingPublicKey, byte[] encryptionPublicKey, BraviVex.Spam.AttentionMarket.AttentionPricing? attentionPricing)
    {
        lock (_lock)
        {
            var key = NormalizeAddress(address);
            // Registering the same normalized address again replaces the earlier keys and pricing.
            _recipients[key] = new RecipientKeys
            {
                SigningPublicKey = signingPublicKey,
                EncryptionPublicKey = encryptionPublicKey,
                AttentionPricing = attentionPricing
            };
        }
    }

    /// <summary>
    /// Resolves recipient keys by address.
    /// </summary>
    public Task<RecipientKeys?> ResolveAsync(string address)
    {
        lock (_lock)
        {
            // An unknown address yields null, which SaveAsync treats as "recipient not found".
            var key = NormalizeAddress(address);
            _recipients.TryGetValue(key, out var keys);
            return Task.FromResult(keys);
        }
    }

    /// <summary>
    /// Normalizes address by removing angle brackets and lowercasing.
    /// SMTP addresses often come as "&lt;user@domain&gt;"
    /// </summary>
    private static string NormalizeAddress(string address)
    {
        address = address.Trim();
        // Remove surrounding angle brackets if present
        if (address.StartsWith('<') && address.EndsWith('>'))
        {
            address = address[1..^1];
        }
        return address.ToLowerInvariant();
    }
}
