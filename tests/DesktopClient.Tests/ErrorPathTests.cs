/*
 * Tests how the publisher behaves when it cannot or must not run: a disabled or unconfigured
 * publisher, a server that refuses the store, an unreachable API, and a table-order override with
 * bad names. Each test gets its settings from StandIns.Settings, which gives it a fresh store
 * number and state file. It then drives either the one-shot import or the loop up to a chosen
 * status line, and compares the exact lines reported.
 */
using DesktopClient.PendingDrs;
using RetailAssistant.ViewModels.Api;
using static DesktopClient.Tests.StandIns;

namespace DesktopClient.Tests;

public class ErrorPathTests
{
    [Fact]
    public async Task DisabledOrUnconfiguredPublisherDoesNotRun()
    {
        var disabled = Settings("disabled");
        disabled.EnablePendingDrsPublisher = false;
        var unconfigured = Settings("unconfigured");
        // A connection string made only of a space counts as not configured, so the check must
        // look past whitespace as well as null or empty.
        unconfigured.DrsOdbcConnectionString = " ";

        Assert.Equal(["Pending DRS sync disabled in configuration."], await RunUntilAsync(disabled, "Pending DRS sync disabled"));
        Assert.Equal(["Import skipped: pending DRS publisher is disabled."], await ImportAsync(disabled));
        Assert.Equal(
            ["Pending DRS sync waiting: DrsOdbcConnectionString is not configured."],
            await RunUntilAsync(unconfigured, "Pending DRS sync waiting"));
        Assert.Equal(["Import skipped: DrsOdbcConnectionString is not configured."], await ImportAsync(unconfigured));
    }

    [Fact]
    public async Task ServerThatRefusesTheStoreStopsTheImport()
    {
        var lines = await ImportAsync(Settings("forbidden", storeNumber: "1003"));

        Assert.Contains("Pending DRS sync disabled on server (403). Backing off.", lines);
        Assert.Equal("Import stopped: server returned 403.", lines[^1]);
    }

    [Fact]
    public async Task UnreachableApiLeavesTheLeaseUnavailableAndDefersPublishes()
    {
        var settings = Settings("unreachable");
        // Nothing is expected to listen on loopback port 1. The lease check, a publish, and
        // checkpoint get and save must each fail softly: a waiting line, a deferred transient
        // result, null, and false, with nothing thrown.
        settings.BaseUrl = "http://127.0.0.1:1/";
        var api = new PendingDrsApiClient(settings);

        var lines = await RunUntilAsync(settings, "Pending DRS sync waiting");
        var publish = await api.PublishCategoriesAsync(new DateOnly(2026, 3, 10), [new PendingCategoryDto { CatCode = "C1" }], "batch", CancellationToken.None);

        Assert.Equal(["Pending DRS sync waiting: lease API unavailable."], lines);
        Assert.Equal((false, true), (publish.IsSuccess, publish.IsDeferredTransient));
        Assert.Null(await api.GetCheckpointStateAsync(CancellationToken.None));
        Assert.False(await api.SaveCheckpointStateAsync([], CancellationToken.None));
    }

    [Fact]
    public async Task TableOrderOverrideDropsUnknownAndRepeatedNames()
    {
        var mixed = Settings("override");
        // Only Categories is known. Lowercase "categories" does not parse, because names match
        // with exact case, and the repeats collapse. So the table is read once.
        mixed.PendingSyncTableOrderOverride = ["Bogus", "Categories", "categories", "Categories"];
        var unknownOnly = Settings("override-unknown");
        unknownOnly.PendingSyncTableOrderOverride = ["Bogus"];

        await ImportAsync(mixed);
        var lines = await ImportAsync(unknownOnly);

        Assert.Equal(["Categories"], Batches(mixed.StoreNumber).Select(TableOf).Distinct());
        // Three rows means one read of the sample Categories rows C1, C2 and C3, as the paging
        // test lists them.
        Assert.Equal(3, Rows(Batches(mixed.StoreNumber)).Count());
        // An override with no known names still ends the import as complete, with zero rows in one
        // pass.
        Assert.Equal(
            ["Pending DRS sync waiting: server override has no known tables.", "Import complete: 0 row(s) pushed across 1 pass(es)."],
            lines);
    }
}
