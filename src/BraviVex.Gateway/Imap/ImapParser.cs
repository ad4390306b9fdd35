using System.Text;

namespace BraviVex.Gateway.Imap;

/// <summary>
/// Parses the parts of IMAP4rev1 command lines that ImapServer handles.
/// </summary>
public static class ImapParser
{
    /// <summary>
    /// Splits "tag COMMAND args..." into the tag, the upper-case command and the arguments, which
    /// are split on spaces outside double quotes, with the quotes removed.
    /// </summary>
    /// <exception cref="ArgumentException">The line has no tag and command, or an open quote.</exception>
    public static (string Tag, string Command, string[] Arguments) ParseCommand(string line)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false, quoted = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes && c == '\\' && i + 1 < line.Length)
                current.Append(line[++i]);
            else if (c == '"')
                (inQuotes, quoted) = (!inQuotes, true);
            else if (c == ' ' && !inQuotes)
                Flush();
            else
                current.Append(c);
        }

        if (inQuotes)
            throw new ArgumentException("Unterminated quoted string", nameof(line));
        Flush();

        if (tokens.Count < 2)
            throw new ArgumentException("A command needs a tag and a name", nameof(line));
        return (tokens[0], tokens[1].ToUpperInvariant(), tokens.Skip(2).ToArray());

        void Flush()
        {
            if (current.Length > 0 || quoted)
                tokens.Add(current.ToString());
            current.Clear();
            quoted = false;
        }
    }

    /// <summary>The mailbox name without surrounding quotes.</summary>
    public static string ParseMailboxName(string argument) => argument.Trim().Trim('"');

    /// <summary>
    /// The data items after the sequence set: outer parentheses removed, a bracketed section such
    /// as BODY.PEEK[HEADER.FIELDS (FROM SUBJECT)] kept as one item, and the ALL, FAST and FULL
    /// macros expanded.
    /// </summary>
    public static List<string> ParseFetchDataItems(string[] arguments)
    {
        var text = string.Join(" ", arguments.Skip(1)).Trim();
        if (text.StartsWith('(') && text.EndsWith(')'))
            text = text[1..^1];

        var items = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        foreach (var c in text)
        {
            depth += c == '[' ? 1 : c == ']' ? -1 : 0;
            if (c == ' ' && depth == 0)
            {
                AddItem(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        AddItem(current.ToString());
        return items;

        void AddItem(string item)
        {
            switch (item.ToUpperInvariant())
            {
                case "":
                    break;
                case "ALL":
                    items.AddRange(["FLAGS", "INTERNALDATE", "RFC822.SIZE", "ENVELOPE"]);
                    break;
                case "FAST":
                    items.AddRange(["FLAGS", "INTERNALDATE", "RFC822.SIZE"]);
                    break;
                case "FULL":
                    items.AddRange(["FLAGS", "INTERNALDATE", "RFC822.SIZE", "ENVELOPE", "BODY"]);
                    break;
                default:
                    items.Add(item);
                    break;
            }
        }
    }

    /// <summary>
    /// The numbers of a sequence set such as "1,3:5,7:*", ascending and without repeats. "*" is
    /// max, and a range never reaches above max.
    /// </summary>
    /// <exception cref="ArgumentException">A part is not a number, a range or "*".</exception>
    public static List<int> ParseSequenceSet(string sequenceSet, int max)
    {
        var numbers = new SortedSet<int>();
        foreach (var part in sequenceSet.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = part.Split(':');
            if (bounds.Length > 2)
                throw new ArgumentException($"Invalid sequence range: {part}", nameof(sequenceSet));
            var first = Bound(bounds[0]);
            var last = bounds.Length == 2 ? Bound(bounds[1]) : first;
            var (low, high) = (Math.Min(first, last), Math.Max(first, last));
            if (bounds.Length == 2)
                high = Math.Min(high, Math.Max(max, low));
            for (var n = Math.Max(low, 1); n <= high; n++)
                numbers.Add(n);
        }
        return numbers.ToList();

        int Bound(string text) => text == "*" ? max
            : uint.TryParse(text, out var value) && value <= int.MaxValue ? (int)value
            : throw new ArgumentException($"Invalid sequence number: {text}", nameof(sequenceSet));
    }

    /// <summary>The search keys in upper case, parentheses removed.</summary>
    public static List<string> ParseSearchCriteria(string[] arguments) =>
        arguments.Select(a => a.Trim('(', ')').ToUpperInvariant()).Where(a => a.Length > 0).ToList();
}
