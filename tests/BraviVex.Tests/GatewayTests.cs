/*
 * Exercises the mail gateways end to end over loopback sockets with MailKit clients. An SMTP
 * server resolves recipients, then encrypts, signs and publishes each message through an in-memory
 * network. POP3 and IMAP servers serve a SQLite message store. Sender wires one SMTP server with
 * its contact book, resolver and submission handler, and ReceiveAsync reads back what it published
 * for a given identity. InboxAsync and Stored seed stores for the POP3 and IMAP tests, Certificate
 * supplies a throwaway certificate for the STARTTLS and implicit TLS runs, and a last test checks
 * the headers MessageConverter writes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BraviVex.Core;
using BraviVex.Crypto;
using BraviVex.Gateway;
using ImapServer = BraviVex.Gateway.Imap.ImapServer;
using BraviVex.Identity;
using BraviVex.Network;
using BraviVex.Spam;
using BraviVex.Storage;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace BraviVex.Tests;

public class GatewayTests
{
    private static readonly KeyManager Keys = new();
    private static readonly MessageCrypto Crypto = new();

    /// <summary>
    /// Builds a self-signed RSA 2048 certificate for CN=localhost, valid from a day before now to a
    /// day after, so it is already valid when the servers present it. Exporting it to PFX and
    /// loading that again yields a separate certificate object that keeps its private key after the
    /// RSA key and the temporary certificate are disposed.
    /// </summary>
    internal static X509Certificate2 Certificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private static string Address(IdentityKeyPair keys) => new BraviVexAddress(keys.SigningPublicKey).Address;

    /// <summary>
    /// Takes the first message published for the recipient's key hash, waiting at most ten seconds,
    /// and checks it the way a receiver would. The proof of work must reach difficulty 8, which is
    /// what Sender's submission handler is built with, and the signature must verify before the
    /// message is decrypted with the recipient's keys.
    /// </summary>
    private static async Task<PlaintextMessage> ReceiveAsync(INetworkAdapter network, IdentityKeyPair recipient)
    {
        var keyHash = IdentityRecord.ComputeKeyHash(recipient.SigningPublicKey);
        await foreach (var message in network.SubscribeAsync(keyHash).WithCancellation(new CancellationTokenSource(10_000).Token))
        {
            var (pow, encrypted) = NetworkMessageSubmissionHandler.ParsePayload(message.Payload);
            Assert.True(pow.Difficulty >= 8);
            Assert.True(Crypto.VerifySignature(encrypted));
            return Crypto.Decrypt(encrypted, recipient);
        }
        // Reached only when the subscription ends without yielding a message.
        throw new InvalidOperationException("no message");
    }

    /// <summary>
    /// One SMTP gateway with its own identity (Me), a contact known only through the contact book
    /// (Bob) and an identity known only through its record on the network (Carol), so each
    /// resolution path gets a recipient.
    /// </summary>
    private sealed class Sender : IAsyncDisposable
    {
        public IdentityKeyPair Me { get; } = Keys.GenerateIdentityKeyPair();
        public IdentityKeyPair Bob { get; } = Keys.GenerateIdentityKeyPair();
        public IdentityKeyPair Carol { get; } = Keys.GenerateIdentityKeyPair();
        public InMemoryNetworkAdapter Network { get; } = new();
        public SmtpGatewayServer Smtp { get; private set; } = null!;
        /// <summary>
        /// Chosen once at construction and passed to the server, so clients reach a restarted
        /// server at the same port.
        /// </summary>
        public int Port { get; } = Ports.Free();
        private SqliteContactBook _book = null!;

        public static async Task<Sender> StartAsync(SecurityMode mode = SecurityMode.None, X509Certificate2? certificate = null)
        {
            var sender = new Sender();
            // Each Sender gets its own contacts database under a fresh test home.
            var path = Path.Combine(TestHome.Create(), "contacts.db");
            sender._book = await Contacts.OpenAsync(path);
            // Bob enters the contact book by name only, so the SMTP test can address it as
            // bob-builder.
            Contacts.Add(path, "Bob Builder", sender.Bob);
            // Me and Carol are published with signed identity records, so the resolver can find
            // them on the network by address.
            foreach (var keys in new[] { sender.Me, sender.Carol })
                await sender.Network.PublishIdentityRecordAsync(IdentityRecord.Create(keys).Sign(keys));
            // Resolves names and addresses under the bravivex.local domain from the contact book
            // or from identity records on the network.
            var resolver = new ContactBookRecipientResolver(sender._book, new IdentityResolver(), "bravivex.local", null, sender.Network);
            // Submissions carry hashcash at difficulty 8, the floor ReceiveAsync asserts.
            var submission = new NetworkMessageSubmissionHandler(sender.Network, new HashcashProofOfWork(), 8);
            // The identity and the SMTP password are passed as delegates, so the server reads them
            // when it needs them; authentication accepts only mail-pass.
            sender.Smtp = new SmtpGatewayServer(Crypto, resolver, submission, () => sender.Me, () => "mail-pass",
                sender.Port, "bravivex.local", mode, true, certificate);
            sender.Smtp.Start();
            // Gives the listener time to start before a client connects.
            await Task.Delay(200);
            return sender;
        }

        /// <summary>
        /// Stops the server before closing the contact book it resolves recipients through.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Smtp.StopAsync();
            await _book.DisposeAsync();
        }
    }

    [Fact]
    public async Task SmtpSendsEncryptedSignedMailToContactsAddressesAndOneself()
    {
        await using var sender = await Sender.StartAsync();
        // Stopped and started again, the server serves as before.
        await sender.Smtp.StopAsync();
        sender.Smtp.Start();
        await Task.Delay(200);
        using var client = new SmtpClient();
        await client.ConnectAsync("127.0.0.1", sender.Port, SecureSocketOptions.None);
        // A wrong password fails and leaves the connection usable for the right one.
        await Assert.ThrowsAsync<AuthenticationException>(() => client.AuthenticateAsync("me", "wrong"));
        await client.AuthenticateAsync("me", "mail-pass");

        var mail = new MimeMessage();
        mail.From.Add(MailboxAddress.Parse("me@bravivex.local"));
        mail.To.Add(MailboxAddress.Parse("bob-builder@bravivex.local"));
        // Carol is addressed by her raw address and Me by its own, so the message goes to a
        // contact, a network identity and the sender itself.
        mail.To.Add(MailboxAddress.Parse($"{Address(sender.Carol)}@bravivex.local"));
        mail.To.Add(MailboxAddress.Parse($"{Address(sender.Me)}@bravivex.local"));
        mail.Subject = "Grüße";
        var body = new BodyBuilder { TextBody = "Hallo Welt" };
        body.Attachments.Add("data.bin", new byte[] { 0, 1, 2, 255 });
        mail.Body = body.ToMessageBody();
        await client.SendAsync(mail);

        // Each recipient finds the message on its own key hash and decrypts it with its own keys,
        // with the UTF-8 subject and the binary attachment intact.
        foreach (var recipient in new[] { sender.Bob, sender.Carol, sender.Me })
        {
            var received = await ReceiveAsync(sender.Network, recipient);
            Assert.Equal(("Grüße", "Hallo Welt"), (received.Subject, received.Body.Trim()));
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, received.Attachments.Single().Data);
        }

        mail.To.Clear();
        mail.To.Add(MailboxAddress.Parse("someone@example.com"));
        // The two error codes show that an outside domain is refused at the recipient stage. An
        // unknown name in the local domain passes that stage, and then the whole message is
        // refused.
        var outside = await Assert.ThrowsAsync<SmtpCommandException>(() => client.SendAsync(mail));
        Assert.Equal(SmtpErrorCode.RecipientNotAccepted, outside.ErrorCode);
        mail.To.Clear();
        mail.To.Add(MailboxAddress.Parse("nobody@bravivex.local"));
        var unknown = await Assert.ThrowsAsync<SmtpCommandException>(() => client.SendAsync(mail));
        Assert.Equal(SmtpErrorCode.MessageNotAccepted, unknown.ErrorCode);
    }

    internal static async Task<SqliteMessageStore> InboxAsync(params StoredMessage[] messages)
    {
        // Each store lives in a fresh test home and is initialized before messages are written.
        var store = new SqliteMessageStore(Path.Combine(TestHome.Create(), "messages.db"));
        await store.InitializeAsync();
        foreach (var message in messages)
            await store.StoreMessageAsync(message);
        return store;
    }

    /// <summary>
    /// Builds a signed, already received inbox message with fixed sender and recipient addresses
    /// and the given subject, body and attachments.
    /// </summary>
    internal static StoredMessage Stored(string subject, string body, params StoredAttachment[] attachments) => new()
    {
        Id = Guid.NewGuid(), FromAddress = "dml1sender", FromDisplayName = "Zoë", ToAddresses = ["dml1me"], Subject = subject, Body = body,
        ReceivedAt = DateTimeOffset.UtcNow, SignatureValid = true, PowDifficulty = 16, Attachments = attachments
    };

    [Fact]
    public async Task Pop3ListsRetrievesAndDeletesOnQuitButNotAfterReset()
    {
        await using var store = await InboxAsync(Stored("Eins", "erste Nachricht"), Stored("Zwei", "zweite Nachricht ✓"));
        var port = Ports.Free();
        // The POP3 server reads the store through StorageBackedMailbox and accepts any user name
        // with the password pop-pass.
        using var pop3 = new Pop3Server(new StorageBackedMailbox(store), (user, password) => password == "pop-pass", port, IPAddress.Loopback);
        pop3.Start();

        using (var client = new Pop3Client())
        {
            await client.ConnectAsync("127.0.0.1", port, SecureSocketOptions.None);
            // A failed login is tried on a connection of its own.
            await Assert.ThrowsAsync<AuthenticationException>(() => client.AuthenticateAsync("me", "nope"));
        }

        using (var client = new Pop3Client())
        {
            await client.ConnectAsync("127.0.0.1", port, SecureSocketOptions.None);
            await client.AuthenticateAsync("me", "pop-pass");
            Assert.Equal(2, await client.GetMessageCountAsync());
            var sizes = await client.GetMessageSizesAsync();
            Assert.Equal(2, (await client.GetMessageUidsAsync()).Distinct().Count());
            // MailKit indexes from zero, so index 1 is the second message stored.
            var second = await client.GetMessageAsync(1);
            Assert.Equal(("Zwei", "zweite Nachricht ✓"), (second.Subject, second.TextBody.Trim()));
            Assert.Equal("Eins", (await client.GetMessageHeadersAsync(0))[HeaderId.Subject]);
            Assert.All(sizes, size => Assert.True(size > 0));

            // RSET clears the mark on the first message, so QUIT deletes only the second, and the
            // third session sees one message left.
            await client.DeleteMessageAsync(0);
            await client.ResetAsync();
            await client.DeleteMessageAsync(1);
            await client.DisconnectAsync(true);
        }

        using (var client = new Pop3Client())
        {
            await client.ConnectAsync("127.0.0.1", port, SecureSocketOptions.None);
            await client.AuthenticateAsync("me", "pop-pass");
            Assert.Equal(1, await client.GetMessageCountAsync());
            Assert.Equal("Eins", (await client.GetMessageAsync(0)).Subject);
        }

        // A flag update while a deletion is marked keeps the mark on its message, even when
        // another client has removed an earlier one meanwhile.
        var (a, b, c) = (Stored("A", "a"), Stored("B", "b"), Stored("C", "c"));
        await using var three = await InboxAsync(a, b, c);
        var mailbox = new StorageBackedMailbox(three);
        // Session numbers start at 1, so 2 is B and 3 is C. Once A is gone from the store, a fresh
        // listing would put B first and C second, so a mark kept by number instead of by message
        // would land on C.
        mailbox.MarkForDeletion(2);
        await three.MarkAsDeletedAsync(a.Id);
        await mailbox.UpdateFlagsAsync(mailbox.GetMessage(3)!.Uid, isFlagged: true);
        await mailbox.CommitDeletionsAsync();
        // B is deleted, and C, which was only flagged, is kept.
        Assert.Equal((true, false), ((await three.GetMessageAsync(b.Id)).IsDeleted, (await three.GetMessageAsync(c.Id)).IsDeleted));
    }

    [Fact]
    public async Task ImapSelectsFetchesStoresSearchesAndExpunges()
    {
        // A German culture checks that the dates the server reports don't depend on the current
        // culture.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        var received = new DateTimeOffset(2026, 12, 7, 10, 30, 0, TimeSpan.FromHours(1));
        var gone = Stored("Gone", "removed before the session, so UIDs and sequence numbers differ");
        // The second message's received time carries a one hour offset, which both the envelope
        // date and the internal date must keep.
        await using var store = await InboxAsync(gone, Stored("Première", "Crème brûlée") with { ReceivedAt = received }, Stored("Second", "plain",
            new StoredAttachment { Filename = "a.txt", ContentType = "text/plain", Data = "xyz"u8.ToArray() }));
        await store.PermanentDeleteAsync(gone.Id);
        var port = Ports.Free();
        // The IMAP server shares the store with the test, so flag changes can be checked in the
        // store directly.
        using var imap = new ImapServer(new StorageBackedMailbox(store), (user, password) => password == "imap-pass", port, IPAddress.Loopback);
        imap.Start();

        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", port, SecureSocketOptions.None);
        await Assert.ThrowsAsync<AuthenticationException>(() => client.AuthenticateAsync("me", "nope"));
        await client.AuthenticateAsync("me", "imap-pass");
        // The folder list must include INBOX under the first personal namespace.
        Assert.Contains(await client.GetFoldersAsync(client.PersonalNamespaces[0]), f => f.Name == "INBOX");

        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadWrite);
        Assert.Equal(2, inbox.Count);
        var summaries = await inbox.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate);
        Assert.Equal(("Première", received, received), (summaries[0].Envelope.Subject, summaries[0].Envelope.Date, summaries[0].InternalDate));
        // UIDNEXT must lie above every UID in use, so a new message cannot reuse one.
        Assert.True(inbox.UidNext!.Value.Id > summaries.Max(s => s.UniqueId.Id));

        var first = await inbox.GetMessageAsync(summaries[0].UniqueId);
        Assert.Equal("Crème brûlée", first.TextBody.Trim());
        Assert.Equal("a.txt", (await inbox.GetMessageAsync(summaries[1].UniqueId)).Attachments.Single().ContentDisposition.FileName);
        // Fetches only the Subject header of the second message.
        var headers = await inbox.FetchAsync([summaries[1].UniqueId], new MailKit.FetchRequest { Headers = new HeaderSet([HeaderId.Subject]) });
        Assert.Equal("Second", headers[0].Headers[HeaderId.Subject]);

        await inbox.AddFlagsAsync(summaries[1].UniqueId, MessageFlags.Seen, false);
        // Index 0 here is a sequence position, while the Seen flag above was set by UID.
        await inbox.AddFlagsAsync(0, MessageFlags.Flagged, false);
        var seen = await inbox.SearchAsync(SearchQuery.Seen);
        // Search results are UIDs, so each flag finds exactly the message it was set on.
        Assert.Equal([summaries[1].UniqueId], seen);
        Assert.Equal([summaries[0].UniqueId], await inbox.SearchAsync(SearchQuery.Flagged));
        // Index 1 of the store's inbox listing is the message marked Seen, and the flag reaches
        // the store as IsRead.
        var second = (await store.ListMessagesAsync(MessageFolder.Inbox))[1].Id;
        Assert.True((await store.GetMessageAsync(second)).IsRead);

        // The Deleted flag marks the stored message at once. EXPUNGE then removes it from the
        // store, after which GetMessageAsync yields null.
        await inbox.AddFlagsAsync(summaries[1].UniqueId, MessageFlags.Deleted, false);
        Assert.True((await store.GetMessageAsync(second)).IsDeleted);
        await inbox.ExpungeAsync();
        Assert.Null(await store.GetMessageAsync(second));
        await client.DisconnectAsync(true);

        // Literals count bytes, so a message in raw UTF-8 arrives whole.
        var raw = new InMemoryMailbox();
        // The 8bit body holds multibyte characters, so its byte count exceeds its character count.
        raw.AddMessage("raw", "Subject: raw\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\nÜber ✓\r\n");
        var rawPort = Ports.Free();
        using var rawImap = new ImapServer(raw, (user, password) => password == "imap-pass", rawPort, IPAddress.Loopback);
        rawImap.Start();
        using var rawClient = new ImapClient();
        await rawClient.ConnectAsync("127.0.0.1", rawPort, SecureSocketOptions.None);
        await rawClient.AuthenticateAsync("me", "imap-pass");
        await rawClient.Inbox.OpenAsync(FolderAccess.ReadOnly);
        Assert.Equal("Über ✓", (await rawClient.Inbox.GetMessageAsync(0)).TextBody.Trim());
    }

    [Fact]
    public async Task StartTlsAndImplicitTlsServeSmtpPop3AndImap()
    {
        using var certificate = Certificate();
        await using var store = await InboxAsync(Stored("Secret", "over TLS"));
        // Each pair uses the same mode on server and client: StartTls upgrades a plain connection,
        // and Tls speaks TLS from the first byte.
        foreach (var (mode, options) in new[] { (SecurityMode.StartTls, SecureSocketOptions.StartTls), (SecurityMode.Tls, SecureSocketOptions.SslOnConnect) })
        {
            // The validation callbacks accept the self-signed certificate, and IsSecure proves the
            // session really runs over TLS.
            await using (var sender = await Sender.StartAsync(mode, certificate))
            using (var smtp = new SmtpClient { ServerCertificateValidationCallback = (_, _, _, _) => true })
            {
                await smtp.ConnectAsync("127.0.0.1", sender.Port, options);
                await smtp.AuthenticateAsync("me", "mail-pass");
                Assert.True(smtp.IsSecure);
            }

            var popPort = Ports.Free();
            // POP3 and IMAP take the mode and certificate as named arguments and accept any user
            // with the password pw.
            using (var pop3 = new Pop3Server(new StorageBackedMailbox(store), (_, p) => p == "pw", popPort, IPAddress.Loopback, securityMode: mode, serverCertificate: certificate))
            using (var client = new Pop3Client { ServerCertificateValidationCallback = (_, _, _, _) => true })
            {
                pop3.Start();
                await client.ConnectAsync("127.0.0.1", popPort, options);
                await client.AuthenticateAsync("me", "pw");
                Assert.Equal("Secret", (await client.GetMessageAsync(0)).Subject);
            }

            var imapPort = Ports.Free();
            using (var imap = new ImapServer(new StorageBackedMailbox(store), (_, p) => p == "pw", imapPort, IPAddress.Loopback, securityMode: mode, serverCertificate: certificate))
            using (var client = new ImapClient { ServerCertificateValidationCallback = (_, _, _, _) => true })
            {
                imap.Start();
                await client.ConnectAsync("127.0.0.1", imapPort, options);
                await client.AuthenticateAsync("me", "pw");
                await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
                // The store still holds its single message, which both loop passes read.
                Assert.Equal(1, client.Inbox.Count);
            }
        }
    }

    [Fact]
    public void MessageConverterWritesSafeHeadersThatMimeKitReads()
    {
        // German culture again, so the Date header must still come out with English names.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        var sent = new DateTimeOffset(2026, 12, 7, 10, 30, 0, TimeSpan.FromHours(1));
        // The subject and a header carry CR LF sequences that would start new header lines if
        // written as they are.
        var message = new PlaintextMessage
        {
            Timestamp = sent,
            Subject = "Größe\r\nBcc: evil@example.com",
            Body = "Text ✓",
            Headers = new() { ["Reply-To\r\nX-Evil"] = "a\r\nb" }
        };

        // The last argument is the sender key bytes, which reappear in encoded form in the
        // X-BraviVex-Sender-Key header.
        var text = MessageConverter.ToRfc2822(message, "dml1sender", "dml1me@bravivex.local", [1, 2, 3]);
        var parsed = MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)));

        // The line break in the subject becomes a space, so no Bcc header appears.
        Assert.Equal("Größe Bcc: evil@example.com", parsed.Subject);
        Assert.Empty(parsed.Bcc);
        // The bare sender address gets the bravivex.local domain.
        Assert.Equal("dml1sender@bravivex.local", parsed.From.Mailboxes.Single().Address);
        Assert.Equal("AQID", parsed.Headers["X-BraviVex-Sender-Key"]);
        // Header fields containing Evil may appear only under the X-BraviVex- prefix.
        Assert.DoesNotContain(parsed.Headers, h => h.Field.Contains("Evil") && !h.Field.StartsWith("X-BraviVex-"));
        Assert.Equal(("Text ✓", sent), (parsed.TextBody, parsed.Date));
        // CreateRfc2822 writes the Date header with English day and month names and the original
        // offset despite the German culture.
        Assert.Contains("Date: Mon, 07 Dec 2026 10:30:00 +0100", MessageConverter.CreateRfc2822("dml1a", "dml1b", "s", "b", sent, Guid.NewGuid()));
    }
}
