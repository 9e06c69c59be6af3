using System.Text.Json;
using DesktopClient.PendingDrs;

namespace DesktopClient;

/// <summary>
/// The start: loads appsettings.json, applies the store's config from the server and runs the
/// pending-DRS publisher until Ctrl+C, or with the argument <c>import</c> the one-time backlog
/// import.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var settings = LoadSettings();
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        var orchestrator = new PendingDrsPublishOrchestrator(
            settings,
            status => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {status}"));
        try
        {
            if (args.Length > 0 && string.Equals(args[0], "import", StringComparison.OrdinalIgnoreCase))
            {
                await ApplyStoreConfigAsync(settings, cancellation.Token);
                await orchestrator.RunImportAsync(cancellation.Token);
                return 0;
            }

            // RunAsync returns only after its wait when the publisher is disabled or unconfigured;
            // the store config is fetched again before each restart, so a server-side change is seen.
            while (!cancellation.IsCancellationRequested)
            {
                await ApplyStoreConfigAsync(settings, cancellation.Token);
                await orchestrator.RunAsync(cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }

        return 0;
    }

    internal static DesktopClientSettings LoadSettings() =>
        JsonSerializer.Deserialize<DesktopClientSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))
        ?? new DesktopClientSettings();

    /// <summary>
    /// Fetches the store config and applies every field the server sets to the setting it governs.
    /// No config (no token, no store number, HTTP error) keeps the current values.
    /// </summary>
    internal static async Task ApplyStoreConfigAsync(DesktopClientSettings settings, CancellationToken cancellationToken)
    {
        var config = await new StoreConfigApiClient(settings).FetchAsync(cancellationToken);
        if (config is null)
        {
            return;
        }

        settings.EnablePendingDrsPublisher = config.EnablePendingDrsPublisher ?? settings.EnablePendingDrsPublisher;
        settings.PendingSyncIntervalSeconds = config.PendingSyncIntervalSeconds ?? settings.PendingSyncIntervalSeconds;
        settings.PendingSyncBatchSize = config.PendingSyncBatchSize ?? settings.PendingSyncBatchSize;
        settings.PendingSyncBackoffSeconds = config.PendingSyncBackoffSeconds ?? settings.PendingSyncBackoffSeconds;
        settings.PendingSyncTableOrderOverride = config.PendingSyncTableOrder ?? settings.PendingSyncTableOrderOverride;
        settings.PendingSyncTableHistoricalCutoffDaysOverride =
            config.PendingSyncTableHistoricalCutoffDays ?? settings.PendingSyncTableHistoricalCutoffDaysOverride;
        settings.PendingSyncRoverEnabled = config.PendingSyncRoverEnabled ?? settings.PendingSyncRoverEnabled;
        settings.PendingSyncRoverBatchSize = config.PendingSyncRoverBatchSize ?? settings.PendingSyncRoverBatchSize;
        settings.PendingSyncStoreHours = config.PendingSyncStoreHours ?? settings.PendingSyncStoreHours;
    }
}
