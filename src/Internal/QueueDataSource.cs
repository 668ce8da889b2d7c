using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using NpgsqlTypes;
using Elladex.Queue;

namespace Elladex.Queue.Postgres.Internal;

/// <summary>
/// Owns the shared Npgsql pool, so disposing this wrapper disposes the pool with it.
/// </summary>
internal sealed class QueueDataSource(
    NpgsqlDataSource dataSource
) : IAsyncDisposable
{
    public NpgsqlDataSource DataSource { get; } = dataSource;

    /// <summary>
    /// Any connection still drawn from the pool after this call can no longer be used.
    /// </summary>
    public ValueTask DisposeAsync() => DataSource.DisposeAsync();
}
