using Elladex.Queue.Abstractions;
using Npgsql;

namespace Elladex.Queue.Postgres.Tests;

public sealed class StartupTests : QueueTest
{
    protected override bool StartsHost => false;

    [Fact]
    public async Task HostStartCreatesSchemaAndSecondStartAppliesNothing()
    {
        await StartHostAsync();
        var job = NewJob();
        await Jobs.AddAsync(job);
        Assert.Null(await Get<IJobStatusStore>().GetAsync(job.Id));

        // The initial migration creates its tables without IF NOT EXISTS, so applying it again
        // would fail this start.
        await StartHostAsync();
        Assert.NotNull(await Jobs.GetAsync(job.Id));
    }

    [Fact]
    public async Task HostStartWithoutMigrateOnStartupCreatesNothing()
    {
        Options.MigrateOnStartup = false;
        await StartHostAsync();
        var error = await Assert.ThrowsAsync<PostgresException>(() => Jobs.GetAsync(Guid.NewGuid()));
        Assert.Equal(PostgresErrorCodes.UndefinedTable, error.SqlState);
    }
}
