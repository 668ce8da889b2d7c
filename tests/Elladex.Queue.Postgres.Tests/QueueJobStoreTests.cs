/*
 * Tests the queue store against a schema of its own. It covers adding and reading jobs,
 * all-or-nothing batches, job-key deduplication, claim order and exclusivity, commit and rollback
 * of the processing transaction, resetting stuck jobs and retention cleanup. Jobs is QueueTest's
 * scoped store, so calls inside one begin/commit block go through the same transaction.
 */
using Elladex.Queue.Abstractions;
using Npgsql;

namespace Elladex.Queue.Postgres.Tests;

public sealed class QueueJobStoreTests : QueueTest
{
    [Fact]
    public async Task AddedJobIsReadBackAsNew()
    {
        var job = NewJob();
        await Jobs.AddAsync(job);

        // A new job reads back as New with ExecuteCounter 0 and its payload as given.
        Assert.Equal(new QueueJobState(job.Id, "report", """{"n": 1}""", QueueJobProcessingStatus.New, 0),
            await Jobs.GetAsync(job.Id));
        Assert.Null(await Jobs.GetAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task BatchIsKeptWholeOrNotAtAll()
    {
        var first = NewJob();
        var second = NewJob();
        await Jobs.AddRangeAsync([first, second]);
        Assert.NotNull(await Jobs.GetAsync(second.Id));

        var third = NewJob();
        // first is already stored, so this batch fails, and third must not be kept either.
        await Assert.ThrowsAsync<PostgresException>(() => Jobs.AddRangeAsync([third, first]));
        Assert.Null(await Jobs.GetAsync(third.Id));
    }

    [Fact]
    public async Task JobKeysDeduplicate()
    {
        await Jobs.AddAsync(NewJob(jobKey: "k1"));

        Assert.True(await Jobs.ExistsByJobKeyAsync("k1"));
        Assert.False(await Jobs.ExistsByJobKeyAsync("k2"));
        // Only keys not yet stored come back, in input order: k1 is dropped from k3, k1, k2.
        Assert.Equal(["k3", "k2"], await Jobs.FilterNotExistingJobKeysAsync(["k3", "k1", "k2"]));
    }

    [Fact]
    public async Task ClaimTakesInterruptedFirstAndNeverClaimsTwice()
    {
        var fresh = NewJob();
        var failed = NewJob();
        var interrupted = NewJob();
        var processed = NewJob();
        await Jobs.AddRangeAsync([fresh, failed, interrupted, processed]);
        await Jobs.SetSystemErrorStatusAsync(failed.Id, "boom");
        await Jobs.SetInterruptedStatusAsync(interrupted.Id);
        await Jobs.SetProcessedStatusAsync(processed.Id);

        // With a batch of 1, the Interrupted job is taken before the New and SystemError ones, and
        // it is marked as a retry.
        Assert.Equal(new QueueItem(interrupted.Id, "report", null, true),
            Assert.Single(await Jobs.ClaimJobsToProcessAsync(1)));
        // The second claim takes the New job (IsRetry false) and the SystemError job (IsRetry
        // true); the processed job is not claimed.
        var rest = await Jobs.ClaimJobsToProcessAsync(10);
        // The pair is sorted by IsRetry here because the claim order between them is not asserted.
        Assert.Equal([(fresh.Id, false), (failed.Id, true)], rest.OrderBy(i => i.IsRetry).Select(i => (i.Id, i.IsRetry)));
        // A third claim is empty, because claimed jobs now sit in Pending and are not handed out
        // again.
        Assert.Empty(await Jobs.ClaimJobsToProcessAsync(10));
        Assert.Equal(QueueJobProcessingStatus.Pending, (await Jobs.GetAsync(fresh.Id))!.ProcessingStatus);
    }

    [Fact]
    public async Task CommittedProcessingTransactionKeepsStatusAndCounter()
    {
        var job = NewJob();
        await Jobs.AddAsync(job);

        await using (var transaction = await Jobs.BeginProcessingTransactionAsync())
        {
            await Jobs.SetProcessingStatusAsync(job.Id);
            await Jobs.IncExecuteCounterAsync(job.Id);
            await Jobs.SetProcessedStatusAsync(job.Id);
            await transaction.CommitAsync();
        }

        // The commit keeps Processed and a counter of 1. The payload reads as {} because QueueTest
        // sets ClearJobDataOnProcessed.
        Assert.Equal(new QueueJobState(job.Id, "report", "{}", QueueJobProcessingStatus.Processed, 1),
            await Jobs.GetAsync(job.Id));
    }

    [Fact]
    public async Task RolledBackProcessingTransactionLeavesJobAsItWas()
    {
        var job = NewJob();
        await Jobs.AddAsync(job);

        // The transaction is disposed without CommitAsync, so both changes inside it are rolled
        // back.
        await using (await Jobs.BeginProcessingTransactionAsync())
        {
            await Jobs.IncExecuteCounterAsync(job.Id);
            await Jobs.SetProcessedStatusAsync(job.Id);
        }

        Assert.Equal(new QueueJobState(job.Id, "report", """{"n": 1}""", QueueJobProcessingStatus.New, 0),
            await Jobs.GetAsync(job.Id));

        // Outside a transaction the change is kept, and the 2500-character error is stored as 2000
        // characters.
        await Jobs.SetBusinessErrorStatusAsync(job.Id, new string('e', 2500));
        var details = await Get<IJobAdminStore>().GetAsync(job.Id);
        Assert.Equal(2000, details!.Item.ErrorMessage!.Length);
    }

    [Fact]
    public async Task ResetReturnsStuckJobsToNew()
    {
        var stuck = NewJob();
        var processed = NewJob();
        await Jobs.AddRangeAsync([stuck, processed]);
        // Both jobs move to Pending, and then only one of them reaches Processed.
        await Jobs.ClaimJobsToProcessAsync(10);
        await Jobs.SetProcessedStatusAsync(processed.Id);

        // Per the assertions, the job still in Pending returns to New and the processed one is
        // left alone.
        await Jobs.ResetStuckJobsAsync();

        Assert.Equal(QueueJobProcessingStatus.New, (await Jobs.GetAsync(stuck.Id))!.ProcessingStatus);
        Assert.Equal(QueueJobProcessingStatus.Processed, (await Jobs.GetAsync(processed.Id))!.ProcessingStatus);
    }

    [Fact]
    public async Task CleanDeletesOnlyOutdatedJobsOfTheGivenStatuses()
    {
        var outdated = NewJob();
        var recent = NewJob();
        var waiting = NewJob();
        await Jobs.AddRangeAsync([outdated, recent, waiting]);
        await Jobs.SetProcessedStatusAsync(outdated.Id);
        await Jobs.SetProcessedStatusAsync(recent.Id);
        // outdated is 40 hours old and processed, recent is 30 hours old and processed, and
        // waiting is 40 hours old but still New.
        await AgeAsync(Options.Table, "created_at", outdated.Id, TimeSpan.FromHours(40));
        await AgeAsync(Options.Table, "created_at", recent.Id, TimeSpan.FromHours(30));
        await AgeAsync(Options.Table, "created_at", waiting.Id, TimeSpan.FromHours(40));

        // With every TTL at 36 hours, only outdated is both past its TTL and processed.
        var ttl = TimeSpan.FromHours(36);
        await Jobs.CleanOutdatedAsync(new QueueRetentionPolicy(ttl, ttl, ttl));

        Assert.Null(await Jobs.GetAsync(outdated.Id));
        Assert.NotNull(await Jobs.GetAsync(recent.Id));
        // waiting is older than the TTL but still New, so cleanup skips it.
        Assert.NotNull(await Jobs.GetAsync(waiting.Id));
    }
}
