/*
 * Declares queue schema migration for the default target or for one placement.
 */
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Elladex.Queue.Postgres;

public interface IQueueMigrator
{
    Task MigrateAsync(CancellationToken ct = default);

    /// <summary>
    /// Migrates only the given placement, against the data source the caller passes in.
    /// </summary>
    Task MigratePlacementAsync(
        string placementId,
        NpgsqlDataSource dataSource,
        CancellationToken ct = default);
}
