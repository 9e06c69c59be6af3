namespace DesktopClient.Core.Models;

/// <summary>
/// The desktop client's settings, loaded from appsettings.json at start; the pending-DRS fields
/// may then be replaced by the store's config from the server.
/// </summary>
public sealed class DesktopClientSettings
{
    public string? StoreNumber { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string? ApiBearerToken { get; set; }
    public int ApiTimeoutSeconds { get; set; }
    public string? PrimaryDrsPath { get; set; }
    public string? FallbackDrsPath { get; set; }
    public string? DrsOdbcConnectionString { get; set; }
    public bool EnablePendingDrsPublisher { get; set; }
    public int PendingSyncIntervalSeconds { get; set; }
    public int PendingSyncBatchSize { get; set; }
    public int PendingSyncBackoffSeconds { get; set; }
    public int PendingSyncOdbcCommandTimeoutSeconds { get; set; }
    public int PendingSyncRecentWindowDays { get; set; }
    public string? PendingSyncStateFileName { get; set; }
    public List<string>? PendingSyncTableOrderOverride { get; set; }
    public Dictionary<string, int>? PendingSyncTableHistoricalCutoffDaysOverride { get; set; }
    public bool PendingSyncRoverEnabled { get; set; }
    public int? PendingSyncRoverBatchSize { get; set; }
    public Dictionary<string, StoreHoursWindow>? PendingSyncStoreHours { get; set; }
}
