namespace Elladex.Queue.Abstractions;

/// <summary>
/// Storage of the job queue: enqueue, deduplicate, claim, process and clean up jobs.
/// </summary>
public interface IQueueJobStore
{
    Task<bool> ExistsByJobKeyAsync(string jobKey, CancellationToken ct = default);

    Task<IReadOnlyList<string>> FilterNotExistingJobKeysAsync(
        IReadOnlyCollection<string> jobKeys, CancellationToken ct = default);

    Task AddAsync(NewQueueJob job, CancellationToken ct = default);

    Task AddRangeAsync(IReadOnlyCollection<NewQueueJob> jobs, CancellationToken ct = default);

    Task<QueueJobState?> GetAsync(Guid jobId, CancellationToken ct = default);

    Task<IReadOnlyList<QueueItem>> ClaimJobsToProcessAsync(int batchSize, CancellationToken ct = default);

    Task<IQueueJobTransaction> BeginProcessingTransactionAsync(CancellationToken ct = default);

    Task SetProcessingStatusAsync(Guid jobId);

    Task SetAttemptLimitExceededStatusAsync(Guid jobId);

    Task SetPartiallyProcessedStatusAsync(Guid jobId);

    Task SetSkippedStatusAsync(Guid jobId);

    Task SetInterruptedStatusAsync(Guid jobId);

    Task SetProcessedStatusAsync(Guid jobId);

    Task SetBusinessErrorStatusAsync(Guid jobId, string error);

    Task SetSystemErrorStatusAsync(Guid jobId, string error);

    Task IncExecuteCounterAsync(Guid jobId);

    Task ResetStuckJobsAsync(CancellationToken ct = default);

    Task CleanOutdatedAsync(QueueRetentionPolicy policy, CancellationToken ct = default);
}

/// <summary>
/// The processing transaction of a job store; disposing it without a commit rolls it back.
/// </summary>
public interface IQueueJobTransaction : IAsyncDisposable
{
    Task CommitAsync(CancellationToken ct = default);
}
