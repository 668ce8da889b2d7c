// Starts a host with the queue registered (which creates the schema), enqueues a few jobs,
// claims them, processes one and prints the admin summary.
using Elladex.Queue.Abstractions;
using Elladex.Queue.Postgres;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
// The connection string comes from ELLADEX_QUEUE_CONNECTION when that variable is set, otherwise
// from a local default.
builder.Services.AddPostgresQueue(new PostgresQueueOptions
{
    ConnectionString = Environment.GetEnvironmentVariable("ELLADEX_QUEUE_CONNECTION")
        ?? "Host=localhost;Username=postgres;Password=postgres",
    Schema = "queue_example",
    ClearJobDataOnProcessed = true,
});
using var host = builder.Build();
// Starting the host runs the migration hosted service. With MigrateOnStartup at its default of
// true, this creates the tables, so every store call must come after it.
await host.StartAsync();

// IQueueJobStore is registered as scoped, so it comes from a scope; the status and admin stores
// are singletons and come from the root provider.
await using var scope = host.Services.CreateAsyncScope();
var jobs = scope.ServiceProvider.GetRequiredService<IQueueJobStore>();
var statuses = host.Services.GetRequiredService<IJobStatusStore>();

await jobs.AddRangeAsync([
    new NewQueueJob(Guid.NewGuid(), "report", """{"month": 1}"""),
    new NewQueueJob(Guid.NewGuid(), "report", """{"month": 2}"""),
    new NewQueueJob(Guid.NewGuid(), "export", """{"format": "csv"}"""),
]);
// The tests read claimed jobs back as Pending and never hand them out twice.
var claimed = await jobs.ClaimJobsToProcessAsync(10);
Console.WriteLine($"Claimed {claimed.Count} jobs");

// Assumes the claim returned at least one job; indexing an empty list throws.
var job = claimed[0];
await statuses.CreateAsync(job.Id, job.JobType, job.PartitionKey, null, null);
await statuses.SetRunningAsync(job.Id);
// The three queue calls below run in this scoped store's transaction. Leaving the block without
// CommitAsync rolls them back.
await using (var transaction = await jobs.BeginProcessingTransactionAsync())
{
    await jobs.SetProcessingStatusAsync(job.Id);
    await jobs.IncExecuteCounterAsync(job.Id);
    await jobs.SetProcessedStatusAsync(job.Id);
    await transaction.CommitAsync();
}
// The status is marked succeeded only after the commit returns, so a failed commit never reaches
// it.
await statuses.SetSucceededAsync(job.Id);
Console.WriteLine($"Processed {job.JobType} job {job.Id}");

var admin = host.Services.GetRequiredService<IJobAdminStore>();
foreach (var summary in await admin.GetSummaryAsync(DateTimeOffset.UtcNow.AddDays(-1)))
{
    // Zero counts are dropped, so each type prints only the statuses it has, such as "New 1,
    // Processed 1", instead of all ten.
    var counts = summary.CountsByStatus.Where(c => c.Value > 0).Select(c => $"{c.Key} {c.Value}");
    Console.WriteLine($"{summary.JobType}: {string.Join(", ", counts)}");
}

await host.StopAsync();
