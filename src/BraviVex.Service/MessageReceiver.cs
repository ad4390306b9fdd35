/*
 * Receives encrypted messages addressed to the local identity and files the accepted ones in the
 * inbox. ExecuteAsync gets the key pair once, subscribes using a 20-byte SHA-256 prefix of the
 * signing public key, and passes each arriving message to ProcessMessageAsync. That method drops a
 * message at the first check it fails: expiry, proof-of-work validity, minimum difficulty,
 * signature, timestamp, decryption, then whitelisting by self-identity or contact key status. Only
 * a message that passes every check becomes a stored inbox message with its attachments.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BraviVex.Crypto;
using BraviVex.Gateway;
using BraviVex.Identity;
using BraviVex.Network;
using BraviVex.Spam;
using BraviVex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BraviVex.Service;

/// <summary>
/// Background service that subscribes to incoming messages and routes them to the store.
/// </summary>
public sealed class MessageReceiver : BackgroundService
{
    private readonly INetworkAdapter _networkAdapter;
    private readonly IMessageCrypto _messageCrypto;
    private readonly IProofOfWork _proofOfWork;
    private readonly IMessageStore _messageStore;
    private readonly IContactBook? _contactBook;
    /// <summary>
    /// Called once per ExecuteAsync run, and the returned key pair is used for the whole
    /// subscription, so a running loop does not see a key change made after startup.
    /// </summary>
    private readonly Func<IdentityKeyPair> _keyProvider;
    private readonly ILogger<MessageReceiver> _logger;
    /// <summary>
    /// Lowest proof-of-work difficulty accepted. It is compared only after the proof itself has
    /// verified.
    /// </summary>
    private readonly int _fallbackMinDifficulty;

    public MessageReceiver(
        INetworkAdapter networkAdapter,
        IMessageCrypto messageCrypto,
        IProofOfWork proofOfWork,
        IMessageStore messageStore,
        Func<IdentityKeyPair> keyProvider,
        ILogger<MessageReceiver> logger,
        IContactBook? contactBook = null,
        int fallbackMinDifficulty = 10)
    {
        _networkAdapter = networkAdapter ?? throw new ArgumentNullException(nameof(networkAdapter));
        _messageCrypto = messageCrypto ?? throw new ArgumentNullException(nameof(messageCrypto));
        _proofOfWork = proofOfWork ?? throw new ArgumentNullException(nameof(proofOfWork));
        _messageStore = messageStore ?? throw new ArgumentNullException(nameof(messageStore));
        // The contact book is optional. When it is null, every message not signed with the local
        // key ends up rejected.
        _contactBook = contactBook;
        _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _fallbackMinDifficulty = fallbackMinDifficulty;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("MessageReceiver starting...");
        // Each console write sits in an empty catch, so a failing console can never interrupt
        // receiving or processing.
        try { Console.WriteLine("[Receiver] Starting"); } catch { }

        try
        {
            var keyPair = _keyProvider();
            var keyHash = ComputeKeyHash(keyPair.SigningPublicKey);

            _logger.LogInformation("Subscribing to messages for key hash: {KeyHash}",
                Convert.ToHexString(keyHash));

            try { Console.WriteLine("[Receiver] Subscribed for keyHash=" + Convert.ToHexString(keyHash)); } catch { }

            // The loop awaits ProcessMessageAsync, so each message is handled to completion before
            // the next one is taken from the subscription.
            await foreach (var networkMessage in _networkAdapter.SubscribeAsync(keyHash, stoppingToken).ConfigureAwait(false))
            {
                // An exception from a single message is logged and swallowed so the subscription
                // keeps running. Only cancellation or a failure outside this block ends the loop.
                try
                {
                    await ProcessMessageAsync(networkMessage, keyPair).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing message {MessageId}", networkMessage.Id);
                    try { Console.WriteLine($"[Receiver] Error processing message {networkMessage.Id}: {ex.Message}"); } catch { }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Only cancellation caused by stoppingToken counts as a normal stop. Any other
            // exception, including cancellation from another source, is logged and rethrown by the
            // next handler.
            _logger.LogInformation("MessageReceiver stopping...");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MessageReceiver encountered fatal error");
            throw;
        }
    }

    private async Task ProcessMessageAsync(NetworkMessage networkMessage, IdentityKeyPair keyPair)
    {
        _logger.LogDebug("Processing message {MessageId}", networkMessage.Id);
        try { Console.WriteLine($"[Receiver] Processing message {networkMessage.Id}"); } catch { }

        // Expired messages are dropped before the payload is even parsed.
        if (networkMessage.IsExpired)
        {
            _logger.LogDebug("Ignoring expired message {MessageId}", networkMessage.Id);
            try { Console.WriteLine($"[Receiver] Ignoring expired {networkMessage.Id}"); } catch { }
            return;
        }

        var (pow, encryptedMessage) = NetworkMessageSubmissionHandler.ParsePayload(networkMessage.Payload);
        // The address is derived from the signing key carried in the payload before any
        // verification. It is used for logging, the contact lookup and the stored From address.
        var senderAddress = FormatSenderAddress(encryptedMessage.SenderSigningKey);

        using var sha256 = SHA256.Create();

        // Verify proof-of-work
        var messageForPow = SerializeMessageForPow(encryptedMessage);
        // The proof is checked against the SHA-256 of the re-serialized message, so these bytes
        // must match exactly the bytes the proof was computed over.
        var messageHash = sha256.ComputeHash(messageForPow);

        if (!_proofOfWork.Verify(pow, messageHash))
        {
            _logger.LogWarning("Message {MessageId} has invalid proof-of-work", networkMessage.Id);
            try { Console.WriteLine($"[Receiver] Invalid PoW {networkMessage.Id}"); } catch { }
            return;
        }

        // A proof that verifies but is too easy is still dropped: with the default minimum of 10,
        // a valid difficulty of 8 is logged with the sender address and rejected.
        if (pow.Difficulty < _fallbackMinDifficulty)
        {
            _logger.LogWarning("Message {MessageId} from {Sender} has insufficient PoW difficulty: {Difficulty} < {Required}",
                networkMessage.Id, senderAddress, pow.Difficulty, _fallbackMinDifficulty);
            try { Console.WriteLine($"[Receiver] Insufficient PoW {pow.Difficulty} < {_fallbackMinDifficulty} for {networkMessage.Id}"); } catch { }
            return;
        }

        // Verify signature
        if (!_messageCrypto.VerifySignature(encryptedMessage))
        {
            _logger.LogWarning("Message {MessageId} has invalid signature", networkMessage.Id);
            return;
        }

        // Validate timestamp (replay protection)
        if (!_messageCrypto.ValidateTimestamp(encryptedMessage, 86400))
        {
            _logger.LogWarning("Message {MessageId} has invalid timestamp (possible replay attack)", networkMessage.Id);
            return;
        }

        // Check if this message is for us by trying to decrypt
        PlaintextMessage plaintext;
        try
        {
            // Any decryption exception is treated as the message not being readable with this key
            // pair. Processing ends quietly instead of failing the loop.
            plaintext = _messageCrypto.Decrypt(encryptedMessage, keyPair);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to decrypt message {MessageId} - may not be for us", networkMessage.Id);
            try { Console.WriteLine($"[Receiver] Decrypt failed for {networkMessage.Id}"); } catch { }
            return;
        }

        // Determine whitelist status and sender name
        var isWhitelisted = false;
        string? contactName = null;
        var senderKeyCompromised = false;
        string? senderKeyStatus = null;

        // Self-sent messages are automatically whitelisted
        if (encryptedMessage.SenderSigningKey.AsSpan().SequenceEqual(keyPair.SigningPublicKey))
        {
            // The sender signing key equals the local signing public key, so the message is
            // self-sent. It is accepted without consulting the contact book and shown as from
            // "me".
            isWhitelisted = true;
            contactName = "me";
        }
        // Check contact book for external senders
        else if (_contactBook is not null)
        {
            // The lookup uses the sender address and the encryption key carried in the message. A
            // null contact is treated as a sender not in contacts, and a null status as an unknown
            // key.
            var (contact, keyStatus) = await _contactBook.GetSenderKeyStatusAsync(senderAddress, encryptedMessage.SenderEncryptionKey).ConfigureAwait(false);
            if (contact is not null)
            {
                contactName = contact.Name;
                senderKeyStatus = keyStatus?.ToString();

                senderKeyCompromised = keyStatus == KeyStatus.Compromised;
                // Only Active whitelists; Compromised, Superseded and null all leave
                // isWhitelisted false and end in rejection below.
                isWhitelisted = keyStatus == KeyStatus.Active;

                // These branches only choose the reason that is logged. The rejection itself comes
                // from isWhitelisted staying false.
                if (senderKeyCompromised)
                {
                    _logger.LogWarning("REJECTING message {MessageId} from {ContactName} ({Sender}) - KEY IS COMPROMISED",
                        networkMessage.Id, contact.Name, senderAddress);
                }
                else if (keyStatus == KeyStatus.Superseded)
                {
                    _logger.LogWarning("REJECTING message {MessageId} from {ContactName} ({Sender}) - using superseded key",
                        networkMessage.Id, contact.Name, senderAddress);
                }
                else if (keyStatus is null)
                {
                    _logger.LogWarning("REJECTING message {MessageId} from {ContactName} ({Sender}) - unknown key (not whitelisted)",
                        networkMessage.Id, contact.Name, senderAddress);
                    senderKeyStatus = "Unknown";
                }
            }
            else
            {
                _logger.LogDebug("REJECTING message {MessageId} from {Sender} - sender not in contacts (not whitelisted)",
                    networkMessage.Id, senderAddress);
            }
        }
        else
        {
            // No contact book configured - reject non-self messages
            _logger.LogWarning("No contact book configured - rejecting message {MessageId}", networkMessage.Id);
        }

        // Every non-self path, including a missing contact book, arrives here with isWhitelisted
        // false unless the key status was Active.
        if (!isWhitelisted)
        {
            _logger.LogInformation("Rejected message {MessageId} from non-whitelisted sender {Sender}",
                networkMessage.Id, senderAddress);
            try { Console.WriteLine($"[Receiver] Rejected (not whitelisted) {networkMessage.Id}"); } catch { }
            return;
        }

        // Convert to stored message
        var attachments = plaintext.Attachments.Select(a => new StoredAttachment
        {
            Id = Guid.NewGuid(),
            MessageId = encryptedMessage.Id,
            Filename = a.Filename,
            ContentType = a.ContentType,
            Data = a.Data,
            ContentId = a.ContentId,
            IsInline = a.IsInline
        }).ToList();

        // SignatureValid can be set to true because VerifySignature has already passed. ReceivedAt
        // is the local UTC arrival time, while SentAt comes from the decrypted plaintext. Each
        // attachment gets a fresh Guid and is tied to the message through MessageId.
        var storedMessage = new StoredMessage
        {
            Id = encryptedMessage.Id,
            Folder = MessageFolder.Inbox,
            FromAddress = senderAddress,
            FromDisplayName = contactName,
            ToAddresses = new[] { FormatRecipientAddress(keyPair.SigningPublicKey) },
            Subject = plaintext.Subject,
            Body = plaintext.Body,
            ReceivedAt = DateTimeOffset.UtcNow,
            SentAt = plaintext.Timestamp,
            IsRead = false,
            SignatureValid = true,
            PowDifficulty = pow.Difficulty,
            SenderKeyCompromised = senderKeyCompromised,
            SenderKeyStatus = senderKeyStatus,
            Attachments = attachments
        };

        await _messageStore.StoreMessageAsync(storedMessage).ConfigureAwait(false);

        _logger.LogInformation("Received and stored message {MessageId} from whitelisted sender {ContactName} ({Sender})",
            storedMessage.Id, contactName, storedMessage.FromAddress);
        try { Console.WriteLine($"[Receiver] Stored message {storedMessage.Id} from {storedMessage.FromAddress}"); } catch { }
    }

    /// <summary>
    /// Derives the 20-byte subscription key. SHA-256 yields 32 bytes, and the range [..20] copies
    /// the first 20 into a new array, so a digest d gives d[0] through d[19].
    /// </summary>
    private static byte[] ComputeKeyHash(byte[] signingPublicKey)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(signingPublicKey);
        return hash[..20];
    }

    /// <summary>
    /// Builds the bytes the proof-of-work hash covers: a UTF-8 JSON object whose field names and
    /// order come from the anonymous type, with byte arrays written as Base64. Renaming, reordering
    /// or adding a field changes the bytes, and existing proofs then fail to verify. The signature
    /// is part of the covered data.
    /// </summary>
    private static byte[] SerializeMessageForPow(EncryptedMessage message)
    {
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            message.Id,
            message.Version,
            SenderSigningKey = Convert.ToBase64String(message.SenderSigningKey),
            SenderEncryptionKey = Convert.ToBase64String(message.SenderEncryptionKey),
            Recipients = message.Recipients.Select(r => new
            {
                RecipientKeyHash = Convert.ToBase64String(r.RecipientKeyHash),
                EncryptedKey = Convert.ToBase64String(r.EncryptedKey)
            }).ToArray(),
            EncryptedBody = Convert.ToBase64String(message.EncryptedBody),
            Nonce = Convert.ToBase64String(message.Nonce),
            message.TimestampMs,
            Signature = Convert.ToBase64String(message.Signature)
        });
    }

    private static string FormatSenderAddress(byte[] signingPublicKey)
    {
        return new BraviVexAddress(signingPublicKey).Address;
    }

    /// <summary>
    /// Recipient and sender addresses are derived in the same way from a signing public key, so the
    /// stored To address has the same format as the From address.
    /// </summary>
    private static string FormatRecipientAddress(byte[] signingPublicKey)
    {
        return FormatSenderAddress(signingPublicKey);
    }
}
