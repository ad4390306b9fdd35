/*
 * Checks ArchiveManager's date, type and address queries, the encrypted-file and replicating
 * credential stores, and KeystoreVersionTracker's pairing check. Each test works under the
 * directory TestHome.Create returns.
 */
using BraviVex.Core;
using BraviVex.Core.CredentialStore;

namespace BraviVex.Tests;

public class CoreTests
{
    /// <summary>
    /// Version is always "1"; only the time, operation and address differ between records.
    /// </summary>
    private static IdentityArchiveRecord Record(DateTime at, ArchiveOperationType operation, string address) =>
        new() { Timestamp = at, Operation = operation, Version = "1", IdentityAddress = address };

    [Fact]
    public async Task ArchivesAreQueriedByDateTypeAndAddressNewestFirst()
    {
        var home = TestHome.Create();
        var archives = new ArchiveManager(Path.Combine(home, "archives"));
        var now = DateTime.UtcNow;
        // The three records are dml1a created three days ago, dml1a modified one day ago, and
        // dml1b modified five seconds ago.
        await archives.CreateArchiveAsync(Record(now.AddDays(-3), ArchiveOperationType.ServiceIdentityCreated, "dml1a"));
        await archives.CreateArchiveAsync(Record(now.AddDays(-1), ArchiveOperationType.ServiceIdentityModified, "dml1a"));
        await archives.CreateArchiveAsync(Record(now.AddSeconds(-5), ArchiveOperationType.ServiceIdentityModified, "dml1b"));

        // The two-day window leaves out the three-day-old record, and the two left come back
        // oldest first.
        var lastTwoDays = await archives.GetArchivesAsync(now.AddDays(-2), now);
        Assert.Equal(2, lastTwoDays.Count);
        Assert.True(lastTwoDays[0].Timestamp < lastTwoDays[1].Timestamp);

        // The newest Modified record is dml1b's, five seconds old; an operation that has no
        // records gives null.
        var latest = await archives.GetMostRecentArchiveAsync(ArchiveOperationType.ServiceIdentityModified);
        Assert.Equal("dml1b", latest!.IdentityAddress);
        Assert.Null(await archives.GetMostRecentArchiveAsync(ArchiveOperationType.AccountExported));

        // Both dml1a records come back newest first: Modified, one day old, before Created, three
        // days old.
        var byAddress = await archives.GetArchivesByAddressAsync("dml1a");
        Assert.Equal(new[] { ArchiveOperationType.ServiceIdentityModified, ArchiveOperationType.ServiceIdentityCreated },
            byAddress.Select(a => a.Operation));
    }

    [Fact]
    public async Task CredentialsAreStoredReadReplicatedAndDeleted()
    {
        var home = TestHome.Create();
        var store = CredentialStoreFactory.Create();
        // The factory must give the encrypted-file store here, and the next assertion pins where
        // it writes: a dot-prefixed file named after the key under .bravivex.
        Assert.IsType<EncryptedFileCredentialStore>(store);
        await store.StoreAsync("keystore-password", "s3cret");
        Assert.True(File.Exists(Path.Combine(home, ".bravivex", ".keystore-password")));
        Assert.Equal("s3cret", await store.RetrieveAsync("keystore-password"));
        // The file alone, copied where its key file is not, does not give the password away.
        var elsewhere = new EncryptedFileCredentialStore(Path.Combine(home, "elsewhere"));
        File.Copy(Path.Combine(home, ".bravivex", ".keystore-password"), Path.Combine(home, "elsewhere", ".keystore-password"));
        // NotEqual also passes on null, so the copy may read as null or as other text; it only
        // must not give the password.
        Assert.NotEqual("s3cret", await elsewhere.RetrieveAsync("keystore-password"));

        var primary = new EncryptedFileCredentialStore(Path.Combine(home, "primary"));
        var secondary = new EncryptedFileCredentialStore(Path.Combine(home, "secondary"));
        await secondary.StoreAsync("api", "value-2");
        var replicating = new ReplicatingCredentialStore(primary, secondary);
        // The primary has no value for api, so the read falls back to the secondary, and the next
        // line shows the value was copied into the primary.
        Assert.Equal("value-2", await replicating.RetrieveAsync("api"));
        Assert.Equal("value-2", await primary.RetrieveAsync("api")); // backfilled
        await secondary.StoreAsync("unreadable", "value-3");
        File.WriteAllBytes(Path.Combine(home, "primary", ".unreadable"), []); // the primary throws on it
        // A primary that throws on its empty file still lets the secondary's value through.
        Assert.Equal("value-3", await replicating.RetrieveAsync("unreadable"));

        await replicating.DeleteAsync("api");
        // Null means neither store still answers for api, since a copy left in either would be
        // returned.
        Assert.Null(await replicating.RetrieveAsync("api"));
    }

    [Fact]
    public void KeystoreVersionTrackerDetectsUnpairedKeystore()
    {
        var home = TestHome.Create();
        var keystore = Path.Combine(home, "keystore");
        var password = Path.Combine(home, ".keystore-password");
        File.WriteAllText(keystore, "keystore v1");
        File.WriteAllText(password, "password");
        Assert.True(KeystoreVersionTracker.ValidatePairing(keystore, password)); // no metadata yet

        KeystoreVersionTracker.SaveMetadata(keystore, password);
        Assert.True(KeystoreVersionTracker.ValidatePairing(keystore, password));
        File.WriteAllText(keystore, "keystore v2");
        // Rewriting the keystore after SaveMetadata breaks the pairing even though the password
        // file is unchanged.
        Assert.False(KeystoreVersionTracker.ValidatePairing(keystore, password));
    }
}
