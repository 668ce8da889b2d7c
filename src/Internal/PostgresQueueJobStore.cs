/*
 * Stores queue jobs as rows of one PostgreSQL table, whose quoted schema and table name is built
 * once and inlined into every statement. Producers insert rows in New status, one at a time or a
 * batch in one transaction. Workers claim batches by switching eligible rows to Pending in a
 * single statement, then report progress through the status setters. Those setters go through
 * ExecuteAsync, which uses the processing transaction opened by BeginProcessingTransactionAsync
 * while one exists, and otherwise opens a short-lived connection per statement. Maintenance
 * methods move stuck rows back to New and delete finished rows once they pass their retention age.
 */
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Postgres.Internal;

internal sealed class PostgresQueueJobStore : IQueueJobStore, IDisposable, IAsyncDisposable
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly PostgresQueueOptions _options;
    private readonly string _table;
    /// <summary>
    /// Set together by BeginProcessingTransactionAsync and cleared together on disposal; while both
    /// are non-null, every status update runs inside that transaction instead of committing by
    /// itself.
    /// </summary>
    private NpgsqlConnection? _txConnection;
    private NpgsqlTransaction? _transaction;

    public PostgresQueueJobStore(QueueDataSource dataSource, PostgresQueueOptions options)
    {
        _dataSource = dataSource.DataSource;
        _options = options;
        // The names are quoted so PostgreSQL keeps their case, and they are inlined as text
        // because identifiers cannot be bound as parameters.
        _table = $"\"{options.Schema}\".\"{options.Table}\"";
    }

    public async Task<bool> ExistsByJobKeyAsync(string jobKey, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand($"SELECT 1 FROM {_table} WHERE job_key = :key LIMIT 1", connection);
        cmd.Parameters.AddWithValue("key", jobKey);
        // ExecuteScalarAsync yields null when the query returns no row, so a match gives 1 and
        // true, and no match gives null and false.
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return result is not null;
    }

    public async Task<IReadOnlyList<string>> FilterNotExistingJobKeysAsync(
        IReadOnlyCollection<string> jobKeys, CancellationToken ct = default)
    {
        // Materializing once lets the same array serve both as the ANY parameter and as the source
        // of the order-preserving filter below.
        var keys = jobKeys.ToArray();
        // An empty input returns an empty list without opening a connection.
        if (keys.Length == 0)
        {
            return [];
        }

        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(
            $"SELECT job_key FROM {_table} WHERE job_key = ANY(:keys)", connection);
        // The whole array is sent as one PostgreSQL array parameter, so all keys are checked in
        // one round trip.
        cmd.Parameters.AddWithValue("keys", keys);

        var existing = new HashSet<string>(StringComparer.Ordinal);
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                existing.Add(reader.GetString(0));
            }
        }

        // Output keeps input order, and a missing key repeated in the input appears once per
        // occurrence: input [a, b, a] with only b stored yields [a, a].
        return [.. keys.Where(k => !existing.Contains(k))];
    }

    public async Task AddAsync(NewQueueJob job, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // With a null transaction the insert commits on its own.
        await using var cmd = BuildInsertCommand(connection, transaction: null);
        AddInsertParameters(cmd, job);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task AddRangeAsync(IReadOnlyCollection<NewQueueJob> jobs, CancellationToken ct = default)
    {
        if (jobs.Count == 0)
        {
            return;
        }

        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // If any insert throws, CommitAsync is never reached, and disposing the uncommitted
        // transaction rolls back the rows already inserted, so a batch is stored whole or not at
        // all.
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        foreach (var item in jobs)
        {
            // Each row gets its own command, because the parameters are added once per command.
            await using var cmd = BuildInsertCommand(connection, transaction);
            AddInsertParameters(cmd, item);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<QueueJobState?> GetAsync(Guid jobId, CancellationToken ct = default)
    {
        var sql = $"SELECT id, job_type, job_data, processing_status, execute_counter FROM {_table} WHERE id = :id";
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(sql, connection);
        cmd.Parameters.Add(new NpgsqlParameter("id", NpgsqlDbType.Uuid) { Value = jobId });
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An unknown id returns null rather than throwing.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        return new QueueJobState(
            reader.GetGuid(0),
            reader.GetString(1),
            reader.GetString(2),
            (QueueJobProcessingStatus)reader.GetInt16(3),
            reader.GetInt32(4));
    }

    public async Task<IReadOnlyList<QueueItem>> ClaimJobsToProcessAsync(int batchSize, CancellationToken ct = default)
    {
        // The CTE selects up to batch_size rows in New, SystemError or Interrupted status and
        // locks them. SKIP LOCKED lets concurrent workers take different rows instead of waiting.
        // Ordering by the boolean DESC puts Interrupted rows first, because true sorts after false
        // and DESC reverses that, and the oldest created_at comes next. The UPDATE marks the rows
        // Pending in the same statement, and RETURNING reads claimed.processing_status, so each
        // row reports its status from before the update.
        var sql = $"""
            WITH claimed AS (
                SELECT id, processing_status FROM {_table}
                WHERE processing_status IN (
                    {(int)QueueJobProcessingStatus.New},
                    {(int)QueueJobProcessingStatus.SystemError},
                    {(int)QueueJobProcessingStatus.Interrupted})
                ORDER BY (processing_status = {(int)QueueJobProcessingStatus.Interrupted}) DESC, created_at
                LIMIT :batch_size
                FOR UPDATE SKIP LOCKED
            )
            UPDATE {_table} t
            SET processing_status = {(int)QueueJobProcessingStatus.Pending}, modified_at = NOW()
            FROM claimed
            WHERE t.id = claimed.id
            RETURNING t.id, t.job_type, t.partition_key, claimed.processing_status
            """;

        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(sql, connection);
        // A batchSize of zero becomes LIMIT 0 and returns an empty list.
        cmd.Parameters.AddWithValue("batch_size", batchSize);
        var result = new List<QueueItem>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            result.Add(new QueueItem(
                reader.GetGuid(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetInt16(3) != (short)QueueJobProcessingStatus.New));
        }

        return result;
    }

    public async Task<IQueueJobTransaction> BeginProcessingTransactionAsync(CancellationToken ct = default)
    {
        // The connection and transaction live on the store, not on the returned handle, so later
        // status updates on this store join this transaction until it is disposed.
        _txConnection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        _transaction = await _txConnection.BeginTransactionAsync(ct).ConfigureAwait(false);
        return new QueueJobTransaction(this);
    }

    public Task SetProcessingStatusAsync(Guid jobId)
        => SetStatusAsync(jobId, QueueJobProcessingStatus.InProgress);

    public Task SetAttemptLimitExceededStatusAsync(Guid jobId)
        => SetStatusAsync(jobId, QueueJobProcessingStatus.AttemptLimitExceeded);

    public Task SetPartiallyProcessedStatusAsync(Guid jobId)
        => SetStatusAsync(jobId, QueueJobProcessingStatus.PartiallyProcessed);

    public Task SetSkippedStatusAsync(Guid jobId)
        => SetStatusAsync(jobId, QueueJobProcessingStatus.Skipped);

    public Task SetInterruptedStatusAsync(Guid jobId)
        => SetStatusAsync(jobId, QueueJobProcessingStatus.Interrupted);

    public async Task SetProcessedStatusAsync(Guid jobId)
    {
        // ClearJobDataOnProcessed: строка остаётся для дедуплики/аудита, но полезная
        // нагрузка больше не копится в таблице до clean-outdated.
        var dataClause = _options.ClearJobDataOnProcessed ? "'{}'::jsonb" : "job_data";
        var sql = $"""
            UPDATE {_table}
            SET processing_status = {(int)QueueJobProcessingStatus.Processed},
                job_data = {dataClause},
                process_error_message = NULL,
                processed_at = NOW(),
                modified_at = NOW()
            WHERE id = :id
            """;
        await ExecuteAsync(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("id", jobId);
        }).ConfigureAwait(false);
    }

    public Task SetBusinessErrorStatusAsync(Guid jobId, string error)
        => SetErrorStatusAsync(jobId, QueueJobProcessingStatus.BusinessError, error);

    public Task SetSystemErrorStatusAsync(Guid jobId, string error)
        => SetErrorStatusAsync(jobId, QueueJobProcessingStatus.SystemError, error);

    public async Task IncExecuteCounterAsync(Guid jobId)
    {
        // The increment is computed in SQL, so the counter is never read into C#, and it joins the
        // processing transaction when one is open.
        var sql = $"UPDATE {_table} SET execute_counter = execute_counter + 1 WHERE id = :id";
        await ExecuteAsync(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("id", jobId);
        }).ConfigureAwait(false);
    }

    public async Task ResetStuckJobsAsync(CancellationToken ct = default)
    {
        // Affects every Pending, InProgress and SystemError row regardless of age, while
        // Interrupted rows are left alone. A SystemError row reset here is later claimed as New,
        // so its claim flag reads false.
        var sql = $"""
            UPDATE {_table}
            SET processing_status = {(int)QueueJobProcessingStatus.New}, modified_at = NOW()
            WHERE processing_status IN (
                {(int)QueueJobProcessingStatus.Pending},
                {(int)QueueJobProcessingStatus.InProgress},
                {(int)QueueJobProcessingStatus.SystemError})
            """;
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(sql, connection);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task CleanOutdatedAsync(QueueRetentionPolicy policy, CancellationToken ct = default)
    {
        // Each finished status has its own age limit, measured from created_at rather than
        // processed_at; rows in other statuses are never deleted here. The limits are bound as
        // text and cast to interval.
        var sql = $"""
            DELETE FROM {_table}
            WHERE (processing_status = {(int)QueueJobProcessingStatus.Processed}     AND created_at < NOW() - :processed::interval)
               OR (processing_status = {(int)QueueJobProcessingStatus.SystemError}   AND created_at < NOW() - :system::interval)
               OR (processing_status = {(int)QueueJobProcessingStatus.BusinessError} AND created_at < NOW() - :business::interval)
            """;
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(sql, connection);
        // For example, a ProcessedTtl of 36 hours is sent as "1 12:00:00", which removes Processed
        // rows created more than a day and a half ago.
        cmd.Parameters.AddWithValue("processed", ToInterval(policy.ProcessedTtl));
        cmd.Parameters.AddWithValue("system", ToInterval(policy.SystemErrorTtl));
        cmd.Parameters.AddWithValue("business", ToInterval(policy.BusinessErrorTtl));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A new row starts in New with execute_counter 0 and null modified_at and processed_at; a null
    /// transaction makes the command commit on its own.
    /// </summary>
    private NpgsqlCommand BuildInsertCommand(NpgsqlConnection connection, NpgsqlTransaction? transaction)
        => new(
            $"""
            INSERT INTO {_table}
                (id, created_at, modified_at, job_key, job_type, job_data, processing_status,
                 processed_at, process_error_message, execute_counter, partition_key)
            VALUES
                (:id, NOW(), NULL, :job_key, :job_type, :job_data::jsonb, {(int)QueueJobProcessingStatus.New},
                 NULL, NULL, 0, :partition_key)
            """, connection, transaction);

    private static void AddInsertParameters(NpgsqlCommand cmd, NewQueueJob job)
    {
        cmd.Parameters.AddWithValue("id", job.Id);
        // Null job and partition keys are sent as DBNull so they are written as SQL NULL.
        cmd.Parameters.AddWithValue("job_key", (object?)job.JobKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("job_type", job.JobType);
        // The JSON is sent as text and cast to jsonb in SQL, so malformed JSON makes the insert
        // fail.
        cmd.Parameters.AddWithValue("job_data", job.JobDataJson);
        cmd.Parameters.AddWithValue("partition_key", (object?)job.PartitionKey ?? DBNull.Value);
    }

    private async Task SetStatusAsync(Guid jobId, QueueJobProcessingStatus status)
    {
        // The status is inlined as its integer value; only the id is bound as a parameter.
        var sql = $"UPDATE {_table} SET processing_status = {(int)status}, modified_at = NOW() WHERE id = :id";
        await ExecuteAsync(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("id", jobId);
        }).ConfigureAwait(false);
    }

    private async Task SetErrorStatusAsync(Guid jobId, QueueJobProcessingStatus status, string error)
    {
        var sql = $"""
            UPDATE {_table}
            SET processing_status = {(int)status}, process_error_message = :error, modified_at = NOW()
            WHERE id = :id
            """;
        await ExecuteAsync(sql, cmd =>
        {
            cmd.Parameters.AddWithValue("id", jobId);
            // Messages are cut to 2000 characters, so a 2500-character error stores only its first
            // 2000.
            cmd.Parameters.Add(new NpgsqlParameter("error", NpgsqlDbType.Varchar) { Value = Truncate(error, 2000) });
        }).ConfigureAwait(false);
    }

    private async Task ExecuteAsync(string sql, Action<NpgsqlCommand> configure)
    {
        // Both fields must be set. Inside the processing transaction the command neither commits
        // nor disposes the shared connection, and neither branch takes a cancellation token.
        if (_transaction is not null && _txConnection is not null)
        {
            await using var cmd = new NpgsqlCommand(sql, _txConnection, _transaction);
            configure(cmd);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            return;
        }

        await using var connection = await _dataSource.OpenConnectionAsync().ConfigureAwait(false);
        await using var standaloneCmd = new NpgsqlCommand(sql, connection);
        configure(standaloneCmd);
        await standaloneCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private async Task CommitTransactionAsync(CancellationToken ct)
    {
        // Without a begun transaction this does nothing. After a commit the fields stay set until
        // disposal.
        if (_transaction is not null)
        {
            await _transaction.CommitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The transaction is disposed before its connection, and each field is nulled, so later status
    /// updates fall back to their own connections and a second disposal does nothing.
    /// </summary>
    private async ValueTask DisposeTransactionAsync()
    {
        if (_transaction is not null)
        {
            await _transaction.DisposeAsync().ConfigureAwait(false);
            _transaction = null;
        }

        if (_txConnection is not null)
        {
            await _txConnection.DisposeAsync().ConfigureAwait(false);
            _txConnection = null;
        }
    }

    /// <summary>
    /// Synchronous counterpart of DisposeTransactionAsync, with the same order and resets.
    /// </summary>
    private void DisposeTransaction()
    {
        _transaction?.Dispose();
        _transaction = null;
        _txConnection?.Dispose();
        _txConnection = null;
    }

    /// <summary>
    /// The TimeSpan is formatted as "days hh:mm:ss" and cast to interval in SQL; 36 hours becomes
    /// "1 12:00:00".
    /// </summary>
    private static string ToInterval(TimeSpan value) => value.ToString(@"d\ hh\:mm\:ss");

    /// <summary>
    /// Strings at or below the limit are returned unchanged.
    /// </summary>
    private static string Truncate(string value, int maxLength)
        => value.Length > maxLength ? value.Substring(0, maxLength) : value;

    /// <summary>
    /// The handle holds no state; commit and dispose act on whichever transaction the store holds
    /// at the time of the call.
    /// </summary>
    private sealed class QueueJobTransaction(PostgresQueueJobStore store) : IQueueJobTransaction
    {
        public Task CommitAsync(CancellationToken ct = default) => store.CommitTransactionAsync(ct);

        public ValueTask DisposeAsync() => store.DisposeTransactionAsync();
    }

    /// <summary>
    /// Only the processing transaction and its connection need releasing here, because every other
    /// connection is disposed by its own using declaration.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisposeTransactionAsync().ConfigureAwait(false);

    public void Dispose() => DisposeTransaction();
}
