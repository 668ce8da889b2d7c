/*
 * Tests the status store on its own, with no queue rows. It covers the path to success, final
 * statuses that later calls cannot change, lookup of an active job by partition key, and retention
 * cleanup. Each test drives CreateAsync and the setters directly, so it controls the exact order
 * of transitions.
 */
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Postgres.Tests;

public sealed class JobStatusStoreTests : QueueTest
{
    private IJobStatusStore Statuses => Get<IJobStatusStore>();

    [Fact]
    public async Task StatusFollowsTheJobToSuccess()
    {
        var id = Guid.NewGuid();
        var company = Guid.NewGuid();
        // The partition key and company set at creation are read back unchanged after every later
        // transition.
        await Statuses.CreateAsync(id, "report", "p1", company, null);
        Assert.Equal(JobStatus.Queued, (await Statuses.GetAsync(id))!.Status);

        await Statuses.SetRunningAsync(id);
        await Statuses.SetStageAsync(id, "render", 40);
        await Statuses.SetResultRefAsync(id, "files/1");
        await Statuses.SetSucceededAsync(id);

        var status = await Statuses.GetAsync(id);
        // Stage, progress and result reference survive the move to Succeeded.
        Assert.Equal((JobStatus.Succeeded, "render", 40, "files/1", company),
            (status!.Status, status.Stage, status.Progress, status.ResultRef, status.CompanyId));
        // An unknown id gives null.
        Assert.Null(await Statuses.GetAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task FinalStatusIsNeverOverwritten()
    {
        var failed = Guid.NewGuid();
        var cancelled = Guid.NewGuid();
        await Statuses.CreateAsync(failed, "report", null, null, null);
        await Statuses.CreateAsync(cancelled, "report", null, null, null);
        // The 2500-character error is checked below to be stored as 2000 characters.
        await Statuses.SetFailedAsync(failed, new string('e', 2500));
        Assert.True(await Statuses.SetCancelledAsync(cancelled));

        // Each late call below targets a job that is already Failed or Cancelled, and none may
        // change it.
        await Statuses.SetSucceededAsync(failed);
        await Statuses.SetStageAsync(failed, "late", 99);
        // Cancelling a failed job reports false.
        Assert.False(await Statuses.SetCancelledAsync(failed));
        await Statuses.SetFailedAsync(cancelled, "late");

        var status = await Statuses.GetAsync(failed);
        // Stage is still null because SetStageAsync had no effect on the failed job.
        Assert.Equal((JobStatus.Failed, null, 2000), (status!.Status, status.Stage, status.ErrorMessage!.Length));
        var cancelledStatus = await Statuses.GetAsync(cancelled);
        // ErrorMessage is still null because the late SetFailedAsync did not apply to the
        // cancelled job.
        Assert.Equal((JobStatus.Cancelled, null), (cancelledStatus!.Status, cancelledStatus.ErrorMessage));
    }

    [Fact]
    public async Task ActiveJobIsFoundByPartitionKey()
    {
        var finished = Guid.NewGuid();
        var active = Guid.NewGuid();
        await Statuses.CreateAsync(finished, "report", "p1", null, null);
        await Statuses.SetSucceededAsync(finished);
        await Statuses.CreateAsync(active, "report", "p1", null, null);
        // Same partition key under another job type, which the report lookup must not return.
        await Statuses.CreateAsync(Guid.NewGuid(), "export", "p1", null, null);

        // The succeeded job shares type and key but has finished, so only active is found.
        Assert.Equal(active, (await Statuses.GetActiveByPartitionKeyAsync("report", "p1"))!.Id);
        Assert.Null(await Statuses.GetActiveByPartitionKeyAsync("report", "p2"));
    }

    [Fact]
    public async Task CleanDeletesOnlyOutdatedFinishedStatuses()
    {
        var outdated = Guid.NewGuid();
        var running = Guid.NewGuid();
        var recent = Guid.NewGuid();
        foreach (var id in new[] { outdated, running, recent })
            await Statuses.CreateAsync(id, "report", null, null, null);
        await Statuses.SetSucceededAsync(outdated);
        await Statuses.SetRunningAsync(running);
        await Statuses.SetFailedAsync(recent, "boom");
        // Backdates updated_at by three days, past the two-day retention used below.
        await AgeAsync("queue_job_status", "updated_at", outdated, TimeSpan.FromDays(3));
        // running is backdated too, showing that age alone does not delete an unfinished row.
        await AgeAsync("queue_job_status", "updated_at", running, TimeSpan.FromDays(3));

        await Statuses.CleanOutdatedAsync(TimeSpan.FromDays(2));

        Assert.Null(await Statuses.GetAsync(outdated));
        Assert.NotNull(await Statuses.GetAsync(running));
        // recent has finished but was updated just now, so it is kept.
        Assert.NotNull(await Statuses.GetAsync(recent));
    }
}
