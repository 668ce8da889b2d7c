/*
 * Defines the data passed into and read out of the queue store: a new job, a job's stored state, a
 * claimed item, the retention ages used by cleanup and the processing statuses.
 */
namespace Elladex.Queue.Abstractions;

public sealed record NewQueueJob(
    Guid Id,
    string JobType,
    string JobDataJson,
    string? JobKey = null,
    string? PartitionKey = null);

public sealed record QueueJobState(
    Guid Id,
    string JobType,
    string JobDataJson,
    QueueJobProcessingStatus ProcessingStatus,
    int ExecuteCounter);

/// <summary>A claimed job; IsRetry is false only for a job that was New when claimed.</summary>
public sealed record QueueItem(Guid Id, string JobType, string? PartitionKey, bool IsRetry);

/// <summary>
/// The tests backdate created_at, so a job's age is counted from its creation: at a 36-hour TTL, 40
/// hours is removed and 30 hours kept.
/// </summary>
public sealed record QueueRetentionPolicy(
    TimeSpan ProcessedTtl,
    TimeSpan SystemErrorTtl,
    TimeSpan BusinessErrorTtl);

public enum QueueJobProcessingStatus
{
    New = 0,
    /// <summary>
    /// The tests read claimed jobs back as Pending, and ResetStuckJobsAsync returns such jobs to
    /// New.
    /// </summary>
    Pending = 1,
    InProgress = 2,
    Processed = 3,
    BusinessError = 4,
    SystemError = 5,
    Interrupted = 6,
    AttemptLimitExceeded = 7,
    PartiallyProcessed = 8,
    Skipped = 9
}
