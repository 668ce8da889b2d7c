/*
 * Tests when the tables get created: on host start with MigrateOnStartup, not at all without it,
 * on demand through IQueueMigrator, and in a separate placement database. StartsHost is false, so
 * each test sets Options first and starts its own hosts.
 */
using Elladex.Queue.Abstractions;
using Npgsql;

namespace Elladex.Queue.Postgres.Tests;

public sealed class MigrationTests : QueueTest
{
    protected override bool StartsHost => false;

    [Fact]
    public async Task HostStartCreatesSchemaAndSecondStartAppliesNothing()
    {
        await StartHostAsync();
        var job = NewJob();
        await Jobs.AddAsync(job);
        // Null rather than an exception shows that the status table exists; adding a queue job
        // creates no status row.
        Assert.Null(await Get<IJobStatusStore>().GetAsync(job.Id));

        // The initial migration creates its tables without IF NOT EXISTS, so applying it again
        // would fail this start.
        await StartHostAsync();
        // The job survives the second start, so that start changed nothing already in place.
        Assert.NotNull(await Jobs.GetAsync(job.Id));
    }

    [Fact]
    public async Task HostStartWithoutMigrateOnStartupCreatesNothing()
    {
        Options.MigrateOnStartup = false;
        await StartHostAsync();
        // With migrations off, the queue table is missing, so the first query fails with
        // undefined_table.
        var error = await Assert.ThrowsAsync<PostgresException>(() => Jobs.GetAsync(Guid.NewGuid()));
        Assert.Equal(PostgresErrorCodes.UndefinedTable, error.SqlState);
    }

    [Fact]
    public async Task MigrateOnDemandAppliesPendingMigrationsOnce()
    {
        Options.MigrateOnStartup = false;
        await StartHostAsync();
        var migrator = Get<IQueueMigrator>();
        await migrator.MigrateAsync();
        var job = NewJob();
        await Jobs.AddAsync(job);

        // A second run must leave the job added after the first run in place.
        await migrator.MigrateAsync();
        Assert.NotNull(await Jobs.GetAsync(job.Id));
    }

    [Fact]
    public async Task MigratePlacementCreatesTablesInThePlacementDatabaseOnly()
    {
        Options.MigrateOnStartup = false;
        await StartHostAsync();
        // A random name keeps this database apart from others on the server; the finally block
        // drops it even when an assert fails.
        var database = "test_" + Guid.NewGuid().ToString("N");
        await ExecuteAsync($"CREATE DATABASE \"{database}\"");
        try
        {
            var builder = new NpgsqlConnectionStringBuilder(ConnectionString) { Database = database };
            await using (var placement = NpgsqlDataSource.Create(builder.ConnectionString))
            {
                await Get<IQueueMigrator>().MigratePlacementAsync("placement-1", placement);

                await using var cmd = placement.CreateCommand(
                    "SELECT to_regclass(:jobs) IS NOT NULL AND to_regclass(:statuses) IS NOT NULL");
                // to_regclass gives null for a missing table instead of failing, so the query is
                // true only when both tables exist.
                cmd.Parameters.AddWithValue("jobs", $"\"{Options.Schema}\".\"{Options.Table}\"");
                cmd.Parameters.AddWithValue("statuses", $"\"{Options.Schema}\".queue_job_status");
                Assert.True((bool)(await cmd.ExecuteScalarAsync())!);
            }

            // The host's own database still lacks the queue table, so the placement migration
            // touched only the placement database.
            await Assert.ThrowsAsync<PostgresException>(() => Jobs.GetAsync(Guid.NewGuid()));
        }
        finally
        {
            await ExecuteAsync($"DROP DATABASE \"{database}\"");
        }
    }
}
