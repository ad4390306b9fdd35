namespace BraviVex.Gateway;

/// <summary>
/// Represents a mailbox accessible via IMAP with flag management support.
/// </summary>
public interface IMailbox
{
    /// <summary>
    /// Gets the number of messages in the mailbox.
    /// </summary>
    int MessageCount { get; }

    /// <summary>
    /// Gets the total size of all messages in bytes.
    /// </summary>
    long TotalSize { get; }

    /// <summary>
    /// Gets a message by its sequence number (1-based).
    /// </summary>
    /// <param name="messageNumber">The message sequence number (1-based).</param>
    /// <returns>The mailbox message.</returns>
    MailboxMessage GetMessage(int messageNumber);

    /// <summary>
    /// Gets all messages in the mailbox.
    /// </summary>
    IReadOnlyList<MailboxMessage> GetAllMessages();

    /// <summary>
    /// Marks a message for deletion.
    /// </summary>
    /// <param name="messageNumber">The message sequence number (1-based).</param>
    void MarkForDeletion(int messageNumber);

    /// <summary>
    /// Resets all deletion marks.
    /// </summary>
    void ResetDeletionMarks();

    /// <summary>
    /// Commits deletions, removing marked messages.
    /// </summary>
    Task CommitDeletionsAsync();

    /// <summary>
    /// Gets whether a message is marked for deletion.
    /// </summary>
    /// <param name="messageNumber">The message sequence number (1-based).</param>
    bool IsMarkedForDeletion(int messageNumber);

    /// <summary>
    /// Refreshes the mailbox contents.
    /// </summary>
    void Refresh();

    /// <summary>
    /// Updates flags on a message by UID.
    /// </summary>
    /// <param name="uid">The message UID.</param>
    /// <param name="isRead">New read state, or null to leave unchanged.</param>
    /// <param name="isFlagged">New flagged state, or null to leave unchanged.</param>
    /// <param name="isAnswered">New answered state, or null to leave unchanged.</param>
    /// <param name="isDeleted">New deleted state (IMAP \Deleted), or null to leave unchanged.</param>
    Task UpdateFlagsAsync(int uid, bool? isRead = null, bool? isFlagged = null, bool? isAnswered = null, bool? isDeleted = null);

    /// <summary>
    /// Permanently removes all messages that have been marked for deletion.
    /// </summary>
    /// <returns>The UIDs of the messages that were removed.</returns>
    Task<IReadOnlyList<int>> ExpungeDeletedAsync();
}
