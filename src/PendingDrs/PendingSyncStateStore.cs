using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RetailAssistant.ViewModels.Api;

namespace DesktopClient.PendingDrs;

/// <summary>
/// Persists PendingSyncState as indented JSON under the user's local application data folder.
/// </summary>
public sealed class PendingSyncStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string statePath;

    public PendingSyncStateStore(DesktopClientSettings settings)
    {
        // A blank configured file name falls back to the default; a non-blank one is trimmed
        // before use.
        var fileName = string.IsNullOrWhiteSpace(settings.PendingSyncStateFileName)
            ? "pending-sync-state.json"
            : settings.PendingSyncStateFileName.Trim();

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RetailAssistant",
            "DesktopClient");
        // Created up front so Save never fails on a missing folder.
        Directory.CreateDirectory(root);

        statePath = Path.Combine(root, fileName);
    }

    /// <summary>
    /// Any read or parse failure yields an empty state, so a corrupt file restarts all checkpoints
    /// from scratch rather than throwing.
    /// </summary>
    public PendingSyncState Load()
    {
        try
        {
            if (!File.Exists(statePath))
            {
                return new PendingSyncState();
            }

            var json = File.ReadAllText(statePath);
            // A JSON literal null deserializes to null, so it is replaced with an empty state too.
            return JsonSerializer.Deserialize<PendingSyncState>(json, JsonOptions) ?? new PendingSyncState();
        }
        catch
        {
            return new PendingSyncState();
        }
    }

    public void Save(PendingSyncState state)
    {
        // Writing to a temp file first and then moving it over the real file means a crash
        // mid-write leaves the previous state intact.
        var tempPath = statePath + ".tmp";
        var json = JsonSerializer.Serialize(state, JsonOptions);
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, statePath, overwrite: true);
    }
}

/// <summary>
/// Per-table upload checkpoints, keyed by table name without regard to case.
/// </summary>
public sealed class PendingSyncState
{
    /// <summary>Current <see cref="PendingTableWatermark.SchemaVersion"/> for the Customers Rover+null-phase checkpoint design.</summary>
    public const int CustomerCheckpointSchemaVersion = 3;

    // Populated in place on load, so a reloaded state keeps the case-insensitive comparer.
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, PendingTableWatermark> Watermarks { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Creates and stores an empty watermark on first use, so the returned object is always the
    /// live entry in Watermarks.
    /// </summary>
    public PendingTableWatermark GetOrAdd(string tableName)
    {
        if (!Watermarks.TryGetValue(tableName, out var wm))
        {
            wm = new PendingTableWatermark();
            Watermarks[tableName] = wm;
        }

        return wm;
    }

    /// <summary>Fold store-visible checkpoints from SignalR initial config into local state.</summary>
    public void MergeFromShared(PendingSyncCheckpointStateDto? checkpointState)
    {
        // A null state, null list or empty list leaves local state unchanged.
        if (checkpointState?.Checkpoints is not { Count: > 0 } checkpoints)
        {
            return;
        }

        foreach (var dto in checkpoints)
        {
            // Entries with no table name are skipped; keys are trimmed so padded names merge into
            // the same entry.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Table))
            {
                continue;
            }

            var key = dto.Table.Trim();
            var local = GetOrAdd(key);
            var remote = new PendingTableWatermark
            {
                SchemaVersion = dto.SchemaVersion,
                Generation = dto.Generation,
                Revision = dto.Revision,
                LastModifiedUtc = dto.LastModifiedUtc,
                LastNaturalKey = dto.LastNaturalKey,
                NullPhaseComplete = dto.NullPhaseComplete == true,
                NullPhaseColumn = dto.NullPhaseColumn,
                RoverLastNaturalKey = dto.RoverLastNaturalKey,
                RoverComplete = dto.RoverComplete == true,
            };

            // Once either side uses the versioned Customers schema, the whole checkpoint is taken
            // or rejected as a unit by generation and revision, instead of merging field by field.
            if (string.Equals(key, PendingSyncTables.Customers, StringComparison.OrdinalIgnoreCase) &&
                (local.SchemaVersion >= CustomerCheckpointSchemaVersion || remote.SchemaVersion >= CustomerCheckpointSchemaVersion))
            {
                if (!IsVersionedCheckpointNewer(remote, local))
                {
                    continue;
                }

                CopyCheckpoint(remote, local);
                continue;
            }

            // Field-by-field merge: the cursor pair moves only forward, and the completion flags
            // and null-phase column are only ever set, never cleared.
            if (IsRemoteNewer(local, remote))
            {
                local.LastModifiedUtc = remote.LastModifiedUtc;
                local.LastNaturalKey = remote.LastNaturalKey;
            }

            if (dto.NullPhaseComplete == true)
            {
                local.NullPhaseComplete = true;
            }

            if (!string.IsNullOrWhiteSpace(dto.NullPhaseColumn) &&
                string.IsNullOrWhiteSpace(local.NullPhaseColumn))
            {
                local.NullPhaseColumn = dto.NullPhaseColumn;
            }

            if (!string.IsNullOrWhiteSpace(dto.RoverLastNaturalKey))
            {
                // The rover cursor counts as further along when it compares lower, so the cursor
                // appears to walk toward smaller keys.
                if (string.IsNullOrWhiteSpace(local.RoverLastNaturalKey) ||
                    IsRoverCursorFurtherAlong(dto.Table, dto.RoverLastNaturalKey, local.RoverLastNaturalKey))
                {
                    local.RoverLastNaturalKey = dto.RoverLastNaturalKey;
                }
            }

            if (dto.RoverComplete == true)
            {
                local.RoverComplete = true;
            }
        }
    }

    /// <summary>
    /// The table part is the text before the first underscore, so a key such as "Customers_Rover"
    /// is compared with the Customers key rules; unknown tables fall back to ordinal string order.
    /// </summary>
    private static bool IsRoverCursorFurtherAlong(string watermarkKey, string remoteCursor, string localCursor)
    {
        var tableName = watermarkKey.Split('_', 2, StringSplitOptions.None)[0];
        if (Enum.TryParse<PendingSourceTable>(tableName, ignoreCase: true, out var table))
        {
            return OdbcPendingDrsSourceReader.CompareNaturalKeys(table, remoteCursor, localCursor) < 0;
        }

        return string.Compare(remoteCursor, localCursor, StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// Sorted by key to give a stable order; false flags and blank strings become null.
    /// </summary>
    public List<PendingSyncCheckpointDto> ToCheckpointDtos()
    {
        return Watermarks
            .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key))
            .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kvp => new PendingSyncCheckpointDto
            {
                Table = kvp.Key,
                SchemaVersion = kvp.Value.SchemaVersion,
                Generation = kvp.Value.Generation,
                Revision = kvp.Value.Revision,
                LastModifiedUtc = kvp.Value.LastModifiedUtc,
                LastNaturalKey = kvp.Value.LastNaturalKey,
                NullPhaseComplete = kvp.Value.NullPhaseComplete ? true : null,
                NullPhaseColumn = string.IsNullOrWhiteSpace(kvp.Value.NullPhaseColumn)
                    ? null
                    : kvp.Value.NullPhaseColumn,
                RoverLastNaturalKey = string.IsNullOrWhiteSpace(kvp.Value.RoverLastNaturalKey)
                    ? null
                    : kvp.Value.RoverLastNaturalKey,
                RoverComplete = kvp.Value.RoverComplete ? true : null,
            })
            .ToList();
    }

    /// <summary>
    /// Returns true when state changed and should be saved. With an existing v3 Customers
    /// checkpoint it only removes legacy "Customers::" and "Customers_Rover" keys. Otherwise it
    /// replaces every Customers-related entry with a fresh v3 checkpoint whose generation exceeds
    /// all of theirs, so it wins over older shared checkpoints in MergeFromShared.
    /// </summary>
    public bool EnsureCustomerV3Checkpoint(DateOnly storeLocalToday)
    {
        var hadV3 = Watermarks.TryGetValue(PendingSyncTables.Customers, out var existing) &&
                    existing.SchemaVersion >= CustomerCheckpointSchemaVersion;
        var legacyKeys = Watermarks.Keys
            .Where(key =>
                !string.Equals(key, PendingSyncTables.Customers, StringComparison.OrdinalIgnoreCase) &&
                (key.StartsWith("Customers::", StringComparison.OrdinalIgnoreCase) ||
                 key.StartsWith("Customers_Rover", StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        if (hadV3)
        {
            foreach (var key in legacyKeys)
            {
                Watermarks.Remove(key);
            }

            return legacyKeys.Length > 0;
        }

        var maxGeneration = Watermarks
            .Where(pair => string.Equals(pair.Key, PendingSyncTables.Customers, StringComparison.OrdinalIgnoreCase) ||
                           pair.Key.StartsWith("Customers::", StringComparison.OrdinalIgnoreCase) ||
                           pair.Key.StartsWith("Customers_Rover", StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Value.Generation)
            .DefaultIfEmpty(0)
            .Max();
        // For example, legacy entries with generations 2 and 5 give a new generation of 6; with no
        // entries the maximum is 0, which gives 1.
        var generation = maxGeneration + 1;

        foreach (var key in Watermarks.Keys
                     .Where(key => string.Equals(key, PendingSyncTables.Customers, StringComparison.OrdinalIgnoreCase) ||
                                   key.StartsWith("Customers::", StringComparison.OrdinalIgnoreCase) ||
                                   key.StartsWith("Customers_Rover", StringComparison.OrdinalIgnoreCase))
                     .ToArray())
        {
            Watermarks.Remove(key);
        }

        Watermarks[PendingSyncTables.Customers] = new PendingTableWatermark
        {
            SchemaVersion = CustomerCheckpointSchemaVersion,
            Generation = Math.Max(1, generation),
            Revision = 0,
            LastModifiedUtc = DateTime.SpecifyKind(storeLocalToday.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc),
            LastNaturalKey = null,
            NullPhaseComplete = false,
            NullPhaseColumn = null,
            RoverLastNaturalKey = null,
            RoverComplete = false,
        };

        return true;
    }

    /// <summary>
    /// Generation decides first; revision breaks ties only within the same generation. Equal pairs
    /// are not newer, so a repeated merge is a no-op.
    /// </summary>
    private static bool IsVersionedCheckpointNewer(PendingTableWatermark candidate, PendingTableWatermark current)
    {
        if (candidate.Generation != current.Generation)
        {
            return candidate.Generation > current.Generation;
        }

        return candidate.Revision > current.Revision;
    }

    private static void CopyCheckpoint(PendingTableWatermark source, PendingTableWatermark destination)
    {
        destination.SchemaVersion = source.SchemaVersion;
        destination.Generation = source.Generation;
        destination.Revision = source.Revision;
        destination.LastModifiedUtc = source.LastModifiedUtc;
        destination.LastNaturalKey = source.LastNaturalKey;
        destination.NullPhaseComplete = source.NullPhaseComplete;
        destination.NullPhaseColumn = source.NullPhaseColumn;
        destination.RoverLastNaturalKey = source.RoverLastNaturalKey;
        destination.RoverComplete = source.RoverComplete;
    }

    /// <summary>True when remote cursor is strictly later in (LastModifiedUtc, LastNaturalKey) order.</summary>
    private static bool IsRemoteNewer(PendingTableWatermark local, PendingTableWatermark remote)
    {
        // A watermark with no timestamp loses to any remote that has a timestamp or a key, and a
        // remote with no timestamp never replaces a local one that has it.
        var localMod = local.LastModifiedUtc?.ToUniversalTime();
        var remoteMod = remote.LastModifiedUtc?.ToUniversalTime();

        if (localMod is null)
        {
            return remoteMod is not null || !string.IsNullOrWhiteSpace(remote.LastNaturalKey);
        }

        if (remoteMod is null)
        {
            return false;
        }

        var modCompare = DateTime.Compare(remoteMod.Value, localMod.Value);
        if (modCompare > 0)
        {
            return true;
        }

        if (modCompare < 0)
        {
            return false;
        }

        // With equal timestamps, the natural key decides by ordinal comparison, with blank keys
        // treated as empty.
        var localKey = string.IsNullOrWhiteSpace(local.LastNaturalKey) ? string.Empty : local.LastNaturalKey;
        var remoteKey = string.IsNullOrWhiteSpace(remote.LastNaturalKey) ? string.Empty : remote.LastNaturalKey;
        return string.Compare(remoteKey, localKey, StringComparison.Ordinal) > 0;
    }
}

public sealed class PendingTableWatermark
{
    /// <summary>3 = generation/revision checkpoints + null-phase.</summary>
    public int SchemaVersion { get; set; }
    public long Generation { get; set; }
    public long Revision { get; set; }
    public DateTime? LastModifiedUtc { get; set; }
    public string? LastNaturalKey { get; set; }
    public bool NullPhaseComplete { get; set; }
    public string? NullPhaseColumn { get; set; }
    public string? RoverLastNaturalKey { get; set; }
    public bool RoverComplete { get; set; }
}
