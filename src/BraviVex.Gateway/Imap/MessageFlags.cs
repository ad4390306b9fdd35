namespace BraviVex.Gateway.Imap;

/// <summary>
/// Represents IMAP message flags.
/// </summary>
[Flags]
public enum MessageFlags
{
    /// <summary>
    /// No flags.
    /// </summary>
    None = 0,

    /// <summary>
    /// Message has been read.
    /// </summary>
    Seen = 1 << 0,

    /// <summary>
    /// Message has been answered.
    /// </summary>
    Answered = 1 << 1,

    /// <summary>
    /// Message is flagged for special attention.
    /// </summary>
    Flagged = 1 << 2,

    /// <summary>
    /// Message is marked for deletion.
    /// </summary>
    Deleted = 1 << 3,

    /// <summary>
    /// Message is a draft.
    /// </summary>
    Draft = 1 << 4,

    /// <summary>
    /// Message is recent (new since last session).
    /// </summary>
    Recent = 1 << 5
}

/// <summary>
/// Extension methods for message flags.
/// </summary>
public static class MessageFlagsExtensions
{
    /// <summary>
    /// Converts message flags to IMAP flag string.
    /// </summary>
    public static string ToImapString(this MessageFlags flags)
    {
        // An empty set gives an empty string, with no placeholder text.
        if (flags == MessageFlags.None)
        {
            return string.Empty;
        }

        // Flags are always emitted in a fixed order, whatever order they were set in. For example,
        // Seen | Deleted becomes "\Seen \Deleted".
        var flagList = new List<string>();

        if (flags.HasFlag(MessageFlags.Seen))
        {
            flagList.Add("\\Seen");
        }

        if (flags.HasFlag(MessageFlags.Answered))
        {
            flagList.Add("\\Answered");
        }

        if (flags.HasFlag(MessageFlags.Flagged))
        {
            flagList.Add("\\Flagged");
        }

        if (flags.HasFlag(MessageFlags.Deleted))
        {
            flagList.Add("\\Deleted");
        }

        if (flags.HasFlag(MessageFlags.Draft))
        {
            flagList.Add("\\Draft");
        }

        if (flags.HasFlag(MessageFlags.Recent))
        {
            flagList.Add("\\Recent");
        }

        return string.Join(" ", flagList);
    }

    /// <summary>
    /// Parses IMAP flag string to message flags.
    /// </summary>
    public static MessageFlags FromImapString(string flagString)
    {
        // A null, empty or whitespace-only input yields None instead of throwing.
        if (string.IsNullOrWhiteSpace(flagString))
        {
            return MessageFlags.None;
        }

        var flags = MessageFlags.None;
        // Only spaces separate flags, and repeated spaces produce no empty entries. Parentheses
        // are not stripped, so "(\Seen)" is not recognised.
        var parts = flagString.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        foreach (var part in parts)
        {
            // Matching ignores case, so "\seen" and "\SEEN" both set Seen. Unknown or custom flags
            // are silently ignored, and duplicates are harmless.
            switch (part.ToUpperInvariant())
            {
                case "\\SEEN":
                    flags |= MessageFlags.Seen;
                    break;
                case "\\ANSWERED":
                    flags |= MessageFlags.Answered;
                    break;
                case "\\FLAGGED":
                    flags |= MessageFlags.Flagged;
                    break;
                case "\\DELETED":
                    flags |= MessageFlags.Deleted;
                    break;
                case "\\DRAFT":
                    flags |= MessageFlags.Draft;
                    break;
                case "\\RECENT":
                    flags |= MessageFlags.Recent;
                    break;
            }
        }

        return flags;
    }
}
