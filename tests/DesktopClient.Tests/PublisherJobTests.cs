using System.Net;
using System.Net.Sockets;
using DesktopClient.FileSync;
using DesktopClient.PendingDrs;
using static DesktopClient.Tests.StandIns;

namespace DesktopClient.Tests;

/// <summary>The publisher's jobs, run as the start runs them, against the stand-ins.</summary>
public class PublisherJobTests
{
    [Fact]
    public async Task ImportPublishesEveryTableWithEnrichedDetailsAndASecondImportNoHistoricalRow()
    {
        var settings = Settings("import");

        var lines = await ImportAsync(settings);

        // The counts depend on the sample data, so only the shape of the summary line is checked.
        Assert.Matches(@"^Import complete: \d+ row\(s\) pushed across \d+ pass\(es\)\.$", lines[^1]);
        var firstImport = Batches(settings.StoreNumber);
        // Every PendingSourceTable name appears, so a full import skips no table.
        Assert.Equal(Enum.GetNames<PendingSourceTable>().Order(), firstImport.Select(TableOf).Distinct().Order());
        var details = Rows(firstImport.Where(batch => TableOf(batch) == "TOpenDetails")).ToList();
        // At least one detail row must reach the upload with both the size and brand descriptions
        // filled in.
        Assert.Contains(details, row => (string?)row["sizeDescription"] == "Small" && (string?)row["brandDescription"] == "House Brand");

        await ImportAsync(settings);

        // Only Customers batches may follow the first import, so every other table's checkpoint
        // must hold across runs. Assert.All also passes if nothing new was sent.
        Assert.All(Batches(settings.StoreNumber).Skip(firstImport.Count), batch => Assert.Equal("Customers", TableOf(batch)));
    }

    [Fact]
    public async Task ImportOfOneRowPerBatchReachesEveryRowOfEachSweepPhase()
    {
        var settings = Settings("paging");
        // One row per read forces a cursor step per row, so each step must move past exactly one
        // key without skipping or repeating.
        settings.PendingSyncBatchSize = 1;
        settings.PendingSyncTableOrderOverride = ["TOpenDetails", "SecUsers", "Categories"];

        await ImportAsync(settings);

        List<string> Keys(string table, params string[] columns) =>
            Rows(Batches(settings.StoreNumber).Where(batch => TableOf(batch) == table))
                .Select(row => string.Join("|", columns.Select(column => row[column]!.ToString())))
                .Order(StringComparer.Ordinal)
                .ToList();
        // Null-dated rows of a composite key, rows 9 and 10 at one modified time, and a table
        // without a modified column.
        Assert.Equal(["1|1", "1|2", "3|1", "4|1", "4|2"], Keys("TOpenDetails", "transID", "lineSequence"));
        // Ordinal order puts "10" before "2". Rows 9 and 10 both appear, so rows sharing a
        // modified time are told apart by key, and neither is lost at a batch edge.
        Assert.Equal(["1", "10", "2", "3", "9"], Keys("SecUsers", "userID"));
        Assert.Equal(["C1", "C2", "C3"], Keys("Categories", "catCode"));
    }

    [Fact]
    public async Task PublisherLoopReportsPublishedRowsOnItsFirstCycle()
    {
        // The loop's first cycle must publish, and that line must be the only status line before
        // the stop.
        var lines = await RunUntilAsync(Settings("loop"), "Pending DRS sync published");

        Assert.Matches(@"^Pending DRS sync published \d+ row\(s\)\.$", Assert.Single(lines));
    }

    [Fact]
    public async Task ServerTableOrderAppliedAtStartPublishesOnlyThatTable()
    {
        var settings = Settings("store-config", storeNumber: "1002");

        // Store 1002's server config names Categories alone. ApplyStoreConfigAsync writes it into
        // the settings, so the import that follows publishes only that table.
        await Program.ApplyStoreConfigAsync(settings, CancellationToken.None);
        await ImportAsync(settings);

        Assert.Equal(["Categories"], settings.PendingSyncTableOrderOverride);
        var batches = Batches("1002");
        Assert.NotEmpty(batches);
        Assert.All(batches, batch => Assert.Equal("Categories", TableOf(batch)));
    }

    [Fact]
    public async Task WithoutStoreConfigTheSettingsStayAsTheyWere()
    {
        // Store config can be missing in three ways: no bearer token, a store the server does not
        // know, and a server that accepts the connection but never replies. In each case
        // ApplyStoreConfigAsync must return normally and leave the loaded values, such as an
        // enabled publisher and a batch size of 500.
        var noToken = Settings("no-token", storeNumber: "1003");
        noToken.ApiBearerToken = null;
        var unknownStore = Settings("unknown-store");
        // A server that takes the request and never answers runs into the HTTP timeout.
        var silentServer = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for the
        // URL.
        silentServer.Start();
        var timedOut = Settings("timed-out", storeNumber: "1003");
        timedOut.BaseUrl = $"http://127.0.0.1:{((IPEndPoint)silentServer.LocalEndpoint).Port}/";

        await Program.ApplyStoreConfigAsync(noToken, CancellationToken.None);
        await Program.ApplyStoreConfigAsync(unknownStore, CancellationToken.None);
        await Program.ApplyStoreConfigAsync(timedOut, CancellationToken.None);
        // The listener is stopped only after all three calls return, so the silent server stays
        // open until the timeout.
        silentServer.Stop();

        Assert.True(noToken.EnablePendingDrsPublisher);
        Assert.True(unknownStore.EnablePendingDrsPublisher);
        Assert.Equal(500, unknownStore.PendingSyncBatchSize);
        Assert.True(timedOut.EnablePendingDrsPublisher);
    }

    [Fact]
    public async Task ClientIsFollowerWhileAnotherClientHoldsTheStoreLease()
    {
        var settings = Settings("follower");
        using var http = new HttpClient { BaseAddress = new Uri(settings.BaseUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", settings.ApiBearerToken);
        // A second lease client for the same store, under another client name, takes the lease
        // first and must be told it is leader. The publisher then finds the lease held and reports
        // follower.
        var otherPc = new FileUploadLeaseClient(http, new LeaseClientIdentity(settings.StoreNumber!, "other-pc"));
        Assert.True((await otherPc.AcquireAsync(CancellationToken.None))!.IsLeader);

        var lines = await RunUntilAsync(settings, "Pending DRS sync follower");

        Assert.Equal(["Pending DRS sync follower: another client holds lease."], lines);
    }

    [Fact]
    public async Task SecondPcWithEmptyLocalStateResumesFromSharedCheckpoints()
    {
        var firstPc = Settings("resume");
        await ImportAsync(firstPc);
        var sentByFirstPc = Batches(firstPc.StoreNumber).Count;
        // The same store number with a fresh state file, so the second PC starts with empty local
        // state and has only the server's shared checkpoints.
        var secondPc = Settings("resume", storeNumber: firstPc.StoreNumber);

        await ImportAsync(secondPc);

        Assert.All(Batches(firstPc.StoreNumber).Skip(sentByFirstPc), batch => Assert.Equal("Customers", TableOf(batch)));
        // The second PC sent only Customers, and its own file now records the TOpenHeaders null
        // phase as complete, taken from the shared checkpoint.
        Assert.True(new PendingSyncStateStore(secondPc).Load().Watermarks["TOpenHeaders"].NullPhaseComplete);
    }

    [Fact]
    public async Task CustomersEnteredOrBoughtTodayArePublishedAndTheCheckpointHoldsTheScanDay()
    {
        var settings = Settings("customers");
        settings.PendingSyncTableOrderOverride = ["Customers"];

        await ImportAsync(settings);

        var codes = Rows(Batches(settings.StoreNumber)).Select(row => (string)row["code"]!).Distinct().Order();
        // The customer import sends customers 101, 102 and 103, each once after Distinct.
        Assert.Equal(["101", "102", "103"], codes);
        var checkpoint = new PendingSyncStateStore(settings).Load().Watermarks["Customers"];
        // The checkpoint time holds the scan day at midnight, compared against DateTime.Today.
        Assert.Equal(DateTime.Today, checkpoint.LastModifiedUtc);
    }

    [Fact]
    public async Task RoverWalksEveryTableToCompleteWhenEveryDayIsClosed()
    {
        var settings = Settings("rover");
        settings.PendingSyncRoverEnabled = true;
        settings.PendingSyncRoverBatchSize = 2;
        // With an empty store-hours map every day counts as closed, as the store-hours test shows,
        // and a rover batch size of 2 makes the rover page through each table.
        settings.PendingSyncStoreHours = [];

        await ImportAsync(settings);

        var watermarks = new PendingSyncStateStore(settings).Load().Watermarks;
        var roverKeys = watermarks.Keys.Where(key => key.EndsWith("_RoverV2", StringComparison.Ordinal)).ToList();
        Assert.Equal(9 + 2 * 9, roverKeys.Count);
        Assert.All(roverKeys, key => Assert.True(watermarks[key].RoverComplete, key));
        // Customers keeps its rover flag on its own checkpoint rather than under a _RoverV2 key.
        Assert.True(watermarks["Customers"].RoverComplete);
        // The historical sweep and the rover each send all three sample adjustments.
        Assert.Equal(6, Rows(Batches(settings.StoreNumber).Where(batch => TableOf(batch) == "InvAdjustments")).Count());
    }

    [Fact]
    public async Task RecentPassPublishesTheWindowsRowsNewestFirst()
    {
        var settings = Settings("recent");
        settings.PendingSyncRecentWindowDays = 3;
        // A three-day recent window, on TOpenHeaders only.
        settings.PendingSyncTableOrderOverride = ["TOpenHeaders"];

        await RunUntilAsync(settings, "Pending DRS sync published");

        var recentPass = Batches(settings.StoreNumber).Take(2)
            .Select(batch => string.Join(",", Rows([batch]).Select(row => (int)row["transID"]!)));
        // The first two batches are the recent pass, newest first: headers 5 and 4, then 3.
        Assert.Equal(["5,4", "3"], recentPass);
        // An import on the same state afterwards still runs to completion.
        Assert.StartsWith("Import complete:", (await ImportAsync(settings))[^1]);
    }
}
