/*
 * Wraps an Npgsql data source so that asynchronously disposing this wrapper disposes the
 * underlying source.
 */
using System;
using System.Threading.Tasks;
using Npgsql;

namespace Elladex.Queue.Postgres.Internal;

internal sealed class QueueDataSource(
    NpgsqlDataSource dataSource
) : IAsyncDisposable
{
    public NpgsqlDataSource DataSource { get; } = dataSource;

    public ValueTask DisposeAsync() => DataSource.DisposeAsync();
}
