/*
 * Declares the reads the publisher uses to pull rows from the store's DRS database. There are two
 * customer reads, one by scan date with a code cursor and one by rover cursor. Three per-table
 * reads are driven by a watermark, by a recent window of days, or by a rover cursor. Each read
 * takes a row limit and a cancellation token, and each returns a PendingSourceBatch.
 */
namespace DesktopClient.PendingDrs;

/// <summary>Reads pending rows from the store's DRS database for the publisher.</summary>
public interface IPendingDrsSourceReader
{
    Task<PendingSourceBatch> ReadCustomerActivityBatchAsync(
        DateOnly scanDate,
        string? afterCode,
        int maxRows,
        CancellationToken cancellationToken);

    Task<PendingSourceBatch> ReadCustomerRoverBatchAsync(
        string? roverCursor,
        int maxRows,
        CancellationToken cancellationToken);

    /// <summary>
    /// preferredModifiedColumn is optional, so callers that don't need it can leave it out.
    /// </summary>
    Task<PendingSourceBatch> ReadBatchAsync(
        PendingSourceTable table,
        PendingTableWatermark watermark,
        int maxRows,
        int registerNumber,
        CancellationToken cancellationToken,
        string? preferredModifiedColumn = null);

    Task<PendingSourceBatch> ReadRecentBatchAsync(
        PendingSourceTable table,
        int maxRows,
        int recentWindowDays,
        int registerNumber,
        CancellationToken cancellationToken);

    Task<PendingSourceBatch> ReadRoverBatchAsync(
        PendingSourceTable table,
        string? roverCursor,
        int maxRows,
        int registerNumber,
        CancellationToken cancellationToken);
}
