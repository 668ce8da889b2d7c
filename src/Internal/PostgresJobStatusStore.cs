/*
 * Keeps one status row per job id in a PostgreSQL table under the configured schema. CreateAsync
 * inserts the row as Queued, and the update methods then change its stage, progress, result
 * reference, error or status. Each UPDATE only matches rows still Queued or Running, so once
 * Succeeded, Failed or Cancelled is written, later updates do nothing. Reads map rows to
 * JobStatusSnapshot by column position, and CleanOutdatedAsync deletes finished rows past a
 * retention window. Each operation opens and disposes its own connection from the shared
 * NpgsqlDataSource, so no two calls share a transaction.
 */
using Npgsql;
using NpgsqlTypes;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Postgres.Internal;

internal sealed class PostgresJobStatusStore : IJobStatusStore
{
    // Statuses which may still be overwritten.
    private static readonly short[] NonFinalStatuses =
    {
        (short)JobStatus.Queued,
        (short)JobStatus.Running
    };

    private readonly NpgsqlDataSource _dataSource;
    private readonly string _table;

    public PostgresJobStatusStore(QueueDataSource dataSource, PostgresQueueOptions options)
    {
        _dataSource = dataSource.DataSource;
        // Only the schema comes from options and is wrapped in double quotes, making it a
        // case-sensitive identifier; the table name itself is fixed.
        _table = $"\"{options.Schema}\".\"queue_job_status\"";
    }

    /// <summary>
    /// ON CONFLICT (id) DO NOTHING makes a repeated create with an existing id a no-op that keeps
    /// the stored row, including any status it has reached.
    /// </summary>
    public Task CreateAsync(Guid jobId, string jobType, string? partitionKey,
        Guid? companyId, Guid? ownerUserId, CancellationToken ct = default) => ExecuteAsync(
        $"""
         INSERT INTO {_table}
             (id, job_type, status, partition_key, company_id, owner_user_id, created_at, updated_at)
         VALUES
             (:id, :job_type, {(short)JobStatus.Queued}, :partition_key, :company_id, :owner_user_id, NOW(), NOW())
         ON CONFLICT (id) DO NOTHING
         """,
        cmd =>
        {
            cmd.Parameters.AddWithValue("id", jobId);
            cmd.Parameters.AddWithValue("job_type", jobType);
            // The explicit Text type gives the parameter a type even when its value is DBNull.
            cmd.Parameters.Add(new NpgsqlParameter("partition_key", NpgsqlDbType.Text)
                { Value = (object?)partitionKey ?? DBNull.Value });
            cmd.Parameters.AddWithValue("company_id", (object?)companyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("owner_user_id", (object?)ownerUserId ?? DBNull.Value);
        },
        ct);

    /// <summary>
    /// The affected-row count from SetStatusAsync is dropped, so callers cannot tell whether the
    /// job was found or already final; calling it on a Running row still matches and only refreshes
    /// updated_at.
    /// </summary>
    public async Task SetRunningAsync(Guid jobId, CancellationToken ct = default) =>
        await SetStatusAsync(jobId, JobStatus.Running, ct).ConfigureAwait(false);

    /// <summary>
    /// Both stage and progress are overwritten together, so passing null for one clears that
    /// column.
    /// </summary>
    public async Task SetStageAsync(Guid jobId, string? stage, int? progress,
        CancellationToken ct = default) => await ExecuteAsync(
        $"""
         UPDATE {_table}
         SET stage = :stage, progress = :progress, updated_at = NOW()
         WHERE id = :id AND status = ANY(:non_final)
         """,
        cmd =>
        {
            cmd.Parameters.AddWithValue("id", jobId);
            cmd.Parameters.Add(new NpgsqlParameter("stage", NpgsqlDbType.Text) { Value = (object?)stage ?? DBNull.Value });
            // Written as smallint, matching the GetInt16 read in ReadSnapshot.
            cmd.Parameters.Add(new NpgsqlParameter("progress", NpgsqlDbType.Smallint)
                { Value = (object?)progress ?? DBNull.Value });
            cmd.Parameters.AddWithValue("non_final", NonFinalStatuses);
        },
        ct).ConfigureAwait(false);

    public async Task SetResultRefAsync(Guid jobId, string resultRef, CancellationToken ct = default) =>
        await ExecuteAsync(
            $"""
             UPDATE {_table}
             SET result_ref = :result_ref, updated_at = NOW()
             WHERE id = :id AND status = ANY(:non_final)
             """,
            cmd =>
            {
                cmd.Parameters.AddWithValue("id", jobId);
                cmd.Parameters.Add(new NpgsqlParameter("result_ref", NpgsqlDbType.Text)
                    { Value = Truncate(resultRef, 500) });
                cmd.Parameters.AddWithValue("non_final", NonFinalStatuses);
            },
            ct).ConfigureAwait(false);

    public async Task SetSucceededAsync(Guid jobId, CancellationToken ct = default) =>
        await SetStatusAsync(jobId, JobStatus.Succeeded, ct).ConfigureAwait(false);

    /// <summary>
    /// Writes the Failed status and the message in one statement, so a row that is already final
    /// keeps both its status and any earlier error.
    /// </summary>
    public async Task SetFailedAsync(Guid jobId, string error, CancellationToken ct = default) => await ExecuteAsync(
        $"""
         UPDATE {_table}
         SET status = {(short)JobStatus.Failed}, error_message = :error, updated_at = NOW()
         WHERE id = :id AND status = ANY(:non_final)
         """,
        cmd =>
        {
            cmd.Parameters.AddWithValue("id", jobId);
            cmd.Parameters.Add(new NpgsqlParameter("error", NpgsqlDbType.Text)
                { Value = Truncate(error, 2000) });
            cmd.Parameters.AddWithValue("non_final", NonFinalStatuses);
        },
        ct).ConfigureAwait(false);

    /// <summary>
    /// Unlike the other status setters, this returns true only when a Queued or Running row was
    /// changed, and false when the id is unknown or already final.
    /// </summary>
    public async Task<bool> SetCancelledAsync(Guid jobId, CancellationToken ct = default) =>
        await SetStatusAsync(jobId, JobStatus.Cancelled, ct).ConfigureAwait(false);

    public async Task<JobStatusSnapshot?> GetAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(
            $"""
             SELECT id, job_type, status, stage, progress, result_ref, error_message,
                    company_id, owner_user_id, created_at, updated_at
             FROM {_table}
             WHERE id = :id
             """,
            conn);
        cmd.Parameters.AddWithValue("id", jobId);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Returns null when no row has the id; otherwise the single matching row is read.
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadSnapshot(reader) : null;
    }

    /// <summary>
    /// Finds the newest Queued or Running job for the type and partition key, or null if there is
    /// none.
    /// </summary>
    public async Task<JobStatusSnapshot?> GetActiveByPartitionKeyAsync(
        string jobType, string partitionKey, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(
            $"""
             SELECT id, job_type, status, stage, progress, result_ref, error_message,
                    company_id, owner_user_id, created_at, updated_at
             FROM {_table}
             WHERE job_type = :job_type AND partition_key = :partition_key AND status = ANY(:non_final)
             ORDER BY created_at DESC
             LIMIT 1
             """,
            conn);
        cmd.Parameters.AddWithValue("job_type", jobType);
        cmd.Parameters.AddWithValue("partition_key", partitionKey);
        cmd.Parameters.AddWithValue("non_final", NonFinalStatuses);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? ReadSnapshot(reader) : null;
    }

    /// <summary>
    /// Only Succeeded, Failed and Cancelled rows are deleted, judged by their last update time.
    /// </summary>
    public async Task CleanOutdatedAsync(TimeSpan retention, CancellationToken ct = default) =>
        await ExecuteAsync(
            $"""
             DELETE FROM {_table}
             WHERE status IN ({(short)JobStatus.Succeeded}, {(short)JobStatus.Failed}, {(short)JobStatus.Cancelled})
               AND updated_at < NOW() - :retention::interval
             """,
            cmd => cmd.Parameters.AddWithValue("retention", $"{(int)retention.TotalDays} days"),
            ct).ConfigureAwait(false);

    /// <summary>
    /// Shared by the status setters; the result is true when the guarded UPDATE changed at least
    /// one row.
    /// </summary>
    private async Task<bool> SetStatusAsync(Guid jobId, JobStatus status, CancellationToken ct) =>
        await ExecuteAsync(
            $"""
             UPDATE {_table}
             SET status = :status, updated_at = NOW()
             WHERE id = :id AND status = ANY(:non_final)
             """,
            cmd =>
            {
                cmd.Parameters.Add(new NpgsqlParameter("status", NpgsqlDbType.Smallint) { Value = (short)status });
                cmd.Parameters.AddWithValue("id", jobId);
                cmd.Parameters.AddWithValue("non_final", NonFinalStatuses);
            },
            ct).ConfigureAwait(false) > 0;

    /// <summary>
    /// Positions 0 to 10 follow the SELECT lists in GetAsync and GetActiveByPartitionKeyAsync, so
    /// adding or reordering columns there requires the same change here.
    /// </summary>
    private static JobStatusSnapshot ReadSnapshot(NpgsqlDataReader reader) => new(
        Id: reader.GetGuid(0),
        JobType: reader.GetString(1),
        Status: (JobStatus)reader.GetInt16(2),
        Stage: reader.IsDBNull(3) ? null : reader.GetString(3),
        Progress: reader.IsDBNull(4) ? null : reader.GetInt16(4),
        ResultRef: reader.IsDBNull(5) ? null : reader.GetString(5),
        ErrorMessage: reader.IsDBNull(6) ? null : reader.GetString(6),
        CompanyId: reader.IsDBNull(7) ? null : reader.GetGuid(7),
        OwnerUserId: reader.IsDBNull(8) ? null : reader.GetGuid(8),
        CreatedAt: reader.GetFieldValue<DateTimeOffset>(9),
        UpdatedAt: reader.GetFieldValue<DateTimeOffset>(10));

    /// <summary>
    /// The configure callback adds the statement's parameters before it runs; the returned count is
    /// what SetStatusAsync turns into its bool.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, Action<NpgsqlCommand> configure, CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = new NpgsqlCommand(sql, conn);
        configure(cmd);
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the first maxLength characters; shorter values pass through unchanged.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
