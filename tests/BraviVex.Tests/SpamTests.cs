/*
 * Exercises the spam defences and the payment plumbing around them. It covers hashcash proofs,
 * contact whitelists as Bloom and zero-knowledge filters, attention pricing and payment-proof
 * checks. It also covers Lightning invoices through LNURL and BTCPay against a local
 * LightningServer stub. Most tests round-trip an object through Serialize and Deserialize, then
 * check that the copy still verifies and altered copies do not. The last test records payments
 * through PaymentRecordingService and reads their state back from the SQLite store beneath it.
 */
using System.Security.Cryptography;
using BraviVex.Core.Lightning;
using BraviVex.Crypto;
using BraviVex.Identity;
using BraviVex.Spam;
using BraviVex.Spam.AttentionMarket;
using BraviVex.Spam.AttentionMarket.Lightning;
using BraviVex.Spam.ZeroKnowledge;
using BraviVex.Storage;
using LightningStub;

namespace BraviVex.Tests;

public class SpamTests
{
    private static readonly KeyManager Keys = new();

    [Fact]
    public async Task HashcashProofVerifiesOnlyForItsMessageAndDifficulty()
    {
        var pow = new HashcashProofOfWork();
        var messageHash = SHA256.HashData("message"u8.ToArray());
        var result = await pow.ComputeAsync(messageHash, 10);

        // The proof is bound to its message hash and difficulty: each altered copy below changes
        // one thing and must fail.
        Assert.True(pow.Verify(result.Proof, messageHash));
        Assert.False(pow.Verify(result.Proof, SHA256.HashData("changed"u8.ToArray())));
        Assert.False(pow.Verify(result.Proof with { Difficulty = 40 }, messageHash));
        // A timestamp two days old is expected to fail, so proofs expire.
        Assert.False(pow.Verify(result.Proof with { Timestamp = result.Proof.Timestamp.AddDays(-2) }, messageHash));
    }

    [Fact]
    public async Task WhitelistsTrustContactsAndNotStrangers()
    {
        var home = TestHome.Create();
        var path = Path.Combine(home, "contacts.db");
        await using var book = await Contacts.OpenAsync(path);
        var friend = Keys.GenerateIdentityKeyPair();
        var stranger = Keys.GenerateIdentityKeyPair();
        // The contact is added through the static helper by file path while the book is open; the
        // rebuild that follows is expected to see it.
        Contacts.Add(path, "Friend", friend);
        var friendAddress = new BraviVexAddress(friend.SigningPublicKey).Address;
        var strangerAddress = new BraviVexAddress(stranger.SigningPublicKey).Address;

        var bloom = new BloomFilterWhitelist(book);
        await bloom.RebuildAsync();
        // Trust is looked up once by raw signing key and once by address string, and a contact
        // matches either way.
        Assert.Equal(TrustLevel.Whitelisted, bloom.GetTrustLevel(friend.SigningPublicKey));
        Assert.Equal(TrustLevel.Unknown, bloom.GetTrustLevel(strangerAddress));
        var (data, hashCount, itemCount, bitCount) = bloom.GetSerializedFilter()!.Value;
        // The serialized form carries the bit array with its hash, item and bit counts, which is
        // enough to rebuild an equivalent filter elsewhere and query it.
        Assert.True(new BloomFilter(data, hashCount, itemCount, bitCount).MightContain(friendAddress));

        var zk = new ZkWhitelistFilter(book);
        zk.SetOwnerPublicKey(Keys.GenerateIdentityKeyPair().SigningPublicKey);
        await zk.RebuildAsync();
        var witness = zk.GenerateWitness(friendAddress)!;
        var commitment = WhitelistCommitment.Deserialize(zk.GetCommitment()!.Serialize());
        var copy = MembershipWitness.Deserialize(witness.Serialize());
        // Witness and commitment are checked only after a serialization round trip, and the
        // friend's witness must not prove membership for any other address.
        Assert.True(ZkWhitelistFilter.VerifyMembership(friendAddress, copy, commitment));
        Assert.False(ZkWhitelistFilter.VerifyMembership(strangerAddress, copy, commitment));
        Assert.Null(zk.GenerateWitness(strangerAddress));
    }

    [Fact]
    public void AttentionPricingRulesAndSerialization()
    {
        var pricing = AttentionPricing.Create(1000, "me@localhost", [7]);
        // A price of 1000 sats gives a minimum of 100. Paying 99, below it, earns no reduction,
        // while 500 earns 0.5. The required difficulty shrinks with the reduction: 20 × (1 − 0.5)
        // = 10 at 500 sats, and 0 at the full 1000.
        Assert.Equal(100UL, pricing.MinimumPriceSats);
        Assert.Equal(0.0, pricing.CalculateReductionFactor(99));
        Assert.Equal(0.5, pricing.CalculateReductionFactor(500));
        Assert.Equal(10, pricing.CalculateRequiredDifficulty(20, 500));
        Assert.Equal(0, pricing.CalculateRequiredDifficulty(20, 1000));
        Assert.Equal(0.0, AttentionPricing.Disabled().CalculateReductionFactor(1000));

        var copy = AttentionPricing.Deserialize(pricing.Serialize());
        Assert.Equal((pricing.PriceSats, pricing.LightningAddress), (copy.PriceSats, copy.LightningAddress));
        Assert.Equal(pricing.OwnerKeyHash, copy.OwnerKeyHash);
        var badLength = pricing.Serialize();
        // Writes -1 into the four bytes starting 13 bytes before the end of the serialized data;
        // Deserialize must reject that with InvalidDataException.
        BitConverter.GetBytes(-1).CopyTo(badLength, badLength.Length - 8 - 1 - 4);
        Assert.Throws<InvalidDataException>(() => AttentionPricing.Deserialize(badLength));
    }

    [Fact]
    public async Task PaymentProofsAreCheckedForAmountAgePreimageAndReuse()
    {
        var verifier = new InMemoryPaymentVerifier();
        byte[] recipient = [1, 2, 3];
        verifier.SetPricing(recipient, AttentionPricing.Create(1000));
        var preimage = RandomNumberGenerator.GetBytes(32);
        // PaymentHash is the SHA-256 of the preimage, and a preimage that does not hash to it is
        // rejected below.
        var proof = new PaymentProof { PaymentHash = SHA256.HashData(preimage), AmountSats = 1000, Invoice = "lnbc10u1...", Preimage = preimage };

        var copy = PaymentProof.Deserialize(proof.Serialize());
        var ok = await verifier.VerifyAsync(copy, recipient);
        Assert.True(ok.IsValid, ok.ErrorMessage);
        Assert.Equal(1.0, ok.ReductionFactor);
        Assert.False((await verifier.VerifyAsync(copy, recipient)).IsValid); // used once
        byte[] otherRecipient = [4, 5, 6];
        verifier.SetPricing(otherRecipient, AttentionPricing.Create(1000));
        Assert.False((await verifier.VerifyAsync(copy, otherRecipient)).IsValid); // nor for anyone else

        var other = RandomNumberGenerator.GetBytes(32);
        // The fresh proof gets a new preimage and hash, so the spent first proof cannot be what
        // makes the checks below fail.
        var fresh = proof with { PaymentHash = SHA256.HashData(other), Preimage = other };
        // Each variant breaks one rule: 50 sats is under the 100-sat minimum, the timestamp is two
        // days old, and the preimage either mismatches the hash or is missing.
        Assert.False((await verifier.VerifyAsync(fresh with { AmountSats = 50 }, recipient)).IsValid);
        Assert.False((await verifier.VerifyAsync(fresh with { Timestamp = DateTimeOffset.UtcNow.AddDays(-2) }, recipient)).IsValid);
        Assert.False((await verifier.VerifyAsync(fresh with { Preimage = RandomNumberGenerator.GetBytes(32) }, recipient)).IsValid);
        Assert.False((await verifier.VerifyAsync(fresh with { Preimage = null }, recipient)).IsValid);
        Assert.False((await verifier.VerifyAsync(fresh, [9])).IsValid); // no pricing
        Assert.True((await verifier.VerifyAsync(fresh, recipient)).IsValid); // rejections did not use it up
        // Twenty bytes cannot hold a whole proof, so deserialization must throw.
        Assert.ThrowsAny<Exception>(() => PaymentProof.Deserialize(proof.Serialize()[..20]));
    }

    [Fact]
    public async Task LnurlInvoiceCarriesTheBolt11HashAndSettlesWithThePreimage()
    {
        await using var server = new LightningServer(Ports.Free(), ["alice"], "key", "store");
        await server.StartAsync();
        using var service = new LnurlInvoiceService();
        var address = $"alice@localhost:{server.Port}";

        var invoice = await service.GenerateInvoiceAsync(21, "hi", address);
        // BOLT11 writes the amount in BTC with a unit letter: 21 sats is 0.00000021 BTC, or 210
        // nano-BTC, hence the prefix lnbc210n1.
        Assert.StartsWith("lnbc210n1", invoice.Bolt11);
        // The stub reveals the preimage behind the invoice it issued, so the test can present it
        // as proof of payment.
        var preimage = server.PreimageFor(invoice.PaymentHash);
        Assert.NotNull(preimage);
        Assert.Equal(InvoiceStatus.Pending, await service.CheckPaymentStatusAsync(invoice.PaymentHash));
        Assert.True(service.RegisterPayment(preimage));
        Assert.Equal(InvoiceStatus.Paid, await service.CheckPaymentStatusAsync(invoice.PaymentHash));
        Assert.True((await service.WaitForPaymentAsync(invoice.PaymentHash, TimeSpan.FromSeconds(1))).Success);

        using var resolver = new LightningAddressResolver();
        // The stub knows only the users it was created with, so any other name fails resolution.
        var unknown = await Assert.ThrowsAsync<LnurlInvoiceException>(() => resolver.GetInvoiceAsync($"bob@localhost:{server.Port}", 21_000));
        Assert.Equal(LnurlInvoiceErrorType.ResolutionFailed, unknown.ErrorType);
        var tooBig = await Assert.ThrowsAsync<LnurlInvoiceException>(() => resolver.GetInvoiceAsync(address, 1_000_000_000));
        Assert.Equal(LnurlInvoiceErrorType.AmountOutOfRange, tooBig.ErrorType);
        Assert.Throws<LightningAddressException>(() => resolver.Parse("not an address"));
    }

    [Fact]
    public async Task BtcPayConfigurationIsSavedLoadedAndTested()
    {
        var home = TestHome.Create();
        await using var server = new LightningServer(Ports.Free(), [], "right-key", "store-1");
        await server.StartAsync();
        var manager = new BTCPayConfigManager(Path.Combine(home, "appsettings.json"));
        // TestConnectionAsync succeeds only when the API key and store ID match those the stub was
        // created with, as the wrong-key check below shows.
        var config = new BTCPayConfiguration { ServerUrl = $"https://localhost:{server.Port}", ApiKey = "right-key", StoreId = "store-1" };

        await manager.SaveConfigurationAsync(config);
        var loaded = await manager.LoadConfigurationAsync();
        Assert.Equal((config.ServerUrl, "right-key", "store-1"), (loaded!.ServerUrl, loaded.ApiKey, loaded.StoreId));
        Assert.True(await manager.TestConnectionAsync(loaded));
        Assert.False(await manager.TestConnectionAsync(new BTCPayConfiguration { ServerUrl = config.ServerUrl, ApiKey = "wrong", StoreId = "store-1" }));

        using var client = new BtcPayClient(new BtcPaySettings { Enabled = true, ServerUrl = config.ServerUrl, ApiKey = "right-key", StoreId = "store-1" });
        var invoice = await client.CreateInvoiceAsync(500, "order-1");
        Assert.Equal((500m, "New"), (invoice.Amount, invoice.Status));
        // No preimage exists before MarkPaid. Afterwards the payment method's hash must be the
        // lowercase hex SHA-256 of the revealed preimage.
        Assert.Null(await client.GetPreimageAsync(invoice.Id));
        server.MarkPaid(invoice.Id);
        Assert.True((await client.GetInvoiceAsync(invoice.Id)).IsPaid);
        var method = await client.GetLightningPaymentMethodAsync(invoice.Id);
        var preimage = await client.GetPreimageAsync(invoice.Id);
        Assert.Equal(method.AdditionalData!["paymentHash"].GetString(), Convert.ToHexString(SHA256.HashData(preimage!)).ToLowerInvariant());
        Assert.StartsWith("lnbc", method.Destination);
        var missing = await Assert.ThrowsAsync<BtcPayException>(() => client.GetInvoiceAsync("nope"));
        Assert.Equal(BtcPayErrorType.NotFound, missing.ErrorType);
    }

    [Fact]
    public async Task PaymentRecordingMarksPaymentsSettledAndFailed()
    {
        var home = TestHome.Create();
        var store = new SqlitePaymentStore(Path.Combine(home, "payments.db"));
        await store.InitializeAsync();
        await using var recording = new PaymentRecordingService(store);
        var sent = await recording.RecordSentPaymentAsync(100, "dml1a", "A", PaymentBackend.Lnurl, "hash-1", "lnbc1");
        var received = await recording.RecordReceivedPaymentAsync(200, "dml1b", null, PaymentBackend.BtcPay, "hash-2", "lnbc2");

        // Settling looks the payment up by hash, while failing uses the record ID returned when it
        // was recorded.
        await recording.MarkPaymentSettledByHashAsync("hash-2", "pre");
        await recording.MarkPaymentFailedAsync(sent);

        Assert.Equal((PaymentStatus.Settled, "pre"), ((await store.GetPaymentAsync(received))!.Status, (await store.GetPaymentAsync(received))!.Preimage));
        Assert.NotNull((await store.GetPaymentAsync(received))!.SettledAt);
        Assert.Equal(PaymentStatus.Failed, (await store.GetPaymentAsync(sent))!.Status);
        Assert.Equal(PaymentDirection.Sent, (await store.GetPaymentAsync(sent))!.Direction);
    }
}
