using System.Text.Json.Nodes;
using DesktopClient.PendingDrs;

namespace DesktopClient.Tests;

/// <summary>
/// Runs the program's publisher against the stand-ins that stubs/start.sh starts. Each caller gets
/// its own store number and state file, so tests share no lease, checkpoint or local state.
/// </summary>
internal static class StandIns
{
    private static readonly string RepoRoot = FindRepoRoot();

    public static DesktopClientSettings Settings(string name, string? storeNumber = null)
    {
        var settings = Program.LoadSettings();
        settings.StoreNumber = storeNumber ?? $"{name}-{Guid.NewGuid():N}";
        settings.PendingSyncStateFileName = $"{name}-{Guid.NewGuid():N}.json";
        return settings;
    }

    public static async Task<List<string>> ImportAsync(DesktopClientSettings settings)
    {
        var lines = new List<string>();
        // The import's token is cancelled after two minutes.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        await new PendingDrsPublishOrchestrator(settings, lines.Add).RunImportAsync(timeout.Token);
        return lines;
    }

    /// <summary>Runs the publisher loop until a status line starts with <paramref name="stopAt"/>.</summary>
    public static async Task<List<string>> RunUntilAsync(DesktopClientSettings settings, string stopAt)
    {
        var lines = new List<string>();
        using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        var orchestrator = new PendingDrsPublishOrchestrator(settings, line =>
        {
            lines.Add(line);
            if (line.StartsWith(stopAt, StringComparison.Ordinal))
            {
                // Cancelling from inside the status callback stops the loop right after the wanted
                // line. The loop must therefore end in OperationCanceledException, and the
                // last-line check tells this stop apart from the one-minute timeout.
                stop.Cancel();
            }
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => orchestrator.RunAsync(stop.Token));
        Assert.StartsWith(stopAt, lines[^1]);
        return lines;
    }

    /// <summary>The batches the API stand-in accepted for a store, oldest first.</summary>
    public static List<JsonObject> Batches(string? storeNumber)
    {
        var path = Path.Combine(RepoRoot, "stubs", ".run", "api", storeNumber + ".jsonl");
        // A store that sent nothing has no log file, which reads as an empty list.
        return File.Exists(path)
            ? File.ReadAllLines(path).Select(line => JsonNode.Parse(line)!.AsObject()).ToList()
            : [];
    }

    public static string TableOf(JsonObject batch) => (string)batch["table"]!;

    public static IEnumerable<JsonNode> Rows(IEnumerable<JsonObject> batches) =>
        batches.SelectMany(batch => batch["rows"]!.AsArray()).Select(row => row!);

    /// <summary>
    /// The corrupt-file test writes here and expects the state store to load it, so this path must
    /// match where the store keeps its file.
    /// </summary>
    public static string StateFilePath(DesktopClientSettings settings) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RetailAssistant",
        "DesktopClient",
        settings.PendingSyncStateFileName!);

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "DesktopClient.sln")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }
}
