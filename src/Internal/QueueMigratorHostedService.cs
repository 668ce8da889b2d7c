/*
 * Runs the queue migrations once at host startup, only when the options enable it, and does
 * nothing on stop.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Elladex.Queue.Postgres.Internal;

internal sealed class QueueMigratorHostedService(
    QueueMigrator migrator,
    PostgresQueueOptions options
) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (options.MigrateOnStartup)
            await migrator.MigrateAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
