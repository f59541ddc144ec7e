namespace ZenriTra.Core.Batch;

// Outcome recorded in the journal for one input.
public enum JournalItemStatus
{
    /// <summary>
    /// Failed still counts as completed for resume, so a failed file is not retried unless its
    /// journal entry is removed.
    /// </summary>
    Done,
    Failed,
}
