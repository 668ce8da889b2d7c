/*
 * Answers every resolve request with the single data source supplied at construction, with no
 * per-call selection.
 */
using Npgsql;

namespace Elladex.Queue.Postgres.Internal;

/// <summary>Resolve the current data source from explicit configuration.</summary>
internal sealed class SingleQueueDataSourceProvider : IQueueDataSourceProvider
{
    private readonly QueueDataSource _dataSource;

    public SingleQueueDataSourceProvider(QueueDataSource dataSource)
    {
        _dataSource = dataSource;
    }

    public NpgsqlDataSource ResolveCurrent()
    {
        // Reads the NpgsqlDataSource from the QueueDataSource that was passed to the constructor.
        return _dataSource.DataSource;
    }
}
