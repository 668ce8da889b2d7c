/*
 * Declares how queue code gets the Npgsql data source it should use.
 */
using Npgsql;

namespace Elladex.Queue.Postgres;

public interface IQueueDataSourceProvider
{
    NpgsqlDataSource ResolveCurrent();
}
