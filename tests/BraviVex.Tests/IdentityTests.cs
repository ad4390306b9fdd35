/*
 * Tests the identity building blocks: the Bech32 address derived from a signing key, signed
 * identity records, the SQLite contact book with its key history and lookups, and ENS resolution
 * against a local JSON-RPC node. Each test generates fresh key pairs through one shared
 * KeyManager.
 */
using BraviVex.Crypto;
using BraviVex.Identity;
using EnsRpc;

namespace BraviVex.Tests;

public class IdentityTests
{
    private static readonly KeyManager Keys = new();

    private static string Address(IdentityKeyPair keys) => new BraviVexAddress(keys.SigningPublicKey).Address;

    [Fact]
    public void AddressEncodesParsesAndRejectsChangedAddress()
    {
        var keys = Keys.GenerateIdentityKeyPair();
        var address = new BraviVexAddress(keys.SigningPublicKey);
        // Addresses use the dml human-readable part, which makes every one start with dml1.
        Assert.StartsWith("dml1", address.Address);

        // Parsing an upper-case address gives an equal address, and its key hash matches the one
        // identity records compute.
        var parsed = BraviVexAddress.Parse(address.Address.ToUpperInvariant());
        Assert.Equal(address, parsed);
        Assert.Equal(IdentityRecord.ComputeKeyHash(keys.SigningPublicKey), parsed.GetKeyHash());

        var last = address.Address[^1];
        // Changing only the last character must break the checksum, and choosing q or p keeps it a
        // valid character.
        var changed = address.Address[..^1] + (last == 'q' ? 'p' : 'q');
        Assert.False(BraviVexAddress.IsValid(changed));
        // A valid body under another prefix fails as well.
        Assert.False(BraviVexAddress.IsValid("abc1" + address.Address[4..]));
        // Encoding with DML comes back lower-cased, with the 20 bytes unchanged.
        var (hrp, data) = Bech32.Decode(Bech32.Encode("DML", keys.SigningPublicKey[..20]));
        Assert.Equal("dml", hrp);
        Assert.Equal(keys.SigningPublicKey[..20], data);
    }

    [Fact]
    public void IdentityRecordSignsSerializesAndVerifies()
    {
        var keys = Keys.GenerateIdentityKeyPair();
        var record = IdentityRecord.Create(keys, [1, 2, 3]).Sign(keys);
        Assert.True(record.VerifySignature());
        Assert.False(record.IsExpired());

        var copy = IdentityRecord.Deserialize(record.Serialize());
        Assert.True(copy.VerifySignature());
        Assert.Equal(record.Address, copy.Address);
        Assert.Equal(keys.EncryptionPublicKey, copy.EncryptionPublicKey);

        // The signature covers the TTL and the encryption key, so changing either after signing
        // makes verification fail. An UpdatedAt two days back makes the record expired.
        Assert.False((copy with { TtlSeconds = 1 }).VerifySignature());
        Assert.False((copy with { EncryptionPublicKey = Keys.GenerateIdentityKeyPair().EncryptionPublicKey }).VerifySignature());
        Assert.True((copy with { UpdatedAt = DateTimeOffset.UtcNow.AddDays(-2) }).IsExpired());

        // A record signed with one key that claims another identity's address and key hash.
        var other = IdentityRecord.Create(Keys.GenerateIdentityKeyPair());
        // Re-signing with the original keys still fails, because the address and key hash must
        // belong to the signing key.
        var claimed = record with { Address = other.Address, KeyHash = other.KeyHash };
        Assert.False(claimed.Sign(keys).VerifySignature());
    }

    [Fact]
    public async Task ContactBookKeepsKeyHistoryAndAnswersEveryLookup()
    {
        var home = TestHome.Create();
        var path = Path.Combine(home, "contacts.db");
        await using var book = await Contacts.OpenAsync(path);
        var alice = Keys.GenerateIdentityKeyPair();
        var bob = Keys.GenerateIdentityKeyPair();
        var oldKey = Keys.GenerateIdentityKeyPair().EncryptionPublicKey;
        var stolenKey = Keys.GenerateIdentityKeyPair().EncryptionPublicKey;
        // One contact has three keys, with status Active, Superseded and Compromised, and the
        // compromised one sets HasCompromisedKey.
        Contacts.Add(path, "Alice Smith", alice, (alice.EncryptionPublicKey, "Active"), (oldKey, "Superseded"), (stolenKey, "Compromised"));
        Contacts.Add(path, "Bob", bob);
        var aliceAddress = Address(alice);

        Assert.Equal(2, (await book.GetAllContactsAsync()).Count);
        // Address lookups ignore case.
        var contact = await book.GetContactByAddressAsync(aliceAddress.ToUpperInvariant());
        Assert.Equal("Alice Smith", contact!.Name);
        Assert.Equal(alice.EncryptionPublicKey, contact.GetActiveKey()!.EncryptionPublicKey);
        Assert.True(contact.HasCompromisedKey);

        // Names resolve ignoring case and with a hyphen in place of the space.
        Assert.Equal(aliceAddress, await book.LookupAddressAsync("alice smith"));
        Assert.Equal(aliceAddress, await book.LookupAddressAsync("alice-smith"));
        Assert.Null(await book.LookupAddressAsync("carol"));
        Assert.Equal("Alice Smith", (await book.SearchAsync("smi")).Single().Name);
        // Search matches part of a name or a slice of an address.
        Assert.Equal("Bob", (await book.SearchAsync(Address(bob)[5..20])).Single().Name);

        Assert.Equal(KeyStatus.Active, (await book.GetSenderKeyStatusAsync(aliceAddress, alice.EncryptionPublicKey)).KeyStatus);
        Assert.Equal(KeyStatus.Superseded, (await book.GetSenderKeyStatusAsync(aliceAddress, oldKey)).KeyStatus);
        Assert.Equal(KeyStatus.Compromised, (await book.GetSenderKeyStatusAsync(aliceAddress, stolenKey)).KeyStatus);
        // A key the contact never had returns the contact with a null status, and an unknown
        // sender returns null for both.
        var (known, unknownKey) = await book.GetSenderKeyStatusAsync(aliceAddress, bob.EncryptionPublicKey);
        Assert.NotNull(known);
        Assert.Null(unknownKey);
        Assert.Equal((null, null), await book.GetSenderKeyStatusAsync(Address(Keys.GenerateIdentityKeyPair()), oldKey));
    }

    [Fact]
    public async Task EnsResolvesAddressAndEncryptionKeyOverJsonRpc()
    {
        var keys = Keys.GenerateIdentityKeyPair();
        // EnsRpcNode serves text records over JSON-RPC on a free port, and the encryption key
        // record holds hex with a 0x prefix.
        using var node = new EnsRpcNode(Ports.Free());
        node.AddName("alice.eth", new()
        {
            [EnsResolver.BravivexTxtRecordKey] = Address(keys),
            [EnsResolver.BravivexEncryptionKeyRecordKey] = "0x" + Convert.ToHexString(keys.EncryptionPublicKey)
        });
        node.AddName("broken.eth", new() { [EnsResolver.BravivexTxtRecordKey] = "not-an-address" });
        node.Start();
        using var resolver = new EnsResolver(node.Url);

        // Names resolve regardless of case.
        var result = await resolver.ResolveAsync("Alice.ETH");
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(Address(keys), result.BravivexAddress);
        Assert.Equal(keys.EncryptionPublicKey, result.EncryptionPublicKey);

        var missing = await resolver.ResolveAsync("nobody.eth");
        Assert.False(missing.Success);
        // An unregistered name fails for lack of a resolver, a record without a valid address
        // fails on parsing, and names outside .eth are not ENS names.
        Assert.Contains("No resolver", missing.ErrorMessage);
        Assert.Contains("Invalid BraviVex address", (await resolver.ResolveAsync("broken.eth")).ErrorMessage);
        Assert.False(resolver.IsEnsName("alice.com"));
    }
}
