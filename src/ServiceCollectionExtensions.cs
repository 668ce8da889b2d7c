using Elladex.Queue.Abstractions;
using Elladex.Queue.Postgres.Internal;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Elladex.Queue.Postgres;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the PostgreSQL queue stores, their shared data source and the migrations that run
    /// when the host starts.
    /// </summary>
    public static IServiceCollection AddPostgresQueue(this IServiceCollection services, PostgresQueueOptions options)
    {
        services.AddSingleton(options);
        // Built by a factory, so the container owns it and disposes the pool with itself.
        services.AddSingleton(_ => new QueueDataSource(NpgsqlDataSource.Create(options.ConnectionString)));
        services.AddSingleton<IQueueDataSourceProvider, SingleQueueDataSourceProvider>();
        services.AddSingleton<QueueMigrator>();
        services.AddSingleton<IQueueMigrator>(sp => sp.GetRequiredService<QueueMigrator>());
        services.AddHostedService<QueueMigratorHostedService>();
        // Scoped: each instance holds its own processing transaction.
        services.AddScoped<IQueueJobStore, PostgresQueueJobStore>();
        services.AddSingleton<IJobStatusStore, PostgresJobStatusStore>();
        services.AddSingleton<IJobAdminStore, PostgresJobAdminStore>();
        return services;
    }
}
