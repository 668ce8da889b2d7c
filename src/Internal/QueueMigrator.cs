/*
 * Applies embedded SQL migration scripts to a PostgreSQL schema and records each applied version
 * in a tracking table. Both public entry points open a connection and pass it to one shared
 * routine. One entry point uses the configured connection string; the other uses a placement's
 * data source. The routine creates the schema and tracking table if they are absent, reads the
 * recorded versions, and runs each unrecorded script in ordinal name order. Each script and its
 * version insert share one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Elladex.Queue.Postgres.Internal;

/// <summary>
/// Простой раннер embedded-миграций для Queue.Postgres.
/// </summary>
internal sealed class QueueMigrator(
    PostgresQueueOptions options,
    ILogger<QueueMigrator> logger
) : IQueueMigrator
{
    /// <summary>
    /// Only manifest resources that start with this prefix and end in .sql count as migrations.
    /// </summary>
    private const string ResourcePrefix = "Elladex.Queue.Postgres.Migrations.";

    private string MigrationsTable =>
        $"\"{options.Schema}\".queue_schema_migrations";

    public async Task MigrateAsync(CancellationToken ct = default)
    {
        await using var connection = new NpgsqlConnection(options.ConnectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);
        await MigrateAsync(connection, placementId: null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same migrations to a placement's own database, on a connection from its data source.
    /// </summary>
    public async Task MigratePlacementAsync(
        string placementId,
        NpgsqlDataSource dataSource,
        CancellationToken ct = default)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await MigrateAsync(connection, placementId, ct).ConfigureAwait(false);
    }

    private async Task MigrateAsync(NpgsqlConnection connection, string? placementId, CancellationToken ct)
    {
        // On a fresh database the version query would fail without this step, so the tracking
        // table is created before it is read.
        await EnsureVersionsTableAsync(connection, ct).ConfigureAwait(false);

        var applied = await GetAppliedVersionsAsync(connection, ct).ConfigureAwait(false);
        var pending = GetPendingMigrations(applied).ToList();

        // Returning here skips all per-migration work when every embedded script is already
        // recorded.
        if (pending.Count == 0)
        {
            logger.LogDebug("Queue: нет новых миграций");
            return;
        }

        foreach (var (version, resource) in pending)
        {
            await ApplyMigrationAsync(connection, version, resource, ct).ConfigureAwait(false);
            if (placementId is null)
                logger.LogInformation("Queue миграция применена: {Version}", version);
            else
                logger.LogInformation("Queue миграция применена: {Version} (placement {PlacementId})", version, placementId);
        }
    }

    private async Task EnsureVersionsTableAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        // Both statements use IF NOT EXISTS, so this can run on every migration pass without error
        // once the schema and table exist.
        var sql = $"""
            CREATE SCHEMA IF NOT EXISTS "{options.Schema}";
            CREATE TABLE IF NOT EXISTS {MigrationsTable} (
                version    varchar(255) PRIMARY KEY,
                applied_at timestamptz NOT NULL DEFAULT NOW()
            );
            """;

        await using var cmd = new NpgsqlCommand(sql, connection) { CommandType = CommandType.Text };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private async Task<HashSet<string>> GetAppliedVersionsAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "SELECT version FROM " + MigrationsTable,
            connection);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        // Lookups use exact, case-sensitive matching against the versions derived from resource
        // names.
        var versions = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            versions.Add(reader.GetString(0));

        return versions;
    }

    private static IEnumerable<(string Version, string Resource)> GetPendingMigrations(HashSet<string> applied)
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Execution order is the ordinal order of resource names, so numeric prefixes need equal
        // width: 0002_X runs before 0010_Y, but 2_X would run after 10_Y.
        return assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                     && n.EndsWith(".sql", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal)
            .Select(n =>
            {
                // "Elladex.Queue.Postgres.Migrations.0001_Initial.sql" -> "0001_Initial"
                var noPrefix = n[ResourcePrefix.Length..];
                // The EndsWith filter above guarantees the last four characters are ".sql", so
                // this range always removes exactly that suffix.
                var version = noPrefix[..^".sql".Length];
                return (version, n);
            })
            .Where(m => !applied.Contains(m.version));
    }

    private async Task ApplyMigrationAsync(
        NpgsqlConnection connection,
        string version,
        string resourceName,
        CancellationToken ct)
    {
        // The {schema} and {table} placeholders in scripts are replaced by plain text substitution
        // with the configured names before the script is sent.
        var sql = ReadEmbeddedResource(resourceName)
            .Replace("{schema}", options.Schema)
            .Replace("{table}", options.Table);

        // The script and its version row share this transaction, so a failed script leaves no
        // record and is attempted again on the next run.
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            await using (var migrationCmd = new NpgsqlCommand(sql, connection, transaction) { CommandType = CommandType.Text })
                await migrationCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // If the version row already exists, ON CONFLICT DO NOTHING leaves it untouched and
            // does not raise a key error that would abort the transaction.
            var registerSql = $"""
                INSERT INTO {MigrationsTable} (version)
                VALUES (:version)
                ON CONFLICT DO NOTHING
                """;
            await using (var registerCmd = new NpgsqlCommand(registerSql, connection, transaction))
            {
                registerCmd.Parameters.AddWithValue("version", version);
                await registerCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // The exception is rethrown after rollback, so the calling loop stops and later
            // pending migrations are not attempted.
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    private static string ReadEmbeddedResource(string resourceName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A resource name with no matching stream is reported as InvalidOperationException.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource не найден: {resourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
