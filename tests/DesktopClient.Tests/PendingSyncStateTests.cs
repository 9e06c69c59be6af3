/*
 * Tests the checkpoint state that merges shared checkpoints from the server, migrates legacy
 * customer entries and loads from disk. Shared wraps one checkpoint in the state DTO that
 * MergeFromShared takes. The tests read the watermark objects they got from GetOrAdd after each
 * merge, so merges must update those objects in place rather than replace them.
 */
using DesktopClient.PendingDrs;
using RetailAssistant.ViewModels.Api;

namespace DesktopClient.Tests;

public class PendingSyncStateTests
{
    private static readonly DateTime Noon = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    private static PendingSyncCheckpointStateDto Shared(PendingSyncCheckpointDto checkpoint) =>
        new() { Checkpoints = [checkpoint] };

    [Fact]
    public void MergeFromSharedMovesCursorsOnlyForwardAndNeverClearsFlags()
    {
        var state = new PendingSyncState();
        var local = state.GetOrAdd("TOpenHeaders");
        local.LastModifiedUtc = Noon;
        local.LastNaturalKey = "5";
        local.NullPhaseComplete = true;
        local.RoverLastNaturalKey = "3";

        // This remote entry loses on every field. Its LastModifiedUtc is an hour earlier, so
        // neither the time nor the key 9 is taken, and false does not clear NullPhaseComplete. Its
        // rover key 10 is not taken over 3 either, so rover keys are not compared as plain
        // strings, where "10" sorts before "3".
        state.MergeFromShared(Shared(new PendingSyncCheckpointDto
        {
            Table = " TOpenHeaders ", LastModifiedUtc = Noon.AddHours(-1), LastNaturalKey = "9",
            NullPhaseComplete = false, RoverLastNaturalKey = "10",
        }));

        Assert.Equal((Noon, "5", true, "3"), (local.LastModifiedUtc, local.LastNaturalKey, local.NullPhaseComplete, local.RoverLastNaturalKey));

        // The time equals the local one, so the key decides: 6 is past 5 and is taken. Rover key 2
        // is below 3, which is forward for a rover that walks keys downward, so it is taken too,
        // along with RoverComplete.
        state.MergeFromShared(Shared(new PendingSyncCheckpointDto
        {
            Table = "TOpenHeaders", LastModifiedUtc = Noon, LastNaturalKey = "6", RoverLastNaturalKey = "2", RoverComplete = true,
        }));

        Assert.Equal((Noon, "6", "2", true), (local.LastModifiedUtc, local.LastNaturalKey, local.RoverLastNaturalKey, local.RoverComplete));
        // A single entry shows that " TOpenHeaders " was trimmed onto the local key rather than
        // added beside it.
        Assert.Single(state.Watermarks);
    }

    [Fact]
    public void MergeFromSharedTakesAVersionedCustomersCheckpointWholeOnlyWhenNewer()
    {
        var state = new PendingSyncState();
        state.EnsureCustomerV3Checkpoint(new DateOnly(2026, 3, 10));
        var customers = state.Watermarks["Customers"];
        PendingSyncCheckpointDto Remote(long generation, long revision, string? key) => new()
        {
            Table = "Customers", SchemaVersion = 3, Generation = generation, Revision = revision,
            LastModifiedUtc = Noon, LastNaturalKey = key, RoverComplete = true,
        };

        // A schema-3 Customers checkpoint is taken whole when its (Generation, Revision) is newer;
        // here (1, 4) beats the fresh local one.
        state.MergeFromShared(Shared(Remote(1, 4, "105")));
        Assert.Equal(("105", 4L), (customers.LastNaturalKey, customers.Revision));

        // (1, 2) is older than (1, 4), so it is ignored even though its key 999 is larger. This
        // differs from the per-field merge above.
        state.MergeFromShared(Shared(Remote(1, 2, "999")));
        Assert.Equal(("105", 4L), (customers.LastNaturalKey, customers.Revision));

        // A higher generation wins even with revision 0, and its null key overwrites "105". That
        // shows a whole replacement, not forward-only fields.
        state.MergeFromShared(Shared(Remote(2, 0, null)));
        Assert.Equal((null, 2L, 0L), (customers.LastNaturalKey, customers.Generation, customers.Revision));
    }

    [Fact]
    public void EnsureCustomerV3CheckpointReplacesLegacyCustomerEntriesOnce()
    {
        var state = new PendingSyncState();
        state.GetOrAdd("Customers").Generation = 2;
        state.GetOrAdd("Customers::ENT_DATE").Generation = 5;
        state.GetOrAdd("Customers_Rover").RoverComplete = true;
        state.GetOrAdd("TOpenHeaders").LastNaturalKey = "7";

        // The legacy Customers, Customers::ENT_DATE and Customers_Rover entries give way to one
        // schema-3 Customers entry. It ends at generation 6, up from old generations 2 and 5, with
        // the scan day at midnight and the rover restarted; TOpenHeaders is untouched.
        Assert.True(state.EnsureCustomerV3Checkpoint(new DateOnly(2026, 3, 10)));

        Assert.Equal(["Customers", "TOpenHeaders"], state.Watermarks.Keys.Order());
        var customers = state.Watermarks["Customers"];
        Assert.Equal((3, 6L, new DateTime(2026, 3, 10), false), (customers.SchemaVersion, customers.Generation, customers.LastModifiedUtc!.Value, customers.RoverComplete));
        // Already migrated, so a call with a new day changes nothing and returns false.
        Assert.False(state.EnsureCustomerV3Checkpoint(new DateOnly(2026, 3, 11)));

        state.GetOrAdd("Customers::BUY_DATE");
        // A reappearing legacy key triggers the migration again. It removes Customers::BUY_DATE,
        // leaving two entries, and Customers stays at generation 6.
        Assert.True(state.EnsureCustomerV3Checkpoint(new DateOnly(2026, 3, 11)));
        Assert.Equal((1, 6L), (state.Watermarks.Count - 1, state.Watermarks["Customers"].Generation));
    }

    [Fact]
    public void CorruptStateFileLoadsAsEmptyState()
    {
        var settings = new DesktopClientSettings { PendingSyncStateFileName = $"corrupt-{Guid.NewGuid():N}.json" };
        var store = new PendingSyncStateStore(settings);
        // The file goes where StandIns.StateFilePath puts it, which the store must read. Text that
        // is not JSON then loads as empty state rather than failing Load.
        File.WriteAllText(StandIns.StateFilePath(settings), "{ not json");

        Assert.Empty(store.Load().Watermarks);
    }
}
