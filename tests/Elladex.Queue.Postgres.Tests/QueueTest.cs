/*
 * Base class for the database tests, driven by xUnit's IAsyncLifetime. It starts hosts through
 * AddPostgresQueue with a schema per test and hands out the stores of the first host. It also
 * offers helpers to make jobs, backdate rows and run raw SQL. On disposal it stops every host and
 * drops the schema.
 */
using Elladex.Queue.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace Elladex.Queue.Postgres.Tests;

/// <summary>
/// Each test gets a schema of its own on the test server and hosts built through AddPostgresQueue;
/// the schema is dropped afterwards.
/// </summary>
public abstract class QueueTest : IAsyncLifetime
{
    /// <summary>
    /// Uses the same variable and local default as the example program, so both run against the
    /// same server.
    /// </summary>
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("ELLADEX_QUEUE_CONNECTION")
        ?? "Host=localhost;Username=postgres;Password=postgres";

    /// <summary>
    /// xUnit creates one instance per test, so each test gets a random schema of its own. The tests
    /// rely on ClearJobDataOnProcessed being on when they read {} or null payloads.
    /// </summary>
    protected readonly PostgresQueueOptions Options = new()
    {
        ConnectionString = ConnectionString,
        Schema = "test_" + Guid.NewGuid().ToString("N"),
        ClearJobDataOnProcessed = true,
    };

    /// <summary>
    /// Every started host is kept so DisposeAsync can stop it, while the stores come from the first
    /// host.
    /// </summary>
    private readonly List<IHost> _hosts = [];
    /// <summary>
    /// The scope is created on first use of Jobs, so later accesses return the same scoped store
    /// and its processing transaction carries across calls.
    /// </summary>
    private AsyncServiceScope? _scope;

    /// <summary>
    /// Tests override this with false when they must change Options before the first host starts.
    /// </summary>
    protected virtual bool StartsHost => true;

    protected IServiceProvider Services => _hosts[0].Services;

    /// <summary>The scoped job store of the first host.</summary>
    protected IQueueJobStore Jobs =>
        (_scope ??= Services.CreateAsyncScope()).ServiceProvider.GetRequiredService<IQueueJobStore>();

    /// <summary>
    /// Resolves from the root provider, which suits the singleton stores; the scoped job store goes
    /// through Jobs instead.
    /// </summary>
    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        if (StartsHost) await StartHostAsync();
    }

    /// <summary>
    /// Passing no options reuses Options, so a second host works against the same schema.
    /// </summary>
    protected async Task<IHost> StartHostAsync(PostgresQueueOptions? options = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddPostgresQueue(options ?? Options);
        var host = builder.Build();
        _hosts.Add(host);
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// The fixed payload is the value the tests compare against when they read a job back.
    /// </summary>
    protected static NewQueueJob NewJob(string jobType = "report", string? jobKey = null) =>
        new(Guid.NewGuid(), jobType, """{"n": 1}""", jobKey);

    /// <summary>Moves a row's timestamp column back by the given age.</summary>
    protected Task AgeAsync(string table, string column, Guid id, TimeSpan age) =>
        ExecuteAsync($"UPDATE \"{Options.Schema}\".\"{table}\" SET {column} = NOW() - :age WHERE id = :id",
            ("age", age), ("id", id));

    /// <summary>
    /// Opens its own connection, apart from the queue's data source, so it works before any
    /// migration and can create or drop databases.
    /// </summary>
    protected static async Task ExecuteAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DisposeAsync()
    {
        // The scope is disposed first, so the scoped store goes before its host.
        if (_scope is { } scope) await scope.DisposeAsync();
        foreach (var host in _hosts)
        {
            await host.StopAsync();
            await ((IAsyncDisposable)host).DisposeAsync();
        }
        // CASCADE drops the tables with the schema, and IF EXISTS covers tests whose host created
        // nothing.
        await ExecuteAsync($"DROP SCHEMA IF EXISTS \"{Options.Schema}\" CASCADE");
    }
}
