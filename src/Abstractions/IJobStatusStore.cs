/*
 * Declares the store of caller-visible job status, kept apart from the queue rows and keyed by the
 * same job id. A row starts as Queued, moves to Running and can carry a stage, progress and result
 * reference. It ends in Succeeded, Failed or Cancelled, and the tests check that later calls leave
 * a final status unchanged.
 */
namespace Elladex.Queue.Abstractions;

/// <summary>
/// Durable status of a job as its callers see it: stage, progress, result and outcome.
/// </summary>
public interface IJobStatusStore
{
    Task CreateAsync(Guid jobId, string jobType, string? partitionKey,
        Guid? companyId, Guid? ownerUserId, CancellationToken ct = default);

    Task SetRunningAsync(Guid jobId, CancellationToken ct = default);

    Task SetStageAsync(Guid jobId, string? stage, int? progress, CancellationToken ct = default);

    Task SetResultRefAsync(Guid jobId, string resultRef, CancellationToken ct = default);

    Task SetSucceededAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Per the tests, the error is cut to 2000 characters, and the call has no effect on a job that
    /// is already final.
    /// </summary>
    Task SetFailedAsync(Guid jobId, string error, CancellationToken ct = default);

    /// <summary>
    /// Returns false when the job is already final, as the tests show for a failed one.
    /// </summary>
    Task<bool> SetCancelledAsync(Guid jobId, CancellationToken ct = default);

    Task<JobStatusSnapshot?> GetAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>
    /// Matches type and partition key together and skips finished jobs; returns null when no such
    /// job exists.
    /// </summary>
    Task<JobStatusSnapshot?> GetActiveByPartitionKeyAsync(
        string jobType, string partitionKey, CancellationToken ct = default);

    /// <summary>
    /// Per the tests, deletes only finished statuses last updated longer ago than retention; a
    /// Running row of the same age stays.
    /// </summary>
    Task CleanOutdatedAsync(TimeSpan retention, CancellationToken ct = default);
}

public enum JobStatus
{
    Queued = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    Cancelled = 4
}

public sealed record JobStatusSnapshot(
    Guid Id,
    string JobType,
    JobStatus Status,
    string? Stage,
    int? Progress,
    string? ResultRef,
    string? ErrorMessage,
    Guid? CompanyId,
    Guid? OwnerUserId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
