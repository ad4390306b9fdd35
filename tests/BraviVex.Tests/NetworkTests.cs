/*
 * Tests the peer-to-peer layer and the checks around it. Two libp2p adapters on loopback exchange
 * messages and identity records, and peers are found through mDNS, a bootstrap URL and a peer
 * cache file. NAT detection runs against local HTTP services, and the in-memory adapter is also
 * covered. Version 1 payloads are built by hand with PayloadPartsAsync and V1, versions 2 and 3
 * through NetworkPayloadParser, and all are fed to NetworkMessageValidator inside Wrap. Peer
 * scoring and the store node's protocol envelopes are checked last.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVex.Crypto;
using BraviVex.Identity;
using BraviVex.Network;
using BraviVex.Network.NetworkValidation;
using BraviVex.Network.PeerScoring;
using BraviVex.Spam;
using BraviVex.Spam.AttentionMarket;
using BraviVex.Spam.ZeroKnowledge;
using BraviVex.Storage;

namespace BraviVex.Tests;

public class NetworkTests
{
    private static readonly KeyManager Keys = new();
    private static readonly MessageCrypto Crypto = new();
    private static readonly HashcashProofOfWork Pow = new();

    /// <summary>
    /// Listens on one loopback TCP port, with mDNS and NAT detection off, so peers meet only
    /// through the bootstrap list the test passes.
    /// </summary>
    internal static LibP2pSettings Settings(int port, params string[] bootstrap) => new()
    {
        ListenAddresses = [$"/ip4/127.0.0.1/tcp/{port}"],
        BootstrapPeers = [.. bootstrap],
        EnableMdns = false,
        NatTraversal = new NatTraversalSettings { EnableNatDetection = false }
    };

    /// <summary>
    /// Fails the test with a timeout instead of waiting forever when a message never arrives.
    /// </summary>
    internal static async Task<T> WithinAsync<T>(Task<T> task, int seconds = 10) =>
        await task.WaitAsync(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Collects every payload delivered for the key hash until the timeout cancels the
    /// subscription. The cancellation ends the read, and the list collected so far is returned.
    /// </summary>
    private static Task<List<string>> ReadForAsync(INetworkAdapter adapter, byte[] keyHash, int milliseconds) =>
        Task.Run(async () =>
        {
            var payloads = new List<string>();
            try
            {
                await foreach (var message in adapter.SubscribeAsync(keyHash, new CancellationTokenSource(milliseconds).Token))
                    payloads.Add(Encoding.UTF8.GetString(message.Payload));
            }
            catch (OperationCanceledException) { }
            return payloads;
        });

    /// <summary>
    /// Returns the first message for the key hash; the subscription has no timeout, so callers
    /// bound it with WithinAsync.
    /// </summary>
    private static Task<NetworkMessage> FirstAsync(INetworkAdapter adapter, byte[] keyHash) =>
        Task.Run(async () =>
        {
            await foreach (var message in adapter.SubscribeAsync(keyHash))
                return message;
            throw new InvalidOperationException("subscription ended");
        });

    private static NetworkMessage Message(byte[] keyHash, string text) => new() { RecipientKeyHash = keyHash, Payload = Encoding.UTF8.GetBytes(text) };

    [Fact]
    public async Task TwoPeersOnLoopbackExchangeMessagesAndCountThem()
    {
        var home = TestHome.Create();
        using var statsB = new SqliteStatisticsStore(Path.Combine(home, "stats-b.db"));
        await statsB.InitializeAsync();
        var identity = new Nethermind.Libp2p.Core.Identity();
        await using var a = new LibP2pNetworkAdapter(Settings(Ports.Free()), identity: identity);
        await a.InitializeAsync();
        Assert.Equal(identity.PeerId.ToString(), a.GetPeerId());
        await using var b = new LibP2pNetworkAdapter(Settings(Ports.Free(), a.GetListenAddresses()[0]), statisticsStore: statsB);
        await b.InitializeAsync();

        // Separate random key hashes keep the two subscriptions apart.
        byte[] forA = RandomNumberGenerator.GetBytes(20), forB = RandomNumberGenerator.GetBytes(20);
        var received = FirstAsync(a, forA);
        var toSelf = FirstAsync(b, forB);
        // Lets both subscriptions register before b publishes.
        await Task.Delay(200);
        await b.PublishMessageAsync(Message(forA, "hello A"));
        // b also receives its own message, for a key hash it subscribes to.
        await b.PublishMessageAsync(Message(forB, "note to self"));

        Assert.Equal("hello A", Encoding.UTF8.GetString((await WithinAsync(received)).Payload));
        Assert.Equal("note to self", Encoding.UTF8.GetString((await WithinAsync(toSelf)).Payload));
        var status = await b.GetStatusAsync();
        // b counts one peer and both published messages, while a counts only the one it received.
        Assert.Equal((true, 1, 2L), (status.IsConnected, status.PeerCount, status.MessagesSent));
        Assert.Equal(1, (await a.GetStatusAsync()).MessagesReceived);
        Assert.Contains(a.GetPeerId()!, status.ConnectedPeerAddresses);
        await Task.Delay(200);
        // The counter is read after a pause, once the statistics store has been written.
        Assert.Equal(2, await statsB.GetCounterAsync("messages_sent"));
    }

    [Fact]
    public async Task PeersOnTheLocalLinkFindEachOtherWithoutBootstrapPeers()
    {
        static LibP2pSettings Discovering()
        {
            var settings = Settings(Ports.Free());
            // With mDNS on and no bootstrap peers, the two adapters can meet only through
            // discovery.
            settings.EnableMdns = true;
            return settings;
        }
        await using var a = new LibP2pNetworkAdapter(Discovering());
        await a.InitializeAsync();
        await using var b = new LibP2pNetworkAdapter(Discovering());
        await b.InitializeAsync();

        var forA = RandomNumberGenerator.GetBytes(20);
        var received = FirstAsync(a, forA);
        // A message reaches only peers connected when it is published, so b publishes until discovery has joined them.
        for (var i = 0; i < 50 && !received.IsCompleted; i++)
        {
            // Up to 50 tries, 200 ms apart, about ten seconds in all.
            await b.PublishMessageAsync(Message(forA, "found on the local link"));
            await Task.Delay(200);
        }
        Assert.Equal("found on the local link", Encoding.UTF8.GetString((await WithinAsync(received)).Payload));
    }

    [Fact]
    public async Task IdentityRecordPublishedByOnePeerIsFetchedVerifiedByAnother()
    {
        await using var a = new LibP2pNetworkAdapter(Settings(Ports.Free()));
        await a.InitializeAsync();
        await using var b = new LibP2pNetworkAdapter(Settings(Ports.Free(), a.GetListenAddresses()[0]));
        await b.InitializeAsync();
        var keys = Keys.GenerateIdentityKeyPair();
        var record = IdentityRecord.Create(keys).Sign(keys);

        // The fetch starts before the record exists and completes once a publishes it.
        var fetch = b.FetchIdentityRecordAsync(record.KeyHash);
        await Task.Delay(300);
        await a.PublishIdentityRecordAsync(record);

        var fetched = await WithinAsync(fetch);
        Assert.True(fetched!.VerifySignature());
        Assert.Equal(keys.EncryptionPublicKey, fetched.EncryptionPublicKey);
        // A TTL changed after signing breaks the signature, and publishing such a record throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => a.PublishIdentityRecordAsync(record with { TtlSeconds = 5 }));
    }

    [Fact]
    public async Task BootstrapPeersComeFromUrlAndCachedPeersSurviveRestart()
    {
        var home = TestHome.Create();
        await using var a = new LibP2pNetworkAdapter(Settings(Ports.Free()));
        await a.InitializeAsync();
        var aAddress = a.GetListenAddresses()[0];
        // The HTTP service answers every request with a JSON array holding a's listen address.
        using var bootstrap = new LocalHttp(_ => JsonSerializer.Serialize(new[] { aAddress }));
        var cachePath = Path.Combine(home, "peers.json");

        var settings = Settings(Ports.Free());
        settings.BootstrapPeersUrl = bootstrap.Url;
        await using (var b = new LibP2pNetworkAdapter(settings, new FilePeerCache(cachePath)))
        {
            await b.InitializeAsync();
            // Waits up to five seconds, in 100 ms steps, until the cache file on disk lists a's
            // address.
            for (var i = 0; i < 50 && !(await new FilePeerCache(cachePath).LoadPeersAsync()).Contains(aAddress); i++)
                await Task.Delay(100);
            Assert.Equal(1, (await b.GetStatusAsync()).PeerCount);
        }

        // The restarted adapter has no bootstrap peers or URL, so its one peer can only come from
        // the cache file.
        await using var restarted = new LibP2pNetworkAdapter(Settings(Ports.Free()), new FilePeerCache(cachePath));
        await restarted.InitializeAsync();
        Assert.Equal(1, (await restarted.GetStatusAsync()).PeerCount);

        // With room for two, adding three addresses drops the first, and removing the second
        // leaves only the third. A fresh cache reading the same file sees that result.
        var cache = new FilePeerCache(Path.Combine(home, "bounded.json"), maxPeers: 2);
        foreach (var peer in new[] { "/ip4/127.0.0.1/tcp/1", "/ip4/127.0.0.1/tcp/2", "/ip4/127.0.0.1/tcp/3" })
            await cache.AddPeerAsync(peer);
        await cache.RemovePeerAsync("/ip4/127.0.0.1/tcp/2");
        Assert.Equal(["/ip4/127.0.0.1/tcp/3"], await new FilePeerCache(Path.Combine(home, "bounded.json")).LoadPeersAsync());
    }

    [Fact]
    public async Task NatDetectionSkipsPrivateAnswersAndReportsExternalAddress()
    {
        // The first service echoes the caller's own loopback address, which detection passes over;
        // the second answers with a public one.
        using var caller = new LocalHttp(request => request.RemoteEndPoint.Address.ToString());
        using var external = new LocalHttp(_ => "198.51.100.7\n");
        await using var nat = new NatTraversalManager(new NatTraversalSettings { ExternalIpServices = [caller.Url, external.Url], RefreshIntervalMinutes = 0 });

        var status = await nat.DetectNatStatusAsync();

        Assert.Equal(("198.51.100.7", NatType.Private), (status.ExternalAddress, status.Type));
        Assert.Contains("198.51.100.7", status.Description);
        // The detected status is also kept as CurrentStatus.
        Assert.Same(status, nat.CurrentStatus);
    }

    [Fact]
    public async Task InMemoryAdapterDeliversMessagesAndIdentityRecords()
    {
        var adapter = new InMemoryNetworkAdapter();
        var keyHash = RandomNumberGenerator.GetBytes(20);
        // A message published with no subscriber is held and delivered to the first one.
        await adapter.PublishMessageAsync(Message(keyHash, "queued"));
        Assert.Equal("queued", Encoding.UTF8.GetString((await WithinAsync(FirstAsync(adapter, keyHash))).Payload));

        // The ended subscription leaves nothing behind, and every running subscriber gets each message.
        await adapter.PublishMessageAsync(Message(keyHash, "later"));
        // Sorting makes the order of arrival irrelevant, and the held message is delivered again
        // to the new subscriber.
        Assert.Equal(["later", "queued"], (await ReadForAsync(adapter, keyHash, 500)).Order());
        var one = ReadForAsync(adapter, keyHash, 2000);
        var two = ReadForAsync(adapter, keyHash, 2000);
        // Waits up to one second until both subscriptions are registered, since only running
        // subscribers receive a live message.
        await WithinAsync(Task.Run(async () => { while (adapter.SubscriptionCount < 2) await Task.Delay(10); return 0; }), 1);
        await adapter.PublishMessageAsync(Message(keyHash, "live"));
        Assert.Contains("live", await one);
        Assert.Contains("live", await two);

        var keys = Keys.GenerateIdentityKeyPair();
        var record = IdentityRecord.Create(keys).Sign(keys);
        await adapter.PublishIdentityRecordAsync(record);
        Assert.Equal(record.Address, (await adapter.FetchIdentityRecordAsync(record.KeyHash))!.Address);
        // A key hash nobody published returns null.
        Assert.Null(await adapter.FetchIdentityRecordAsync(new byte[20]));
    }

    /// <summary>A payload as NetworkMessageSubmissionHandler builds it: PoW JSON, then the message JSON.</summary>
    internal static async Task<(byte[] PowJson, byte[] MessageJson)> PayloadPartsAsync(EncryptedMessage message, int difficulty)
    {
        // The proof of work is computed over the hash of exactly these bytes, so any change to
        // them invalidates the proof.
        var messageJson = JsonSerializer.SerializeToUtf8Bytes(new
        {
            message.Id, message.Version, message.SenderSigningKey, message.SenderEncryptionKey,
            Recipients = message.Recipients.Select(r => new { r.RecipientKeyHash, r.EncryptedKey }),
            message.EncryptedBody, message.Nonce, message.TimestampMs, message.Signature
        });
        // Hashcash at the given difficulty over NetworkPayloadParser's hash of the message JSON.
        var pow = (await Pow.ComputeAsync(NetworkPayloadParser.ComputeMessageHash(messageJson), difficulty)).Proof;
        // The PoW timestamp travels as Unix milliseconds.
        var powJson = JsonSerializer.SerializeToUtf8Bytes(new
        {
            pow.Algorithm, pow.Difficulty, pow.Nonce, pow.MessageHash, TimestampMs = pow.Timestamp.ToUnixTimeMilliseconds()
        });
        return (powJson, messageJson);
    }

    /// <summary>
    /// Version 1 layout: the PoW JSON length as four BitConverter bytes, then the PoW JSON, then
    /// the message JSON, which runs to the end.
    /// </summary>
    private static byte[] V1(byte[] powJson, byte[] messageJson) =>
        [.. BitConverter.GetBytes(powJson.Length), .. powJson, .. messageJson];

    /// <summary>
    /// Wraps a payload in a fresh network message timestamped now with a one hour TTL.
    /// </summary>
    private static NetworkMessage Wrap(byte[] payload) =>
        new() { Id = Guid.NewGuid(), RecipientKeyHash = new byte[20], Payload = payload, Timestamp = DateTimeOffset.UtcNow, TTL = TimeSpan.FromHours(1) };

    [Fact]
    public async Task ValidatorChecksProofOfWorkSignatureTimestampAndProofs()
    {
        var sender = Keys.GenerateIdentityKeyPair();
        var recipient = Keys.GenerateIdentityKeyPair();
        var message = Crypto.Encrypt(new PlaintextMessage { Body = "hi" }, sender, [recipient.EncryptionPublicKey], [recipient.SigningPublicKey]);
        var payments = new InMemoryPaymentVerifier();
        // The recipient's attention price is 100, the amount the payment proof below carries.
        payments.SetPricing(message.Recipients[0].RecipientKeyHash, AttentionPricing.Create(100));
        var commitments = new InMemoryCommitmentProvider();
        // The validator requires difficulty 12 normally and 4 with a valid zero-knowledge proof.
        var validator = new NetworkMessageValidator(Crypto, Pow, minDifficulty: 12, reducedDifficulty: 4, paymentVerifier: payments, commitmentProvider: commitments);

        var (powJson, messageJson) = await PayloadPartsAsync(message, 12);
        var good = await validator.ValidateAsync(Wrap(V1(powJson, messageJson)));
        Assert.True(good.IsValid, good.Details);
        // A version 1 payload whose PoW length starts with the byte 2, like a version 2 payload.
        var padded = powJson.Concat(Enumerable.Repeat((byte)' ', (258 - powJson.Length % 256) % 256)).ToArray();
        Assert.True((await validator.ValidateAsync(Wrap(V1(padded, messageJson)))).IsValid);
        // Nine bytes whose length prefix points past the end count as malformed.
        Assert.Equal(NetworkRejectionReason.MalformedPayload, (await validator.ValidateAsync(Wrap([1, 2, 3, 4, 5, 6, 7, 8, 9]))).RejectionReason);

        var (weakPow, _) = await PayloadPartsAsync(message, 4);
        // Difficulty 4 meets neither threshold without a proof.
        Assert.Equal(NetworkRejectionReason.InsufficientPoW, (await validator.ValidateAsync(Wrap(V1(weakPow, messageJson)))).RejectionReason);
        // A timestamp changed after signing, with fresh PoW over the new JSON, fails only on the
        // signature.
        var resigned = await PayloadPartsAsync(Copy(message, message.TimestampMs - 1000), 12);
        Assert.Equal(NetworkRejectionReason.InvalidSignature, (await validator.ValidateAsync(Wrap(V1(resigned.PowJson, resigned.MessageJson)))).RejectionReason);
        var stale = await PayloadPartsAsync(Copy(message, DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeMilliseconds()), 12);
        // A timestamp two days old is reported as stale, although its signature would not verify
        // either.
        Assert.Equal(NetworkRejectionReason.StaleTimestamp, (await validator.ValidateAsync(Wrap(V1(stale.PowJson, stale.MessageJson)))).RejectionReason);
        // PoW computed for the stale JSON does not match the original message JSON.
        Assert.Equal(NetworkRejectionReason.InvalidPoW, (await validator.ValidateAsync(Wrap(V1(stale.PowJson, messageJson)))).RejectionReason);

        var senderAddress = new BraviVexAddress(sender.SigningPublicKey).Address;
        // The tree whitelists the sender and one other address, and its commitment for the
        // recipient is stored where the validator looks it up.
        var tree = MerkleWhitelistTree.FromAddresses([senderAddress, "dml1someoneelse"]);
        var commitment = tree.CreateCommitment(recipient.SigningPublicKey);
        await commitments.StoreCommitmentAsync(message.Recipients[0].RecipientKeyHash, commitment);
        var (lowPow, _) = await PayloadPartsAsync(message, 4);
        // Version 2 adds a witness and a commitment, and with the sender's own witness a PoW of 4
        // passes.
        var withZk = NetworkPayloadParser.CreatePayloadV2(lowPow, messageJson, tree.GenerateWitness(Encoding.UTF8.GetBytes(senderAddress)), commitment);
        var zkResult = await validator.ValidateAsync(Wrap(withZk));
        Assert.Equal((true, true), (zkResult.IsValid, zkResult.HasValidZkProof));
        // A witness for another address does not prove the sender.
        var wrongZk = NetworkPayloadParser.CreatePayloadV2(lowPow, messageJson, tree.GenerateWitness(Encoding.UTF8.GetBytes("dml1someoneelse")), commitment);
        Assert.Equal(NetworkRejectionReason.InsufficientPoW, (await validator.ValidateAsync(Wrap(wrongZk))).RejectionReason);
        // A commitment never stored for the recipient earns no reduction, even though its witness
        // fits.
        var ownTree = MerkleWhitelistTree.FromAddresses([senderAddress]);
        var ownZk = NetworkPayloadParser.CreatePayloadV2(lowPow, messageJson, ownTree.GenerateWitness(Encoding.UTF8.GetBytes(senderAddress)), ownTree.CreateCommitment(recipient.SigningPublicKey));
        Assert.Equal(NetworkRejectionReason.InsufficientPoW, (await validator.ValidateAsync(Wrap(ownZk))).RejectionReason);

        var preimage = RandomNumberGenerator.GetBytes(32);
        // A preimage whose SHA-256 is the payment hash proves payment of the 100 sats the
        // recipient asked.
        var proof = new PaymentProof { PaymentHash = SHA256.HashData(preimage), Preimage = preimage, AmountSats = 100, Invoice = "lnbc1u1..." };
        // Difficulty 1 suffices once the payment is verified.
        var (tinyPow, _) = await PayloadPartsAsync(message, 1);
        var paid = NetworkPayloadParser.CreatePayloadV3(tinyPow, messageJson, payment: proof);
        var paidResult = await validator.ValidateAsync(Wrap(paid));
        Assert.Equal((true, true, 100UL), (paidResult.IsValid, paidResult.HasValidPayment, paidResult.VerifiedPaymentSats));
        var parsed = NetworkPayloadParser.TryParse(paid)!;
        Assert.Equal(proof.PaymentHash, parsed.Payment!.PaymentHash);
        // Version 3 can carry a zero-knowledge proof and a payment together.
        Assert.True(NetworkPayloadParser.TryParse(NetworkPayloadParser.CreatePayloadV3(tinyPow, messageJson, tree.GenerateWitness(Encoding.UTF8.GetBytes(senderAddress)), commitment, proof))!.HasZkProof);
        // A version 3 payload cut short before the message JSON fails to parse.
        Assert.Null(NetworkPayloadParser.TryParse(paid[..^messageJson.Length]));
    }

    /// <summary>
    /// Copies a message with a new timestamp but the old signature, which therefore no longer
    /// matches.
    /// </summary>
    private static EncryptedMessage Copy(EncryptedMessage m, long timestampMs) => new()
    {
        Id = m.Id, SenderSigningKey = m.SenderSigningKey, SenderEncryptionKey = m.SenderEncryptionKey, Recipients = m.Recipients,
        EncryptedBody = m.EncryptedBody, Nonce = m.Nonce, TimestampMs = timestampMs, Signature = m.Signature
    };

    [Fact]
    public void PeerScoresRewardPenalizeAndBan()
    {
        // Each bad forward costs 10. Two leave the score at -20, above the -30 threshold; five
        // reach -50 and ban the peer.
        var scores = new InMemoryPeerScoreManager(badForwardPenalty: 10, banThreshold: -30);
        scores.RecordGoodForward("good");
        Assert.True(scores.GetScore("good") > 0);
        for (var i = 0; i < 2; i++)
            scores.RecordBadForward("bad", NetworkRejectionReason.InvalidPoW);
        Assert.False(scores.IsBanned("bad"));
        for (var i = 0; i < 3; i++)
            scores.RecordBadForward("bad", NetworkRejectionReason.InvalidPoW);
        Assert.True(scores.IsBanned("bad"));
        Assert.Equal(["bad"], scores.GetBannedPeers());
    }

    [Fact]
    public async Task StoreNodeStoresFetchesAndAcksThroughEnvelopes()
    {
        var handler = new StoreNodeHandler(new InMemoryStoreNode());
        byte[] alice = RandomNumberGenerator.GetBytes(20), bob = RandomNumberGenerator.GetBytes(20);
        // Wraps a request in a JSON envelope, processes it, and unwraps the typed reply from the
        // payload of the returned envelope.
        async Task<T> SendAsync<T>(StoreProtocolMessageType type, object payload)
        {
            var reply = await handler.ProcessMessageAsync(JsonSerializer.Serialize(new StoreProtocolEnvelope { Type = type, PayloadJson = JsonSerializer.Serialize(payload) }));
            return JsonSerializer.Deserialize<T>(JsonSerializer.Deserialize<StoreProtocolEnvelope>(reply!)!.PayloadJson)!;
        }

        var id = Guid.NewGuid();
        var stored = await SendAsync<StoreResponse>(StoreProtocolMessageType.Store, new StoreRequest
        {
            MessageId = id, RecipientKeyHash = alice, Payload = [1, 2, 3], TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), TtlSeconds = 3600
        });
        Assert.True(stored.Success, stored.Error);
        // A one-byte key hash makes the store request fail.
        Assert.False((await SendAsync<StoreResponse>(StoreProtocolMessageType.Store, new StoreRequest { RecipientKeyHash = [1], Payload = [1] })).Success);

        var fetched = await SendAsync<FetchResponse>(StoreProtocolMessageType.Fetch, new FetchRequest { RecipientKeyHash = alice });
        Assert.Equal(new byte[] { 1, 2, 3 }, fetched.Messages.Single().Payload);
        // Acknowledging under another recipient deletes nothing, and only the owner's
        // acknowledgment removes the message.
        Assert.Equal(0, (await SendAsync<AckResponse>(StoreProtocolMessageType.Ack, new AckRequest { RecipientKeyHash = bob, MessageIds = [id] })).DeletedCount);
        Assert.Equal(1, (await SendAsync<AckResponse>(StoreProtocolMessageType.Ack, new AckRequest { RecipientKeyHash = alice, MessageIds = [id] })).DeletedCount);
        Assert.Empty((await SendAsync<FetchResponse>(StoreProtocolMessageType.Fetch, new FetchRequest { RecipientKeyHash = alice })).Messages);
        // Input that isn't JSON yields no reply.
        Assert.Null(await handler.ProcessMessageAsync("not json"));
    }
}
