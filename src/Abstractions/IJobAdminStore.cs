/*
 * Declares the admin read and retry operations and the records they return, which join a job's
 * queue row with its status row. ListAsync filters with a JobAdminQuery and returns one page plus
 * the total match count. GetAsync wraps one item with its key, payload, result reference and
 * status time. GetSummaryAsync groups jobs by type, and RetryAsync reports its outcome as a
 * JobRetryResult.
 */
namespace Elladex.Queue.Abstractions;

/// <summary>
/// Admin queries over the queue and its status table.
/// </summary>
public interface IJobAdminStore
{
    /// <summary>
    /// The tests expect newest first, and Total counts every match across pages: page 2 at size 1
    /// over two report jobs returns the older one while Total is 2.
    /// </summary>
    Task<JobAdminPage> ListAsync(JobAdminQuery query, CancellationToken ct = default);

    /// <summary>
    /// Returns null for an unknown id. Per the tests, JobDataJson reads as null here once the job
    /// is processed with ClearJobDataOnProcessed set.
    /// </summary>
    Task<JobAdminDetails?> GetAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Per the tests, jobs created before since are counted only while not in a final status, and
    /// summaries come sorted by job type.
    /// </summary>
    Task<IReadOnlyList<JobTypeSummary>> GetSummaryAsync(DateTimeOffset since, CancellationToken ct = default);

    /// <summary>
    /// In the tests, a failed job returns to New with ExecuteCounter 0, no error and status Queued;
    /// a processed job gives NotRetryable.
    /// </summary>
    Task<JobRetryResult> RetryAsync(Guid jobId, CancellationToken ct = default);
}

/// <summary>A null filter is not applied; an empty list matches nothing.</summary>
public sealed record JobAdminQuery
{
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 50;
    public IReadOnlyCollection<string>? JobTypes { get; init; }
    public IReadOnlyCollection<QueueJobProcessingStatus>? ProcessingStatuses { get; init; }
    /// <summary>
    /// The tests set the company only through the status store, and this filter finds the job by
    /// it.
    /// </summary>
    public Guid? CompanyId { get; init; }
    public DateTimeOffset? CreatedFrom { get; init; }
    public DateTimeOffset? CreatedTo { get; init; }
}

public sealed record JobAdminPage(int Total, IReadOnlyList<JobAdminItem> Items);

public sealed record JobAdminItem(
    Guid Id,
    string JobType,
    QueueJobProcessingStatus ProcessingStatus,
    JobStatus? Status,
    string? Stage,
    int? Progress,
    Guid? CompanyId,
    string? PartitionKey,
    int ExecuteCounter,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ModifiedAt,
    DateTimeOffset? ProcessedAt);

public sealed record JobAdminDetails(
    JobAdminItem Item,
    string? JobKey,
    string? JobDataJson,
    string? ResultRef,
    DateTimeOffset? StatusUpdatedAt);

public sealed record JobTypeSummary(
    string JobType,
    IReadOnlyDictionary<QueueJobProcessingStatus, int> CountsByStatus,
    DateTimeOffset? LastProcessedAt,
    string? LastError,
    DateTimeOffset? LastErrorAt,
    IReadOnlyList<JobScheduleInfo> Schedules,
    bool IsPaused);

public sealed record JobScheduleInfo;

public enum JobRetryResult
{
    Accepted,
    NotRetryable,
    NotFound
}
