using System.Text.Json.Serialization;

namespace DesktopClient.PendingDrs;

/// <summary>Subset of GET /api/admin/store-client-config for the desktop pending-DRS publisher.</summary>
public sealed class StoreClientConfigResponse
{
    /// <summary>
    /// Every property is nullable, so a field missing from the response deserializes to null and
    /// can be told apart from an explicit false or zero.
    /// </summary>
    [JsonPropertyName("enablePendingDrsPublisher")]
    public bool? EnablePendingDrsPublisher { get; set; }

    [JsonPropertyName("pendingSyncIntervalSeconds")]
    public int? PendingSyncIntervalSeconds { get; set; }

    [JsonPropertyName("pendingSyncBatchSize")]
    public int? PendingSyncBatchSize { get; set; }

    [JsonPropertyName("pendingSyncBackoffSeconds")]
    public int? PendingSyncBackoffSeconds { get; set; }

    /// <summary>
    /// Table names arrive as plain strings, and nothing in this class checks them against known
    /// tables or removes duplicates.
    /// </summary>
    [JsonPropertyName("pendingSyncTableOrder")]
    public List<string>? PendingSyncTableOrder { get; set; }

    /// <summary>
    /// Keys are table names mapped to a day count; a table with no entry has no cutoff set here.
    /// </summary>
    [JsonPropertyName("pendingSyncTableHistoricalCutoffDays")]
    public Dictionary<string, int>? PendingSyncTableHistoricalCutoffDays { get; set; }

    [JsonPropertyName("enablePosPrintQueueClient")]
    public bool? EnablePosPrintQueueClient { get; set; }

    [JsonPropertyName("posPrintQueuePollIntervalSeconds")]
    public int? PosPrintQueuePollIntervalSeconds { get; set; }

    /// <summary>
    /// Null or empty printer names pass through unchanged, so whatever reads them must handle the
    /// missing case.
    /// </summary>
    [JsonPropertyName("receiptPrinterName")]
    public string? ReceiptPrinterName { get; set; }

    [JsonPropertyName("zebraPrinterName")]
    public string? ZebraPrinterName { get; set; }

    [JsonPropertyName("enableZebraPhysicalOutput")]
    public bool? EnableZebraPhysicalOutput { get; set; }

    [JsonPropertyName("pendingSyncRoverEnabled")]
    public bool? PendingSyncRoverEnabled { get; set; }

    [JsonPropertyName("pendingSyncRoverBatchSize")]
    public int? PendingSyncRoverBatchSize { get; set; }

    /// <summary>Optional per-store extract window: extracts only run when current local time is within [startHour, endHour).</summary>
    [JsonPropertyName("pendingSyncStoreHours")]
    public Dictionary<string, StoreHoursWindow>? PendingSyncStoreHours { get; set; }

    /// <summary>Max allowed file size in bytes (tier-based). When null, no file size limit is applied.</summary>
    [JsonPropertyName("maxUploadFileSizeBytes")]
    public long? MaxUploadFileSizeBytes { get; set; }
}
