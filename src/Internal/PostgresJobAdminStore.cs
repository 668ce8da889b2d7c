/*
 * Lists, reads, summarises and retries queue jobs for an admin view, over a PostgreSQL queue table
 * joined by id to a status table in the same schema. Each method opens its own connection from the
 * shared data source and runs SQL built from the quoted table names fixed in the constructor. Rows
 * are mapped through ReadItem, whose ordinals must match ItemColumns. ListAsync pages filtered
 * jobs and GetAsync adds payload and status extras for one job. GetSummaryAsync folds per-status
 * counts and the latest error into one entry per job type, and RetryAsync resets a failed job and
 * its status row in one transaction.
 */
using Npgsql;
using Elladex.Queue.Abstractions;

namespace Elladex.Queue.Postgres.Internal;

internal sealed class PostgresJobAdminStore : IJobAdminStore
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly string _table;
    private readonly string _statusTable;
    private readonly bool _clearJobDataOnProcessed;
    /// <summary>
    /// Only jobs in these states can be put back in the queue. SystemError appears here and in the
    /// non-final list.
    /// </summary>
    private static readonly short[] _retryableStatuses = [(short)QueueJobProcessingStatus.AttemptLimitExceeded, (short)QueueJobProcessingStatus.SystemError];
    /// <summary>
    /// GetSummaryAsync counts jobs in these states however old they are.
    /// </summary>
    private static readonly short[] _nonFinalStatuses = [(short)QueueJobProcessingStatus.New, (short)QueueJobProcessingStatus.Pending, (short)QueueJobProcessingStatus.InProgress, (short)QueueJobProcessingStatus.Interrupted, (short)QueueJobProcessingStatus.SystemError];
    /// <summary>
    /// Ordinals 0 to 12 follow this order and ReadItem depends on it; the queue row's own error
    /// message wins over the status row's.
    /// </summary>
    private const string ItemColumns = """
        j.id, j.job_type, j.processing_status, s.status, s.stage, s.progress, s.company_id,
        j.partition_key, j.execute_counter, COALESCE(j.process_error_message, s.error_message),
        j.created_at, j.modified_at, j.processed_at
        """;

    public PostgresJobAdminStore(QueueDataSource dataSource, PostgresQueueOptions options)
    {
        _dataSource = dataSource.DataSource;
        // Double quotes keep the configured schema and table names exact, case included; the
        // status table name is fixed and only its schema comes from options.
        _table = $"\"{options.Schema}\".\"{options.Table}\"";
        _statusTable = $"\"{options.Schema}\".\"queue_job_status\"";
        _clearJobDataOnProcessed = options.ClearJobDataOnProcessed;
    }

    public async Task<JobAdminPage> ListAsync(JobAdminQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Page is 1-based and PageSize must lie between 1 and 200.
        ArgumentOutOfRangeException.ThrowIfLessThan(query.Page, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(query.PageSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(query.PageSize, 200);
        var filters = new List<string>();
        // A null property adds no filter, while an empty list still does and matches nothing,
        // since ANY over an empty array is false.
        if (query.JobTypes is not null) filters.Add("j.job_type = ANY(:job_types)");
        if (query.ProcessingStatuses is not null) filters.Add("j.processing_status = ANY(:statuses)");
        if (query.CompanyId is not null) filters.Add("s.company_id = :company_id");
        if (query.CreatedFrom is not null) filters.Add("j.created_at >= :created_from");
        if (query.CreatedTo is not null) filters.Add("j.created_at <= :created_to");
        // Both the count and the page query reuse this clause, so the total counts all matches and
        // not just the page.
        var where = filters.Count == 0 ? string.Empty : $"WHERE {string.Join(" AND ", filters)}";
        // The LEFT JOIN keeps jobs with no status row, but a company filter drops them because a
        // NULL company_id never equals the parameter.
        var from = $"FROM {_table} j LEFT JOIN {_statusTable} s ON s.id = j.id {where}";
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        int total;
        await using (var count = new NpgsqlCommand($"SELECT COUNT(*) {from}", connection))
        {
            // Parameters are added under the same conditions as the filters above, so every
            // placeholder in the SQL has a value.
            AddFilterParameters(count, query);
            // COUNT returns a bigint; the checked cast throws OverflowException past int.MaxValue
            // instead of wrapping.
            total = checked((int)(long)await count.ExecuteScalarAsync(ct).ConfigureAwait(false)!);
        }
        // Ordering by id after created_at keeps page boundaries stable when several jobs share a
        // timestamp.
        await using var command = new NpgsqlCommand($"SELECT {ItemColumns} {from} ORDER BY j.created_at DESC, j.id DESC LIMIT :limit OFFSET :offset", connection);
        AddFilterParameters(command, query);
        command.Parameters.AddWithValue("limit", query.PageSize);
        // Long arithmetic keeps a large page number from overflowing int; page 3 with size 50
        // gives offset 100.
        command.Parameters.AddWithValue("offset", (query.Page - 1L) * query.PageSize);
        var items = new List<JobAdminItem>();
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) items.Add(ReadItem(reader));
        return new JobAdminPage(total, items);
    }

    public async Task<JobAdminDetails?> GetAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // With clearing enabled, a processed job whose payload was emptied to {} reports a null
        // payload instead of "{}".
        await using var cmd = new NpgsqlCommand($"""
            SELECT {ItemColumns}, j.job_key,
                   CASE WHEN :clear_processed AND j.processing_status = :processed AND j.job_data = jsonb_build_object()
                        THEN NULL ELSE j.job_data::text END,
                   s.result_ref, s.updated_at
            FROM {_table} j LEFT JOIN {_statusTable} s ON s.id = j.id
            WHERE j.id = :id
            """, connection);
        cmd.Parameters.AddWithValue("id", jobId);
        cmd.Parameters.AddWithValue("processed", (short)QueueJobProcessingStatus.Processed);
        cmd.Parameters.AddWithValue("clear_processed", _clearJobDataOnProcessed);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return null;
        // Ordinals 13 to 16 are the extra columns after ItemColumns: job key, payload text, result
        // reference and status update time.
        return new JobAdminDetails(ReadItem(reader), ReadString(reader, 13), ReadString(reader, 14), ReadString(reader, 15), ReadDate(reader, 16));
    }

    public async Task<IReadOnlyList<JobTypeSummary>> GetSummaryAsync(DateTimeOffset since, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // Non-final jobs are always counted; finished and failed jobs only when created after the given time.
        await using var cmd = new NpgsqlCommand($"""
            WITH last_errors AS (
                SELECT DISTINCT ON (j.job_type) j.job_type,
                       COALESCE(j.process_error_message, s.error_message) AS error,
                       CASE WHEN j.process_error_message IS NOT NULL
                            THEN COALESCE(j.modified_at, j.processed_at, j.created_at)
                            ELSE s.updated_at END AS error_at
                FROM {_table} j LEFT JOIN {_statusTable} s ON s.id = j.id
                WHERE COALESCE(j.process_error_message, s.error_message) IS NOT NULL
                ORDER BY j.job_type, error_at DESC, j.id DESC
            )
            SELECT j.job_type, j.processing_status,
                   COUNT(*) FILTER (WHERE j.created_at > :since OR j.processing_status = ANY(:non_final)),
                   MAX(j.processed_at), e.error, e.error_at
            FROM {_table} j LEFT JOIN last_errors e ON e.job_type = j.job_type
            GROUP BY j.job_type, j.processing_status, e.error, e.error_at
            ORDER BY j.job_type, j.processing_status
            """, connection);
        // The time is converted to UTC before it is compared with created_at.
        cmd.Parameters.AddWithValue("since", since.ToUniversalTime());
        cmd.Parameters.AddWithValue("non_final", _nonFinalStatuses);
        var result = new Dictionary<string, JobTypeSummary>(StringComparer.Ordinal);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            // The first row seen for a type creates its summary with every enum state at zero; the
            // error and its time come from last_errors and are the same on every row of that type.
            if (!result.TryGetValue(name, out var existing)) existing = new JobTypeSummary(name, Enum.GetValues<QueueJobProcessingStatus>().ToDictionary(status => status, _ => 0), null, ReadString(reader, 4), ReadDate(reader, 5), Array.Empty<JobScheduleInfo>(), false);
            ((Dictionary<QueueJobProcessingStatus, int>)existing.CountsByStatus)[(QueueJobProcessingStatus)reader.GetInt16(1)] = checked((int)reader.GetInt64(2));
            // Each row carries the latest processed time within one status group, and the summary
            // keeps the latest across groups.
            var processed = ReadDate(reader, 3);
            // A null date never replaces a set one, because the comparison is false: with 10:00
            // held, 12:00 replaces it and NULL keeps 10:00.
            result[name] = existing with { LastProcessedAt = existing.LastProcessedAt is null || processed > existing.LastProcessedAt ? processed : existing.LastProcessedAt };
        }
        return [.. result.Values];
    }

    public async Task<JobRetryResult> RetryAsync(Guid jobId, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Only a job in a retryable state with a real payload is reset to New with a zeroed
        // attempt counter, so it can run again.
        await using (var update = new NpgsqlCommand($"""
            UPDATE {_table}
            SET processing_status = :created, execute_counter = 0, process_error_message = NULL, modified_at = NOW()
            WHERE id = :id AND processing_status = ANY(:retryable)
              AND job_data IS NOT NULL AND job_data NOT IN (jsonb_build_object(), 'null'::jsonb, '""'::jsonb)
            """, connection, transaction))
        {
            update.Parameters.AddWithValue("id", jobId);
            update.Parameters.AddWithValue("created", (short)QueueJobProcessingStatus.New);
            update.Parameters.AddWithValue("retryable", _retryableStatuses);
            // Zero updated rows are told apart by an existence check: a missing job returns
            // NotFound, and one in the wrong state or without payload returns NotRetryable.
            if (await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 0)
            {
                await using var exists = new NpgsqlCommand($"SELECT EXISTS (SELECT 1 FROM {_table} WHERE id = :id)", connection, transaction);
                exists.Parameters.AddWithValue("id", jobId);
                return (bool)(await exists.ExecuteScalarAsync(ct).ConfigureAwait(false))! ? JobRetryResult.NotRetryable : JobRetryResult.NotFound;
            }
        }
        // The status row is reset in the same transaction as the queue row.
        await using (var status = new NpgsqlCommand($"UPDATE {_statusTable} SET status = :queued, stage = NULL, progress = NULL, error_message = NULL, updated_at = NOW() WHERE id = :id", connection, transaction))
        {
            status.Parameters.AddWithValue("id", jobId);
            status.Parameters.AddWithValue("queued", (short)JobStatus.Queued);
            // The affected count is ignored, so a job with no status row is still Accepted.
            await status.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Early returns dispose the transaction without committing, and the update never takes
        // effect.
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        return JobRetryResult.Accepted;
    }

    /// <summary>
    /// Parameter names must match the placeholders built in ListAsync.
    /// </summary>
    private static void AddFilterParameters(NpgsqlCommand cmd, JobAdminQuery query)
    {
        if (query.JobTypes is not null) cmd.Parameters.AddWithValue("job_types", query.JobTypes.ToArray());
        if (query.ProcessingStatuses is not null) cmd.Parameters.AddWithValue("statuses", query.ProcessingStatuses.Select(status => (short)status).ToArray());
        if (query.CompanyId is not null) cmd.Parameters.AddWithValue("company_id", query.CompanyId.Value);
        if (query.CreatedFrom is not null) cmd.Parameters.AddWithValue("created_from", query.CreatedFrom.Value.ToUniversalTime());
        if (query.CreatedTo is not null) cmd.Parameters.AddWithValue("created_to", query.CreatedTo.Value.ToUniversalTime());
    }

    /// <summary>
    /// Nullable columns 3, 5 and 6 are read only when not NULL; id, type, processing status,
    /// attempt count and creation time are read directly.
    /// </summary>
    private static JobAdminItem ReadItem(NpgsqlDataReader reader) => new(reader.GetGuid(0), reader.GetString(1), (QueueJobProcessingStatus)reader.GetInt16(2), reader.IsDBNull(3) ? null : (JobStatus)reader.GetInt16(3), ReadString(reader, 4), reader.IsDBNull(5) ? null : reader.GetInt16(5), reader.IsDBNull(6) ? null : reader.GetGuid(6), ReadString(reader, 7), reader.GetInt32(8), ReadString(reader, 9), reader.GetFieldValue<DateTimeOffset>(10), ReadDate(reader, 11), ReadDate(reader, 12));
    private static string? ReadString(NpgsqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    /// <summary>
    /// Timestamps are read as DateTimeOffset, and NULL becomes a null value.
    /// </summary>
    private static DateTimeOffset? ReadDate(NpgsqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetFieldValue<DateTimeOffset>(ordinal);
}
