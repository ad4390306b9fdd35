using System.Collections.Generic;
using BraviVex.Identity;

namespace BraviVex.Storage;

/// <summary>
/// Interface for message storage backends.
/// </summary>
public interface IMessageStore : IAsyncDisposable
{
    /// <summary>
    /// Initializes the storage backend.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Stores a message.
    /// </summary>
    Task<Guid> StoreMessageAsync(StoredMessage message, CancellationToken ct = default);

    /// <summary>
    /// Gets a message by ID.
    /// </summary>
    Task<StoredMessage> GetMessageAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Lists messages in a folder.
    /// </summary>
    Task<IReadOnlyList<MessageSummary>> ListMessagesAsync(MessageFolder folder, int skip = 0, int take = 50, CancellationToken ct = default);

    /// <summary>
    /// Gets the count of messages in a folder.
    /// </summary>
    Task<int> GetMessageCountAsync(MessageFolder folder, CancellationToken ct = default);

    /// <summary>
    /// Marks a message as read.
    /// </summary>
    Task MarkAsReadAsync(Guid id, bool isRead = true, CancellationToken ct = default);

    /// <summary>
    /// Moves a message to a different folder.
    /// </summary>
    Task MoveToFolderAsync(Guid id, MessageFolder folder, CancellationToken ct = default);

    /// <summary>
    /// Soft-deletes a message (marks as deleted).
    /// </summary>
    Task MarkAsDeletedAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Permanently deletes a message.
    /// </summary>
    Task PermanentDeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Searches for messages.
    /// </summary>
    Task<IReadOnlyList<MessageSummary>> SearchAsync(SearchCriteria criteria, CancellationToken ct = default);

    /// <summary>
    /// Updates message flags.
    /// </summary>
    Task UpdateMessageFlagsAsync(int uid, bool? isFlagged = null, bool? isAnswered = null, bool? isRead = null, bool? isDeleted = null, CancellationToken ct = default);

    /// <summary>
    /// Permanently removes messages marked as deleted in a folder.
    /// </summary>
    Task<int> ExpungeDeletedMessagesAsync(MessageFolder folder, CancellationToken ct = default);
}
