/*
 * Checks the three SQLite stores against fresh database files in a temporary home. The message
 * store is tested for flags, soft deletion, expunging, folders and search. The payment store is
 * tested for status updates, filtered lists and totals, and the statistics store for named
 * counters. Each test calls InitializeAsync before anything else and asserts on later reads, which
 * fixes the stores' ordering, case and counting rules.
 */
using BraviVex.Storage;

namespace BraviVex.Tests;

public class StorageTests
{
    /// <summary>
    /// Builds an Inbox message with a new ID, one recipient and a body derived from the subject;
    /// the sender is defaulted unless one is given.
    /// </summary>
    private static StoredMessage Message(string subject, string from = "dml1sender", params StoredAttachment[] attachments) => new()
    {
        Id = Guid.NewGuid(), Folder = MessageFolder.Inbox, FromAddress = from, ToAddresses = ["dml1me"],
        Subject = subject, Body = "Body of " + subject, ReceivedAt = DateTimeOffset.UtcNow, Attachments = attachments
    };

    [Fact]
    public async Task MessageStoreKeepsFlagsSoftDeletesExpungesAndSearches()
    {
        var home = TestHome.Create();
        await using var store = new SqliteMessageStore(Path.Combine(home, "messages.db"));
        await store.InitializeAsync();
        var first = Message("Hello", attachments: new StoredAttachment { Filename = "a.txt", ContentType = "text/plain", Data = [65] });
        var second = Message("Invoice", "dml1other");
        var third = Message("Hello again");
        foreach (var message in new[] { first, second, third, first })
            await store.StoreMessageAsync(message); // the redelivered first one is kept once

        var listed = await store.ListMessagesAsync(MessageFolder.Inbox);
        // Listing follows storage order, and the repeated first message appears only once.
        Assert.Equal(new[] { first.Id, second.Id, third.Id }, listed.Select(m => m.Id));
        var loaded = await store.GetMessageAsync(first.Id);
        Assert.Equal("a.txt", loaded.Attachments.Single().Filename);
        Assert.Equal(new byte[] { 65 }, loaded.Attachments.Single().Data);
        Assert.Equal(["dml1me"], loaded.ToAddresses);
        Assert.Null(await store.GetMessageAsync(Guid.NewGuid()));

        var thirdUid = (await store.GetMessageAsync(third.Id)).Uid;
        // Uids are assigned in storage order, so the third message gets a larger one than the
        // first.
        Assert.True(thirdUid > loaded.Uid);
        await store.UpdateMessageFlagsAsync(thirdUid, isFlagged: true);
        // Each update names one flag and leaves the others alone, so setting IsRead keeps
        // IsFlagged and IsAnswered stays false.
        await store.UpdateMessageFlagsAsync(thirdUid, isRead: true);
        var flagged = await store.GetMessageAsync(third.Id);
        Assert.True(flagged.IsFlagged && flagged.IsRead && !flagged.IsAnswered);

        // Subject search is a case-insensitive substring match, so "hello" finds both "Hello" and
        // "Hello again"; the sender search ignores case too.
        Assert.Equal(2, (await store.SearchAsync(new SearchCriteria { Subject = "hello" })).Count);
        Assert.Equal(second.Id, (await store.SearchAsync(new SearchCriteria { FromAddress = "DML1OTHER" })).Single().Id);
        Assert.Equal(third.Id, (await store.SearchAsync(new SearchCriteria { IsRead = true })).Single().Id);

        await store.MarkAsDeletedAsync(first.Id);
        // A soft-deleted message stops counting (3 becomes 2) but stays stored until the expunge
        // removes it and reports one row.
        Assert.Equal(2, await store.GetMessageCountAsync(MessageFolder.Inbox));
        Assert.Equal(1, await store.ExpungeDeletedMessagesAsync(MessageFolder.Inbox));
        Assert.Null(await store.GetMessageAsync(first.Id));

        await store.MoveToFolderAsync(second.Id, MessageFolder.Trash);
        Assert.Equal(1, await store.GetMessageCountAsync(MessageFolder.Trash));
        await store.PermanentDeleteAsync(second.Id);
        Assert.Equal(0, await store.GetMessageCountAsync(MessageFolder.Trash));
    }

    [Fact]
    public async Task PaymentStoreFindsUpdatesListsAndCounts()
    {
        var home = TestHome.Create();
        await using var store = new SqlitePaymentStore(Path.Combine(home, "payments.db"));
        await store.InitializeAsync();
        var sent = new PaymentRecord { Direction = PaymentDirection.Sent, AmountSats = 100, CounterpartyAddress = "dml1a", PaymentHash = "h1", Memo = "coffee", FeeSats = 2 };
        var received = new PaymentRecord { Direction = PaymentDirection.Received, AmountSats = 300, CounterpartyAddress = "dml1b", PaymentHash = "h2", Backend = PaymentBackend.Lnurl };
        var failed = new PaymentRecord { Direction = PaymentDirection.Sent, AmountSats = 50, CounterpartyAddress = "dml1c", PaymentHash = "h3" };
        foreach (var payment in new[] { sent, received, failed })
            await store.StorePaymentAsync(payment);

        Assert.Equal(received.Id, (await store.GetPaymentByHashAsync("h2"))!.Id);
        await store.UpdatePaymentStatusAsync(sent.Id, PaymentStatus.Settled, DateTime.UtcNow, "pre1");
        await store.UpdatePaymentStatusAsync(received.Id, PaymentStatus.Settled, DateTime.UtcNow);
        await store.UpdatePaymentStatusAsync(failed.Id, PaymentStatus.Failed);
        var loaded = await store.GetPaymentAsync(sent.Id);
        // A status update sets status, preimage and settled time without touching other fields
        // such as FeeSats.
        Assert.Equal((PaymentStatus.Settled, "pre1", 2L), (loaded!.Status, loaded.Preimage, loaded.FeeSats));

        // The failed payment is also Sent, so the direction filter returns two records.
        Assert.Equal(2, (await store.ListPaymentsAsync(direction: PaymentDirection.Sent)).Count);
        Assert.Single(await store.ListPaymentsAsync(status: PaymentStatus.Failed));
        Assert.Empty(await store.ListPaymentsAsync(startDate: DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal(sent.Id, (await store.SearchPaymentsAsync("coff")).Single().Id);
        Assert.Equal(2, await store.GetPaymentCountAsync(status: PaymentStatus.Settled));

        var stats = await store.GetPaymentStatsAsync();
        // The failed 50-sat payment is left out of the totals, so sent is 100, not 150, and the
        // net is 300 − 100 = 200.
        Assert.Equal((100L, 300L, 200L), (stats.TotalSentSats, stats.TotalReceivedSats, stats.NetBalanceSats));
        Assert.Equal((1, 1, 2, 1, 0), (stats.SentCount, stats.TotalReceivedCount, stats.SettledCount, stats.FailedCount, stats.PendingCount));
        Assert.Equal(2, stats.TotalFeesSats);
    }

    [Fact]
    public async Task StatisticsCountersIncrementSetAndReset()
    {
        var home = TestHome.Create();
        using var store = new SqliteStatisticsStore(Path.Combine(home, "stats.db"));
        await store.InitializeAsync();
        // A counter that does not exist yet starts from zero: adding 5 gives 5, and the default
        // step of 1 then gives 6.
        Assert.Equal(5, await store.IncrementCounterAsync("messages_sent", 5));
        Assert.Equal(6, await store.IncrementCounterAsync("messages_sent"));
        await store.SetCounterAsync("peers", 3);
        // Resetting sets the counter to zero but keeps it, so it still appears in
        // GetAllCountersAsync.
        await store.ResetCounterAsync("peers");
        Assert.Equal(new Dictionary<string, long> { ["messages_sent"] = 6, ["peers"] = 0 }, await store.GetAllCountersAsync());
    }
}
