namespace Elladex.Queue.Postgres;

public sealed class PostgresQueueOptions
{
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>Schema that holds the queue table, the status table and the migrations table.</summary>
    public string Schema { get; set; } = "queue";

    /// <summary>Name of the queue table.</summary>
    public string Table { get; set; } = "jobs";

    /// <summary>When true, a job's payload is replaced by an empty object once it is processed.</summary>
    public bool ClearJobDataOnProcessed { get; set; }

    /// <summary>When true, the host's start applies pending migrations.</summary>
    public bool MigrateOnStartup { get; set; } = true;
}
