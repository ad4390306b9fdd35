/*
 * Accepts mail over SMTP, checks that each recipient is a well-formed address in the configured
 * local domain, then parses the message with MimeKit, encrypts it for all recipients and hands it
 * to a submission handler. Both factories build a fresh filter or store for every SMTP session,
 * passing on the dependencies they were constructed with, so all sessions share one resolver,
 * crypto service and handler. The filter checks only the shape of each recipient address. The
 * store resolves each recipient's keys once the message data arrives and rejects the whole
 * transaction if any one is unknown. Submission runs in a background task, so the SMTP reply does
 * not wait for it.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using BraviVex.Crypto;
using MimeKit;

namespace BraviVex.Gateway;

/// <summary>
/// Mailbox filter factory for BraviVex - validates @bravivex.local addresses.
/// </summary>
public sealed class BraviVexMailboxFilterFactory : IMailboxFilterFactory
{
    private readonly IRecipientResolver _recipientResolver;
    private readonly string _localDomain;

    /// <summary>
    /// The same domain value must also be passed to BraviVexMailboxFilter; each filter instance
    /// stores its own copy.
    /// </summary>
    public BraviVexMailboxFilterFactory(IRecipientResolver recipientResolver, string localDomain = "bravivex.local")
    {
        _recipientResolver = recipientResolver;
        _localDomain = localDomain;
    }

    /// <summary>
    /// Each session gets its own filter, but every instance receives the resolver and domain
    /// captured here, so all sessions accept the same domain.
    /// </summary>
    public IMailboxFilter CreateInstance(ISessionContext context)
    {
        return new BraviVexMailboxFilter(_recipientResolver, _localDomain);
    }
}

/// <summary>
/// Mailbox filter that validates BraviVex addresses.
/// </summary>
public sealed class BraviVexMailboxFilter : IMailboxFilter
{
    private readonly IRecipientResolver _recipientResolver;
    private readonly string _localDomain;

    public BraviVexMailboxFilter(IRecipientResolver recipientResolver, string localDomain = "bravivex.local")
    {
        _recipientResolver = recipientResolver;
        _localDomain = localDomain;
    }

    public Task<bool> CanAcceptFromAsync(ISessionContext context, SmtpServer.Mail.IMailbox from, int size, CancellationToken cancellationToken)
    {
        // Accept all senders at SMTP level
        return Task.FromResult(true);
    }

    /// <summary>
    /// Only the address format and the domain are checked here. Key lookup happens per message in
    /// BraviVexMessageStore.SaveAsync.
    /// </summary>
    public Task<bool> CanDeliverToAsync(ISessionContext context, SmtpServer.Mail.IMailbox to, SmtpServer.Mail.IMailbox from, CancellationToken cancellationToken)
    {
        // Be lenient - only check format, let message store validate key
        // The message store will return a proper error if key not found
        var address = to.AsAddress();
        
        // Accept if address looks like a valid BraviVex address
        if (!IsValidBraviVexAddress(address))
        {
            return Task.FromResult(false);
        }
        
        return Task.FromResult(true);
    }

    private bool IsValidBraviVexAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return false;
            
        // Remove angle brackets if present
        address = address.Trim();
        // Only a matching outer pair is removed. A lone trailing '>' stays on the domain, so the
        // domain comparison then rejects it.
        if (address.StartsWith('<') && address.EndsWith('>'))
        {
            address = address[1..^1];
        }
        
        var parts = address.Split('@');
        if (parts.Length != 2)
            return false;
            
        var localPart = parts[0];
        var domain = parts[1];
        
        // Check domain is local
        if (!domain.Equals(_localDomain, StringComparison.OrdinalIgnoreCase))
            return false;
            
        // Basic local part validation
        if (string.IsNullOrWhiteSpace(localPart))
            return false;
            
        return true;
    }
}

/// <summary>
/// Message store factory for BraviVex - encrypts and routes messages to network.
/// </summary>
public sealed class BraviVexMessageStoreFactory : IMessageStoreFactory
{
    private readonly IMessageCrypto _messageCrypto;
    private readonly IRecipientResolver _recipientResolver;
    private readonly IMessageSubmissionHandler _submissionHandler;
    private readonly Func<IdentityKeyPair> _senderKeyProvider;
    private readonly ILogger<BraviVexMessageStore>? _logger;

    public BraviVexMessageStoreFactory(
        IMessageCrypto messageCrypto,
        IRecipientResolver recipientResolver,
        IMessageSubmissionHandler submissionHandler,
        Func<IdentityKeyPair> senderKeyProvider,
        ILogger<BraviVexMessageStore>? logger = null)
    {
        _messageCrypto = messageCrypto;
        _recipientResolver = recipientResolver;
        _submissionHandler = submissionHandler;
        _senderKeyProvider = senderKeyProvider;
        _logger = logger;
    }

    /// <summary>
    /// A new store per session, sharing the factory's crypto service, resolver, submission handler,
    /// key provider and logger.
    /// </summary>
    public IMessageStore CreateInstance(ISessionContext context)
    {
        return new BraviVexMessageStore(
            _messageCrypto,
            _recipientResolver,
            _submissionHandler,
            _senderKeyProvider,
            _logger);
    }
}

/// <summary>
/// Message store for BraviVex - encrypts messages and routes to BraviVex network.
/// </summary>
public sealed class BraviVexMessageStore : MessageStore
{
    private readonly IMessageCrypto _messageCrypto;
    private readonly IRecipientResolver _recipientResolver;
    private readonly IMessageSubmissionHandler _submissionHandler;
    private readonly Func<IdentityKeyPair> _senderKeyProvider;
    private readonly ILogger<BraviVexMessageStore>? _logger;

    public BraviVexMessageStore(
        IMessageCrypto messageCrypto,
        IRecipientResolver recipientResolver,
        IMessageSubmissionHandler submissionHandler,
        Func<IdentityKeyPair> senderKeyProvider,
        ILogger<BraviVexMessageStore>? logger = null)
    {
        _messageCrypto = messageCrypto;
        _recipientResolver = recipientResolver;
        _submissionHandler = submissionHandler;
        _senderKeyProvider = senderKeyProvider;
        _logger = logger;
    }

    /// <summary>
    /// Runs once per DATA transaction with the raw message bytes. It parses the MIME message,
    /// resolves keys for every envelope recipient, encrypts one message for all of them, starts
    /// submission in the background and replies Ok. Recipients come from the SMTP envelope
    /// (transaction.To), not from the To header inside the message.
    /// </summary>
    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        try
        {
            // Convert buffer to byte array
            var messageBytes = buffer.ToArray();
            
            // Parse the message with MIME
            using var stream = new MemoryStream(messageBytes);
            // ToArray copies the possibly multi-segment buffer into one contiguous array, so that
            // MemoryStream can read it as a single block.
            var message = await MimeMessage.LoadAsync(stream, cancellationToken).ConfigureAwait(false);
            
            var subject = message.Subject ?? "";
            
            var body = ExtractBody(message);
            
            // Extract attachments
            var attachments = ExtractAttachments(message);
            
            // Only used for the log line; the recipients are resolved one by one below.
            var toAddresses = string.Join(",", transaction.To.Select(a => a.AsAddress()));
            Console.WriteLine($"[SMTP] SaveAsync From={message.From?.FirstOrDefault()} To={toAddresses} Subject=\"{subject}\"");
            
            // Get sender key
            var senderKeyPair = _senderKeyProvider();
            
            // Resolve recipient keys for encryption
            var recipientKeysList = new List<RecipientKeys>();
            // Recipients are resolved in envelope order, and the first unknown one ends the method
            // with MailboxUnavailable. Nothing is then encrypted or submitted for any recipient,
            // so a message never reaches only part of its recipient list.
            foreach (var recipient in transaction.To)
            {
                var recipientKeys = await _recipientResolver.ResolveAsync(recipient.AsAddress()).ConfigureAwait(false);
                if (recipientKeys is null)
                {
                    Console.WriteLine($"[SMTP] Recipient not found: {recipient.AsAddress()}");
                    return new SmtpResponse(SmtpReplyCode.MailboxUnavailable, $"Recipient not found: {recipient.AsAddress()}");
                }
                // Keys are added in the same order as transaction.To. This keeps the two arrays
                // passed to Encrypt aligned: index i in each belongs to the same recipient.
                recipientKeysList.Add(recipientKeys);
            }
            
            // Create plaintext message with attachments
            var plaintext = new PlaintextMessage
            {
                Subject = subject,
                Body = body,
                Timestamp = DateTimeOffset.UtcNow,
                Attachments = attachments
            };

            // Encrypt message
            var encryptedMessage = _messageCrypto.Encrypt(
                plaintext,
                senderKeyPair,
                recipientKeysList.Select(k => k.EncryptionPublicKey).ToArray(),
                recipientKeysList.Select(k => k.SigningPublicKey).ToArray());

            // Route to network (fire and forget)
            _ = Task.Run(async () => {
                // The client has already received its reply by now, so a false result or a thrown
                // exception is only logged and never reaches the SMTP sender.
                var success = await _submissionHandler.SubmitMessageAsync(encryptedMessage).ConfigureAwait(false);
                if (!success)
                {
                    Console.WriteLine($"[SMTP] Failed to submit message to network (async)");
                }
                else
                {
                    Console.WriteLine($"[SMTP] Message submitted to network (recipients={recipientKeysList.Count})");
                }
            }).ContinueWith(t => _logger?.LogError(t.Exception, "Failed to submit message to network (async)"),
                TaskContinuationOptions.OnlyOnFaulted);

            // Ok is returned as soon as the background submission is started, not when it
            // completes.
            return SmtpResponse.Ok;
        }
        catch (Exception ex)
        {
            // Any exception from parsing, the key provider, the resolver or Encrypt ends up here
            // and turns into a TransactionFailed reply carrying the exception message. A missing
            // envelope sender is logged as "unknown".
            _logger?.LogError(ex,
                "Error saving SMTP message (From={From}, ToList={ToList})",
                transaction.From?.AsAddress() ?? "unknown",
                string.Join(",", transaction.To.Select(a => a.AsAddress())));
            Console.WriteLine($"[SMTP] Error saving message: {ex.Message}");
            return new SmtpResponse(SmtpReplyCode.TransactionFailed, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Sources are tried in order: MimeKit's text body, then the HTML body reduced to text, then a
    /// top-level body that is itself a TextPart. If none of these yields text, the result is an
    /// empty string.
    /// </summary>
    private static string ExtractBody(MimeMessage message)
    {
        // Prefer text/plain body
        if (!string.IsNullOrEmpty(message.TextBody))
        {
            return message.TextBody;
        }

        // Fall back to HTML body, strip HTML tags (basic)
        if (!string.IsNullOrEmpty(message.HtmlBody))
        {
            return StripHtmlTags(message.HtmlBody);
        }

        // Check attachments/other parts
        if (message.Body is TextPart textPart)
        {
            return textPart.Text ?? "";
        }

        return "";
    }

    /// <summary>
    /// The order matters. Script and style blocks are removed together with their content before
    /// the generic tag removal, otherwise their code would remain as text. Example:
    /// "&lt;p&gt;Hi&lt;br&gt;there&lt;/p&gt;&lt;p&gt;x&lt;/p&gt;" becomes "Hi\nthere\n\nx\n\n",
    /// then is trimmed to "Hi\nthere\n\nx".
    /// </summary>
    private static string StripHtmlTags(string html)
    {
        // Basic HTML stripping - remove tags and decode entities
        var text = System.Text.RegularExpressions.Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", "", 
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        text = System.Text.RegularExpressions.Regex.Replace(text, "<br\\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        text = System.Text.RegularExpressions.Regex.Replace(text, "</p>", "\n\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");
        // Entities are decoded only after the tags are gone, so an encoded "&lt;b&gt;" ends up as
        // the literal text "<b>" instead of being stripped as a tag.
        text = System.Net.WebUtility.HtmlDecode(text);
        // Runs of three or more newlines, for example from consecutive paragraphs, collapse to a
        // single blank line.
        text = System.Text.RegularExpressions.Regex.Replace(text, "\\n{3,}", "\n\n");
        return text.Trim();
    }

    /// <summary>
    /// Only MimePart entries become attachments; other entity kinds in message.Attachments are
    /// skipped.
    /// </summary>
    private static List<BraviVex.Crypto.Attachment> ExtractAttachments(MimeMessage message)
    {
        var attachments = new List<BraviVex.Crypto.Attachment>();

        foreach (var attachment in message.Attachments)
        {
            if (attachment is MimePart mimePart)
            {
                using var stream = new MemoryStream();
                // DecodeTo undoes the transfer encoding, such as base64, so Data holds the
                // original file bytes.
                mimePart.Content.DecodeTo(stream);
                var data = stream.ToArray();

                // A missing file name becomes "attachment". IsInline is true only for a
                // disposition exactly equal to "inline", because the comparison is case-sensitive.
                attachments.Add(new BraviVex.Crypto.Attachment
                {
                    Filename = mimePart.FileName ?? "attachment",
                    ContentType = mimePart.ContentType.MimeType,
                    Data = data,
                    ContentId = mimePart.ContentId,
                    IsInline = mimePart.ContentDisposition?.Disposition == "inline"
                });
            }
        }

        return attachments;
    }
}
