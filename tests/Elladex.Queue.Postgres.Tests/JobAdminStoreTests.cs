/*
 * Tests the admin store against a real database through the hosts that QueueTest starts. They
 * cover list filters and paging, details that join a job's queue row with its status row, per-type
 * summaries, and which jobs a retry accepts.
 */
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Postgres.Tests;

public sealed class JobAdminStoreTests : QueueTest
{
    private IJobAdminStore Admin => Get<IJobAdminStore>();

    [Fact]
    public async Task ListFiltersAndPages()
    {
        // older is added first, and with the newest-first order the assertions expect, page 2 at
        // size 1 holds it.
        var older = NewJob();
        var newer = NewJob();
        var export = NewJob("export");
        foreach (var job in new[] { older, newer, export }) await Jobs.AddAsync(job);
        var company = Guid.NewGuid();
        // Only export gets a status row, and the company is set there; the CompanyId filter below
        // must find the job through it.
        await Get<IJobStatusStore>().CreateAsync(export.Id, "export", null, company, null);

        var page = await Admin.ListAsync(new JobAdminQuery { JobTypes = ["report"], Page = 2, PageSize = 1 });
        Assert.Equal(2, page.Total);
        Assert.Equal(older.Id, Assert.Single(page.Items).Id);

        var item = Assert.Single((await Admin.ListAsync(new JobAdminQuery { CompanyId = company })).Items);
        // The joined status is Queued, the state that CreateAsync gives a new status row.
        Assert.Equal((export.Id, JobStatus.Queued), (item.Id, item.Status));
        // An empty JobTypes list matches nothing, unlike a null one, which applies no filter.
        Assert.Equal(0, (await Admin.ListAsync(new JobAdminQuery { JobTypes = [] })).Total);
    }

    [Fact]
    public async Task DetailsJoinQueueAndStatus()
    {
        var job = NewJob(jobKey: "k1");
        await Jobs.AddAsync(job);
        await Get<IJobStatusStore>().CreateAsync(job.Id, "report", null, null, null);
        await Get<IJobStatusStore>().SetResultRefAsync(job.Id, "files/1");

        var details = await Admin.GetAsync(job.Id);
        // Before processing, details carry the key and payload from the queue row and the result
        // reference from the status row.
        Assert.Equal(("k1", """{"n": 1}""", "files/1"), (details!.JobKey, details.JobDataJson, details.ResultRef));

        await Jobs.SetProcessedStatusAsync(job.Id);
        // With ClearJobDataOnProcessed set, the payload reads as null here, although the queue
        // store reads the same job back as {}.
        Assert.Null((await Admin.GetAsync(job.Id))!.JobDataJson);
        // An unknown id gives null rather than an error.
        Assert.Null(await Admin.GetAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task SummaryCountsEachTypeByStatus()
    {
        var waiting = NewJob();
        var processed = NewJob();
        var failed = NewJob("export");
        await Jobs.AddRangeAsync([waiting, processed, failed]);
        await Jobs.SetProcessedStatusAsync(processed.Id);
        await Jobs.SetSystemErrorStatusAsync(failed.Id, "boom");

        // Only non-final jobs are counted when all jobs were created before "since".
        var summaries = await Admin.GetSummaryAsync(DateTimeOffset.UtcNow.AddHours(1));

        // Summaries are expected sorted by job type, so export comes first.
        Assert.Equal(["export", "report"], summaries.Select(s => s.JobType));
        var export = summaries[0];
        var report = summaries[1];
        // LastError carries the system error text of the failed export job.
        Assert.Equal((1, "boom"), (export.CountsByStatus[QueueJobProcessingStatus.SystemError], export.LastError));
        // The processed report job is left out of the counts because it was created before since,
        // yet it still sets LastProcessedAt.
        Assert.Equal((1, 0), (report.CountsByStatus[QueueJobProcessingStatus.New], report.CountsByStatus[QueueJobProcessingStatus.Processed]));
        Assert.NotNull(report.LastProcessedAt);
    }

    [Fact]
    public async Task RetryRequeuesOnlyFailedJobs()
    {
        var failed = NewJob();
        var processed = NewJob();
        await Jobs.AddRangeAsync([failed, processed]);
        // The counter is raised first so the test can see the retry reset it to 0.
        await Jobs.IncExecuteCounterAsync(failed.Id);
        await Jobs.SetSystemErrorStatusAsync(failed.Id, "boom");
        await Jobs.SetProcessedStatusAsync(processed.Id);
        await Get<IJobStatusStore>().CreateAsync(failed.Id, "report", null, null, null);
        // The status is moved to Running so the test can see the retry put it back to Queued.
        await Get<IJobStatusStore>().SetRunningAsync(failed.Id);

        Assert.Equal(JobRetryResult.Accepted, await Admin.RetryAsync(failed.Id));
        // A processed job is refused and left as it is.
        Assert.Equal(JobRetryResult.NotRetryable, await Admin.RetryAsync(processed.Id));
        Assert.Equal(JobRetryResult.NotFound, await Admin.RetryAsync(Guid.NewGuid()));

        var item = (await Admin.GetAsync(failed.Id))!.Item;
        Assert.Equal((QueueJobProcessingStatus.New, 0, null, JobStatus.Queued),
            (item.ProcessingStatus, item.ExecuteCounter, item.ErrorMessage, item.Status));
    }
}
