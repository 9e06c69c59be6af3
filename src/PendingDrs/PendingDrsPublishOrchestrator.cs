/*
 * Publishes rows from the local DRS source to the server in repeated cycles while this client
 * holds a shared lease. Per-table cursors live in a PendingSyncState that is saved locally and
 * mirrored to the server as shared checkpoints. RunAsync and RunImportAsync both acquire the lease
 * and load the shared checkpoints on becoming leader. Both then call PublishAllTablesOnceAsync,
 * which runs a customer activity pass, an optional recent-window republish, a historical sweep per
 * table and register, and, outside store hours, a rover backfill. Every pass reads batches through
 * the source reader, groups rows by business date and sends each group through
 * PublishTableGroupAsync, and a negative count means a deferred or 403 response that makes the
 * caller back off.
 */
using DesktopClient.FileSync;
using DesktopClient.Services;
using RetailAssistant.ViewModels.Api;

namespace DesktopClient.PendingDrs;

/// <summary>
/// The readonly fields are built once in the constructor; cursor state lives in the
/// PendingSyncState that RunAsync or RunImportAsync loads once and passes down by reference, so
/// every pass mutates the same watermark objects.
/// </summary>
public sealed class PendingDrsPublishOrchestrator
{
    /// <summary>
    /// Built-in order used when the settings carry no override. The historical sweep and the rover
    /// walk tables in this order, and the customer activity pass runs ahead of the rest whenever
    /// Customers is present.
    /// </summary>
    private static readonly PendingSourceTable[] DefaultTablesInOrder =
    [
        PendingSourceTable.TOpenHeaders,
        PendingSourceTable.TOpenDetails,
        PendingSourceTable.TOpenTenders,
        PendingSourceTable.TrxSalesHead,
        PendingSourceTable.TrxSalesDet,
        PendingSourceTable.SecUsers,
        PendingSourceTable.SalesPersonHistory,
        PendingSourceTable.StoreCredits,
        PendingSourceTable.Customers,
        PendingSourceTable.Categories,
        PendingSourceTable.SubCategories,
        PendingSourceTable.InvAdjustments,
    ];

    /// <summary>
    /// Per-table register fan-out marker: the sales-history tables are read as one stream per register.
    /// A single (BusDate, Number) cursor across all registers would skip rows of one register the moment the
    /// cursor advanced past them while pumping another register's data. Splitting per register gives each
    /// stream its own cursor and its own watermark key, so each register's sequence is preserved end-to-end
    /// without cross-register interference.
    /// </summary>
    private static bool IsMultiRegisterTable(PendingSourceTable table) =>
        table is PendingSourceTable.TrxSalesHead or PendingSourceTable.TrxSalesDet;

    /// <summary>
    /// Appended to rover watermark keys so a rover cursor such as TrxSalesHead_Reg2_RoverV2 is
    /// stored apart from the sweep watermark TrxSalesHead_Reg2 for the same stream; Customers is
    /// the exception and keeps its rover cursor on the plain Customers entry.
    /// </summary>
    private const string RoverCheckpointSuffix = "RoverV2";
    /// <summary>
    /// Upper bound of the register loops. Multi-register tables are read for registers 1 through 9
    /// in each stage, with one reader call per register even when a register has no rows.
    /// </summary>
    private const int MaxRegisterCount = 9;
    private readonly DesktopClientSettings settings;
    /// <summary>
    /// Receives the one-line status text for each wait, idle, publish, pause and error outcome.
    /// </summary>
    private readonly Action<string> statusSink;
    /// <summary>
    /// Local persistence for cursor state; it is written before each shared checkpoint save, so
    /// local progress survives a failed shared save.
    /// </summary>
    private readonly PendingSyncStateStore stateStore;
    private readonly IPendingDrsSourceReader sourceReader;
    private readonly PendingDrsApiClient apiClient;
    /// <summary>
    /// Dedicated HttpClient for lease calls only, kept as a field so it lives as long as the
    /// orchestrator; publish and checkpoint calls go through apiClient instead.
    /// </summary>
    private readonly HttpClient leaseHttpClient;
    private readonly FileUploadLeaseClient leaseClient;

    /// <summary>
    /// Resolves the table order used by the publish loop. Uses the built-in default unless the settings
    /// supply an override. Unknown names are dropped with a WARN log and duplicates are ignored.
    /// </summary>
    private IReadOnlyList<PendingSourceTable> ResolveEffectiveTableOrder()
    {
        // A null override selects the defaults, while an empty list is not null and resolves to
        // zero tables, which makes the publish cycle skip everything.
        var overrideNames = settings.PendingSyncTableOrderOverride;
        if (overrideNames is null)
        {
            return DefaultTablesInOrder;
        }

        var effective = new List<PendingSourceTable>(overrideNames.Count);
        var seen = new HashSet<PendingSourceTable>();
        foreach (var name in overrideNames)
        {
            // Names that don't resolve to an enum value are skipped. Example: override [Customers,
            // Foo, Customers, SecUsers] gives [Customers, SecUsers] with one WARN for Foo.
            var parsed = PendingSyncTables.TryParse(name);
            if (parsed is null)
            {
                LocalDiagnosticLogger.Write(
                    "PendingDrsPublishOrchestrator.ResolveEffectiveTableOrder",
                    $"Ignoring unknown pending DRS table '{name}' from server override; not present in local PendingSourceTable enum.",
                    level: "WARN");
                continue;
            }

            // HashSet.Add returns false for a repeat, so only the first occurrence of a table
            // keeps its place in the order.
            if (seen.Add(parsed.Value))
            {
                effective.Add(parsed.Value);
            }
        }

        return effective;
    }

    /// <summary>
    /// Builds the state store, ODBC source reader, publish API client and a separate lease client
    /// from the same settings; nothing is contacted until RunAsync or RunImportAsync starts.
    /// </summary>
    public PendingDrsPublishOrchestrator(DesktopClientSettings settings, Action<string> statusSink)
    {
        this.settings = settings;
        this.statusSink = statusSink;
        this.stateStore = new PendingSyncStateStore(settings);
        this.sourceReader = new OdbcPendingDrsSourceReader(settings);
        this.apiClient = new PendingDrsApiClient(settings);

        var leaseIdentity = LeaseClientIdentity.Create(settings);
        // new Uri throws UriFormatException for a malformed or relative BaseUrl, so a bad setting
        // fails construction. The timeout is floored at 10 seconds, so ApiTimeoutSeconds 5 gives
        // 10.
        this.leaseHttpClient = new HttpClient
        {
            BaseAddress = new Uri(settings.BaseUrl),
            Timeout = TimeSpan.FromSeconds(Math.Max(10, settings.ApiTimeoutSeconds)),
        };
        // The token is trimmed before use, and the Authorization header is left unset when the
        // token is blank.
        if (!string.IsNullOrWhiteSpace(settings.ApiBearerToken))
        {
            leaseHttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.ApiBearerToken.Trim());
        }

        this.leaseClient = new FileUploadLeaseClient(leaseHttpClient, leaseIdentity);
    }

    /// <summary>
    /// Runs until cancellation. Each iteration acquires the lease, publishes one full cycle when
    /// leader, then waits the sync interval. Cancellation ends it either at the loop check or as an
    /// OperationCanceledException from an awaited delay or call.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // When disabled or unconfigured, it waits one backoff period of at least 10 seconds and
        // returns without touching state; PendingSyncBackoffSeconds 3 waits 10 seconds.
        if (!settings.EnablePendingDrsPublisher)
        {
            statusSink("Pending DRS sync disabled in configuration.");
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, settings.PendingSyncBackoffSeconds)), cancellationToken);
            return;
        }

        if (string.IsNullOrWhiteSpace(settings.DrsOdbcConnectionString))
        {
            statusSink("Pending DRS sync waiting: DrsOdbcConnectionString is not configured.");
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, settings.PendingSyncBackoffSeconds)), cancellationToken);
            return;
        }

        // State is loaded from local storage once and kept in memory for all iterations; shared
        // checkpoints are merged into this same object.
        var state = stateStore.Load();
        // Tracks leadership across iterations so shared checkpoints are reloaded on every
        // transition into leadership. Each non-leader outcome resets it, since another client may
        // have advanced the checkpoints in the meantime.
        var wasLeaderLastIteration = false;

        while (!cancellationToken.IsCancellationRequested)
        {
            // A null lease means the lease API could not be reached; it is treated like losing
            // leadership and waits the backoff.
            var lease = await leaseClient.AcquireAsync(cancellationToken);
            if (lease is null)
            {
                wasLeaderLastIteration = false;
                statusSink("Pending DRS sync waiting: lease API unavailable.");
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, settings.PendingSyncBackoffSeconds)), cancellationToken);
                continue;
            }

            if (!lease.IsLeader)
            {
                wasLeaderLastIteration = false;
                statusSink("Pending DRS sync follower: another client holds lease.");
                // Followers wait the delay chosen by the lease client rather than the backoff
                // setting.
                await Task.Delay(leaseClient.GetFollowerRetryDelay(settings), cancellationToken);
                continue;
            }

            if (!wasLeaderLastIteration)
            {
                // Merging the server's checkpoints must precede any publish, otherwise this client
                // would resume from its own local cursors, which may lag the shared ones.
                await LoadSharedCheckpointStateAsync(state, cancellationToken);
                // Both the local and the shared copies are saved only when this returns true,
                // meaning it changed the state; the date passed is today's local date.
                if (state.EnsureCustomerV3Checkpoint(DateOnly.FromDateTime(DateTime.Now)))
                {
                    stateStore.Save(state);
                    await SaveSharedCheckpointStateAsync(state, cancellationToken);
                    LocalDiagnosticLogger.Write(
                        "PendingDrsPublishOrchestrator.RunAsync",
                        "Migrated customer sync state to one V3 Customers checkpoint and reset the one-time customer rover.",
                        level: "INFO");
                }

                wasLeaderLastIteration = true;
            }

            // A negative result means a deferred or 403 response, so the loop waits the backoff
            // and skips the interval delay. Any other exception is logged and reported, waits the
            // backoff, and then also falls through to the interval delay below.
            try
            {
                var sentCount = await PublishAllTablesOnceAsync(state, cancellationToken);
                if (sentCount < 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, settings.PendingSyncBackoffSeconds)), cancellationToken);
                    continue;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than logged so the general handler below does
                // not turn a shutdown into a retry.
                throw;
            }
            catch (Exception ex)
            {
                LocalDiagnosticLogger.Write("PendingDrsPublishOrchestrator.RunAsync", "Pending DRS publish loop failed; retrying with backoff.", ex, level: "ERROR");
                statusSink($"Pending DRS sync error: {ex.Message}");
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, settings.PendingSyncBackoffSeconds)), cancellationToken);
            }

            // Interval between cycles, floored at 10 seconds. It is reached after a successful or
            // zero-row cycle and after a caught exception.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, settings.PendingSyncIntervalSeconds)), cancellationToken);
        }
    }

    /// <summary>
    /// Runs one cycle over the effective order in a fixed sequence: customer activity, recent
    /// window, historical sweep, then rover. It returns -1 as soon as any stage reports a deferred
    /// or 403 publish. Only the customer, sweep and rover counts are summed; the recent-window pass
    /// adds nothing to the total.
    /// </summary>
    private async Task<int> PublishAllTablesOnceAsync(PendingSyncState state, CancellationToken cancellationToken)
    {
        var totalSent = 0;
        // Batch size is floored at 1, so a zero or negative setting still reads one row at a time.
        var batchSize = Math.Max(1, settings.PendingSyncBatchSize);

        var effectiveOrder = ResolveEffectiveTableOrder();
        LocalDiagnosticLogger.Write(
            "PendingDrsPublishOrchestrator.PublishAllTablesOnceAsync",
            settings.PendingSyncTableOrderOverride is null
                ? $"Publishing pending DRS in built-in default order: [{string.Join(",", effectiveOrder)}]."
                : $"Publishing pending DRS in server-supplied order: [{string.Join(",", effectiveOrder)}] " +
                  $"(from override [{string.Join(",", settings.PendingSyncTableOrderOverride)}]).",
            level: "DEBUG");
        // Zero tables return 0, which RunImportAsync reads as a drained source and finishes the
        // import.
        if (effectiveOrder.Count == 0)
        {
            LocalDiagnosticLogger.Write(
                "PendingDrsPublishOrchestrator.PublishAllTablesOnceAsync",
                "Skipping publish cycle: server override resolved to zero known pending DRS tables.",
                level: "WARN");
            statusSink("Pending DRS sync waiting: server override has no known tables.");
            return 0;
        }

        // Customers is handled only by its own activity pass and rover, and is skipped in the
        // recent-window and sweep loops below.
        if (effectiveOrder.Contains(PendingSourceTable.Customers))
        {
            var customerSent = await RunCustomerActivityPassAsync(state, batchSize, cancellationToken);
            if (customerSent < 0)
            {
                return -1;
            }

            totalSent += customerSent;
        }

        // A window of zero or less disables the recent-window republish entirely.
        if (settings.PendingSyncRecentWindowDays > 0)
        {
            foreach (var table in effectiveOrder)
            {
                if (table == PendingSourceTable.Customers)
                {
                    continue;
                }

                if (IsMultiRegisterTable(table))
                {
                    for (var reg = 1; reg <= MaxRegisterCount; reg++)
                    {
                        var batch = await sourceReader.ReadRecentBatchAsync(
                            table,
                            batchSize,
                            settings.PendingSyncRecentWindowDays,
                            reg,
                            cancellationToken);

                        // Registers with no recent rows are skipped without touching state.
                        if (batch.Records.Count == 0)
                        {
                            continue;
                        }

                        // This is the same base key the sweep uses, such as TrxSalesHead_Reg4.
                        // Since advanceWatermark is false, the watermark is passed here but not
                        // changed.
                        var regWatermarkKey = $"{table}_Reg{reg}";
                        var regWatermark = state.GetOrAdd(regWatermarkKey);
                        // The recent-window pass only republishes rows inside the window and never
                        // moves the watermark; the historical sweep below owns cursor advancement,
                        // so passing true here would let a recent row jump the cursor past older
                        // unsent rows. Republished rows are not counted as new, so a pass that only
                        // republishes reads as idle and ends an import.
                        var (_, continueProcessing) = await ProcessBatchGroupsAsync(table, batch, regWatermark, advanceWatermark: false, cancellationToken);
                        if (!continueProcessing)
                        {
                            return -1;
                        }
                    }
                }
                else
                {
                    // Single-stream tables pass register 0, as the sweep does for tables that are
                    // not split per register.
                    var batch = await sourceReader.ReadRecentBatchAsync(table, batchSize, settings.PendingSyncRecentWindowDays, 0, cancellationToken);
                    if (batch.Records.Count > 0)
                    {
                        var watermark = state.GetOrAdd(table.ToString());
                        var (_, continueProcessing) = await ProcessBatchGroupsAsync(table, batch, watermark, advanceWatermark: false, cancellationToken);
                        if (!continueProcessing)
                        {
                            return -1;
                        }
                    }
                }
            }
        }

        // The historical sweep moves cursors forward and feeds the total. Each stream gets one
        // batch per modified-column candidate per cycle, so a large backlog drains over many
        // cycles.
        foreach (var table in effectiveOrder)
        {
            if (table == PendingSourceTable.Customers)
            {
                continue;
            }

            if (IsMultiRegisterTable(table))
            {
                for (var reg = 1; reg <= MaxRegisterCount; reg++)
                {
                    var sent = await SweepHistoricalAsync(table, reg, state, batchSize, cancellationToken);
                    if (sent < 0)
                    {
                        return -1;
                    }

                    totalSent += sent;
                }
            }
            else
            {
                var sent = await SweepHistoricalAsync(table, 0, state, batchSize, cancellationToken);
                if (sent < 0)
                {
                    return -1;
                }

                totalSent += sent;
            }
        }

        // The status line is sent before the rover runs, so it reflects customer and sweep rows
        // only; rover rows are added to the returned total afterwards.
        statusSink(totalSent == 0
            ? "Pending DRS sync idle: no new rows."
            : $"Pending DRS sync published {totalSent} row(s).");

        // The rover only runs outside store hours. Inside them a DEBUG line is logged and the pass
        // returns the customer and sweep total.
        if (settings.PendingSyncRoverEnabled && IsOutsideStoreHours(settings))
        {
            var roverSent = await RunRoverPassAsync(state, effectiveOrder, cancellationToken);
            if (roverSent < 0)
            {
                return -1;
            }
            totalSent += roverSent;
        }
        else if (settings.PendingSyncRoverEnabled)
        {
            LocalDiagnosticLogger.Write(
                "PendingDrsPublishOrchestrator.PublishAllTablesOnceAsync",
                "Rover backfill skipped: store is currently within trading hours.",
                level: "DEBUG");
        }

        return totalSent;
    }

    /// <summary>
    /// Decides from the local clock whether now falls outside the day's trading window. A missing
    /// day, a null window or an unparsable Open or Close time all count as outside, which lets the
    /// rover run. The window is half-open: with default Monday hours 10:00 to 21:00, 09:59 and
    /// 21:00 are outside while 10:00 and 20:59 are inside.
    /// </summary>
    internal static bool IsOutsideStoreHours(DesktopClientSettings settings)
    {
        // Maps DayOfWeek to the three-letter keys used in the store-hours dictionary; the discard
        // arm only covers values outside the seven defined days.
        string DayKey(DayOfWeek dow) => dow switch
        {
            DayOfWeek.Sunday => "Sun",
            DayOfWeek.Monday => "Mon",
            DayOfWeek.Tuesday => "Tue",
            DayOfWeek.Wednesday => "Wed",
            DayOfWeek.Thursday => "Thu",
            DayOfWeek.Friday => "Fri",
            DayOfWeek.Saturday => "Sat",
            _ => "Mon",
        };

        var now = DateTime.Now;
        var dayKey = DayKey(now.DayOfWeek);
        // Settings-supplied hours replace the defaults as a whole. Lookups use that dictionary's
        // own comparer, so case-insensitive keys are guaranteed only for the defaults built below.
        var hours = settings.PendingSyncStoreHours ?? BuildDefaultStoreHours();
        if (!hours.TryGetValue(dayKey, out var window))
        {
            return true;
        }

        if (window is null)
        {
            return true;
        }

        // TimeOnly.TryParse here uses the current culture, and a failure on either time makes the
        // check return true.
        if (!TimeOnly.TryParse(window.Open, out var open) || !TimeOnly.TryParse(window.Close, out var close))
        {
            return true;
        }

        var nowTime = TimeOnly.FromDateTime(now);
        return nowTime < open || nowTime >= close;
    }

    private static Dictionary<string, StoreHoursWindow> BuildDefaultStoreHours()
    {
        // One window instance is shared by Monday through Saturday; the dictionary is rebuilt on
        // every call, so the sharing never crosses calls.
        var weekday = new StoreHoursWindow { Open = "10:00", Close = "21:00" };
        var sunday = new StoreHoursWindow { Open = "11:00", Close = "18:00" };
        return new Dictionary<string, StoreHoursWindow>(StringComparer.OrdinalIgnoreCase)
        {
            ["Mon"] = weekday,
            ["Tue"] = weekday,
            ["Wed"] = weekday,
            ["Thu"] = weekday,
            ["Fri"] = weekday,
            ["Sat"] = weekday,
            ["Sun"] = sunday,
        };
    }

    /// <summary>
    /// Walks customer activity one day at a time, from the date held in the Customers watermark up
    /// to today, and publishes at most one batch per call. The cursor is the scan date in
    /// LastModifiedUtc plus the last NaturalKey sent that day. Example: a checkpoint dated Monday
    /// with no rows on Monday or Tuesday steps to Wednesday, publishes Wednesday's first batch and
    /// stores Wednesday with that batch's last key. Returns rows sent, 0 when every day up to today
    /// is empty, or -1.
    /// </summary>
    private async Task<int> RunCustomerActivityPassAsync(
        PendingSyncState state,
        int batchSize,
        CancellationToken cancellationToken)
    {
        var watermark = state.GetOrAdd(PendingSourceTable.Customers.ToString());
        var today = DateOnly.FromDateTime(DateTime.Now);
        // With no checkpoint date the scan starts at today; only the date part of the stored value
        // is used.
        var scanDate = watermark.LastModifiedUtc is { } checkpointDate
            ? DateOnly.FromDateTime(checkpointDate)
            : today;
        var stateChanged = false;
        // A checkpoint later than today is pulled back to today with its key cleared, and flagged
        // for saving.
        if (scanDate > today)
        {
            scanDate = today;
            watermark.LastModifiedUtc = DateTime.SpecifyKind(scanDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
            watermark.LastNaturalKey = null;
            stateChanged = true;
        }

        while (true)
        {
            var batch = await sourceReader.ReadCustomerActivityBatchAsync(
                scanDate,
                watermark.LastNaturalKey,
                batchSize,
                cancellationToken);
            if (batch.Records.Count > 0)
            {
                // advanceWatermark is false because this pass keeps its own date-plus-key cursor,
                // set just below, instead of the (ModifiedUtc, NaturalKey) cursor the sweep uses.
                var (sent, continueProcessing) = await ProcessBatchGroupsAsync(
                    PendingSourceTable.Customers,
                    batch,
                    watermark,
                    advanceWatermark: false,
                    cancellationToken);
                if (!continueProcessing)
                {
                    return -1;
                }

                // The date is stored as midnight with Utc kind. The key comes from the last row as
                // read, not a sorted maximum, so continuation depends on the reader's row order.
                watermark.LastModifiedUtc = DateTime.SpecifyKind(scanDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
                watermark.LastNaturalKey = batch.Records[^1].NaturalKey;
                // Revision is bumped on each cursor change before the local and shared saves. The
                // method returns after this single batch and leaves further rows to later cycles.
                watermark.Revision++;
                stateStore.Save(state);
                await SaveSharedCheckpointStateAsync(state, cancellationToken);
                return sent;
            }

            // Today is the last day scanned. An empty today ends the walk without moving past it,
            // so the next cycle starts again at today.
            if (scanDate >= today)
            {
                break;
            }

            // Each empty past day moves the date forward by one and clears the key, because a key
            // only continues within its own day.
            scanDate = scanDate.AddDays(1);
            watermark.LastModifiedUtc = DateTime.SpecifyKind(scanDate.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
            watermark.LastNaturalKey = null;
            stateChanged = true;
        }

        // Once the walk reaches an empty today, a leftover key is dropped, so the next read of
        // today starts from its first row.
        if (!string.IsNullOrWhiteSpace(watermark.LastNaturalKey))
        {
            watermark.LastNaturalKey = null;
            stateChanged = true;
        }

        // State is saved only when the date or key actually changed, so an idle pass that is
        // already at today writes nothing.
        if (stateChanged)
        {
            watermark.Revision++;
            stateStore.Save(state);
            await SaveSharedCheckpointStateAsync(state, cancellationToken);
        }

        return 0;
    }

    /// <summary>
    /// Rover backfill: walks the full source table by NK ASC using a dedicated cursor so it never collides with the
    /// main sweep. Replays every historical row grouped by BusDate. Completes once per table (sets
    /// <see cref="PendingTableWatermark.RoverComplete"/>) so subsequent invocations skip it.
    /// </summary>
    private async Task<int> RunRoverPassAsync(
        PendingSyncState state,
        IReadOnlyList<PendingSourceTable> effectiveOrder,
        CancellationToken cancellationToken)
    {
        var totalSent = 0;
        // Falls back to the normal batch size and is floored at 1. The same value goes to
        // ProcessRoverBatchAsync, which compares it with the batch count to detect the final page,
        // so reading and checking must use one size.
        var roverBatchSize = Math.Max(1, settings.PendingSyncRoverBatchSize ?? settings.PendingSyncBatchSize);

        LocalDiagnosticLogger.Write(
            "PendingDrsPublishOrchestrator.RunRoverPassAsync",
            $"Rover pass starting. Tables={effectiveOrder.Count}, " +
            $"BatchSize={roverBatchSize} (override={settings.PendingSyncRoverBatchSize?.ToString() ?? "none"}), " +
            $"StoreHours={(settings.PendingSyncStoreHours is null ? "default" : "server-supplied")}.",
            level: "INFO");

        // Each table, and each register of a multi-register table, gets at most one rover batch
        // per pass, and is skipped once its RoverComplete flag is set.
        foreach (var table in effectiveOrder)
        {
            if (table == PendingSourceTable.Customers)
            {
                var sent = await RunCustomerRoverBatchAsync(state, roverBatchSize, cancellationToken);
                if (sent < 0)
                {
                    return -1;
                }

                totalSent += sent;
                continue;
            }

            if (IsMultiRegisterTable(table))
            {
                for (var reg = 1; reg <= MaxRegisterCount; reg++)
                {
                    // Rover keys sit beside sweep keys, for example TrxSalesDet_Reg7_RoverV2 next
                    // to the sweep's TrxSalesDet_Reg7.
                    var roverKey = $"{table}_Reg{reg}_{RoverCheckpointSuffix}";
                    var roverWm = state.GetOrAdd(roverKey);
                    if (roverWm.RoverComplete)
                    {
                        continue;
                    }

                    var batch = await sourceReader.ReadRoverBatchAsync(
                        table,
                        roverWm.RoverLastNaturalKey,
                        roverBatchSize,
                        reg,
                        cancellationToken);

                    // An empty read marks the stream complete and saves only the local state here,
                    // with no shared checkpoint save at this point.
                    if (batch.Records.Count == 0)
                    {
                        roverWm.RoverComplete = true;
                        stateStore.Save(state);
                        continue;
                    }

                    // State is saved locally and shared before the regRunning check. On a deferred
                    // or 403 result the rover cursor was not moved, so the same batch is read
                    // again on a later pass.
                    var (regSent, regRunning) = await ProcessRoverBatchAsync(table, batch, roverWm, roverBatchSize, cancellationToken);
                    totalSent += regSent;
                    stateStore.Save(state);
                    await SaveSharedCheckpointStateAsync(state, cancellationToken);

                    if (!regRunning)
                    {
                        return -1;
                    }
                }
            }
            else
            {
                var roverKey = $"{table}_{RoverCheckpointSuffix}";
                var roverWm = state.GetOrAdd(roverKey);
                if (roverWm.RoverComplete)
                {
                    continue;
                }

                var batch = await sourceReader.ReadRoverBatchAsync(table, roverWm.RoverLastNaturalKey, roverBatchSize, 0, cancellationToken);

                if (batch.Records.Count == 0)
                {
                    roverWm.RoverComplete = true;
                    stateStore.Save(state);
                    continue;
                }

                // Same save-then-check order as the register branch, leaving the cursor in place
                // on a deferred or 403 result.
                var (sent, keepRunning) = await ProcessRoverBatchAsync(table, batch, roverWm, roverBatchSize, cancellationToken);
                totalSent += sent;
                stateStore.Save(state);
                await SaveSharedCheckpointStateAsync(state, cancellationToken);

                if (!keepRunning)
                {
                    return -1;
                }
            }
        }

        if (totalSent > 0)
        {
            LocalDiagnosticLogger.Write("PendingDrsPublishOrchestrator.RunRoverPassAsync", $"Rover pass published {totalSent} row(s).", level: "INFO");
        }

        return totalSent;
    }

    /// <summary>
    /// Publishes one customer rover batch, reading after RoverLastNaturalKey on the plain Customers
    /// watermark; that entry also carries the activity pass's date and key in separate fields.
    /// Unlike the table rover, completion on an empty read bumps Revision and is saved to the
    /// shared checkpoint as well.
    /// </summary>
    private async Task<int> RunCustomerRoverBatchAsync(
        PendingSyncState state,
        int roverBatchSize,
        CancellationToken cancellationToken)
    {
        var roverWm = state.GetOrAdd(PendingSourceTable.Customers.ToString());
        if (roverWm.RoverComplete)
        {
            return 0;
        }

        var batch = await sourceReader.ReadCustomerRoverBatchAsync(
            roverWm.RoverLastNaturalKey,
            roverBatchSize,
            cancellationToken);
        if (batch.Records.Count == 0)
        {
            roverWm.RoverComplete = true;
            roverWm.Revision++;
            stateStore.Save(state);
            await SaveSharedCheckpointStateAsync(state, cancellationToken);
            LocalDiagnosticLogger.Write(
                "PendingDrsPublishOrchestrator.RunCustomerRoverBatchAsync",
                "Customer rover complete: the source table is exhausted.",
                level: "INFO");
            return 0;
        }

        var (sent, keepRunning) = await ProcessRoverBatchAsync(
            PendingSourceTable.Customers,
            batch,
            roverWm,
            roverBatchSize,
            cancellationToken);
        // On a deferred or 403 result it returns before any save, so the cursor stays where it
        // was.
        if (!keepRunning)
        {
            return -1;
        }

        // Revision is bumped after every processed batch, including one that
        // ProcessRoverBatchAsync just marked complete.
        roverWm.Revision++;
        stateStore.Save(state);
        await SaveSharedCheckpointStateAsync(state, cancellationToken);
        return sent;
    }

    /// <summary>
    /// Replays a rover batch by grouping per BusDate, publishing via the normal endpoints. Cursor advances to the last
    /// NK of the batch; <see cref="PendingTableWatermark.RoverComplete"/> flips when the batch comes back smaller than
    /// the page size (i.e. we've reached the end of the table). Returns the rows sent and a flag that's false only when
    /// the batch must be deferred for a server restart or rejected outright (403).
    /// </summary>
    private async Task<(int Sent, bool KeepRunning)> ProcessRoverBatchAsync(
        PendingSourceTable table,
        PendingSourceBatch batch,
        PendingTableWatermark roverWm,
        int roverBatchSize,
        CancellationToken cancellationToken)
    {
        var totalSent = 0;
        // Grouping by BusDate sends one request per business date. For example, 500 rows spanning
        // three dates make three publishes, each with its own batch id.
        var groups = batch.Records
            .GroupBy(r => r.BusDate)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var (busDate, groupRecords) in groups)
        {
            // The N format gives 32 hex digits without hyphens, and the id is new for every group,
            // so a retried group gets a different id.
            var batchId = Guid.NewGuid().ToString("N");
            var result = await PublishTableGroupAsync(table, busDate, groupRecords, batchId, cancellationToken);
            if (!result.IsSuccess)
            {
                if (result.IsDeferredTransient)
                {
                    statusSink("Pending DRS rover pausing: API appears to be restarting; will retry next cycle.");
                    return (totalSent, false);
                }

                if (result.StatusCode == 403)
                {
                    statusSink("Pending DRS rover disabled on server (403). Backing off.");
                    return (totalSent, false);
                }

                // Any other failure throws and leaves the rover cursor unchanged. RunAsync catches
                // it and retries after the backoff, while RunImportAsync lets it propagate.
                throw new InvalidOperationException($"Rover publish failed for {table} ({busDate:yyyy-MM-dd}) status {result.StatusCode}: {result.ErrorBody}");
            }

            totalSent += result.SentCount;
        }

        // The cursor is set only after every date group succeeded. Because it takes the last row
        // as read rather than a sorted maximum, resuming follows the reader's ordering.
        var lastRecord = batch.Records[^1];
        roverWm.RoverLastNaturalKey = lastRecord.NaturalKey;

        // With a batch size of 500, a read of 137 rows marks the stream complete after publishing.
        // Exactly 500 rows leaves it open, and the next read comes back empty so the caller sets
        // the flag.
        if (batch.Records.Count < roverBatchSize)
        {
            roverWm.RoverComplete = true;
            LocalDiagnosticLogger.Write(
                "PendingDrsPublishOrchestrator.ProcessRoverBatchAsync",
                table == PendingSourceTable.Customers
                    ? "Rover complete for Customers: source returned a final partial page."
                    : $"Rover complete for {table}: exhausted at key '{lastRecord.NaturalKey}'.",
                level: "INFO");
        }

        return (totalSent, true);
    }

    /// <summary>
    /// Sweeps one table stream, using register 0 for single-stream tables, and returns rows sent or
    /// -1. When the reader lists more than one modified-column candidate, each column gets its own
    /// watermark and one batch, in candidate order.
    /// </summary>
    private async Task<int> SweepHistoricalAsync(
        PendingSourceTable table,
        int registerNumber,
        PendingSyncState state,
        int batchSize,
        CancellationToken cancellationToken)
    {
        // The base key is the table name, or a form such as TrxSalesHead_Reg3 for register 3.
        var baseKey = registerNumber > 0
            ? $"{table}_Reg{registerNumber}"
            : table.ToString();

        var candidates = OdbcPendingDrsSourceReader.GetModifiedColumnCandidates(table);
        // With one candidate or none, the base key itself is the watermark and no preferred column
        // is passed to the reader.
        if (candidates.Count <= 1)
        {
            return await SweepOneAsync(table, registerNumber, baseKey, preferredModifiedColumn: null, state, batchSize, cancellationToken);
        }

        var totalSent = 0;
        foreach (var colName in candidates)
        {
            // Per-column key of the form base key, two colons, column name, for example
            // TrxSalesHead_Reg3::<column>.
            var watermarkKey = baseKey + "::" + colName;
            if (!state.Watermarks.ContainsKey(watermarkKey))
            {
                var initial = new PendingTableWatermark();
                // A new watermark for the first candidate is seeded from an existing base-key
                // watermark so its progress carries over, while other columns start empty.
                // Revision is not copied, and the base entry is left in place.
                if (state.Watermarks.TryGetValue(baseKey, out var legacyWatermark)
                    && string.Equals(colName, candidates[0], StringComparison.OrdinalIgnoreCase))
                {
                    initial.LastModifiedUtc = legacyWatermark.LastModifiedUtc;
                    initial.LastNaturalKey = legacyWatermark.LastNaturalKey;
                    initial.NullPhaseComplete = legacyWatermark.NullPhaseComplete;
                    initial.NullPhaseColumn = legacyWatermark.NullPhaseColumn;
                    initial.RoverLastNaturalKey = legacyWatermark.RoverLastNaturalKey;
                    initial.RoverComplete = legacyWatermark.RoverComplete;
                }
                state.Watermarks[watermarkKey] = initial;
            }

            // A deferred or 403 result on any column stops the remaining columns for this cycle.
            var sent = await SweepOneAsync(table, registerNumber, watermarkKey, colName, state, batchSize, cancellationToken);
            if (sent < 0)
            {
                return -1;
            }

            totalSent += sent;
        }

        return totalSent;
    }

    /// <summary>
    /// Reads and publishes one batch after the watermark for one stream and column, then saves
    /// local and shared state. Returns rows sent, 0 when nothing is pending, or -1.
    /// </summary>
    private async Task<int> SweepOneAsync(
        PendingSourceTable table,
        int registerNumber,
        string watermarkKey,
        string? preferredModifiedColumn,
        PendingSyncState state,
        int batchSize,
        CancellationToken cancellationToken)
    {
        var watermark = state.GetOrAdd(watermarkKey);
        var batch = await sourceReader.ReadBatchAsync(table, watermark, batchSize, registerNumber, cancellationToken, preferredModifiedColumn);
        // An empty first read with no timestamp cursor and NullPhaseComplete unset flips that flag
        // and reads again with the updated watermark, so moving on costs no extra cycle. The flag
        // is saved before the second read, so it is already stored if that read throws.
        if (batch.Records.Count == 0
            && !watermark.LastModifiedUtc.HasValue
            && !watermark.NullPhaseComplete)
        {
            watermark.NullPhaseComplete = true;
            stateStore.Save(state);
            batch = await sourceReader.ReadBatchAsync(table, watermark, batchSize, registerNumber, cancellationToken, preferredModifiedColumn);
        }

        if (batch.Records.Count == 0)
        {
            return 0;
        }

        // This is the only caller that lets ProcessBatchGroupsAsync move the cursor.
        var (sent, continueProcessing) = await ProcessBatchGroupsAsync(table, batch, watermark, advanceWatermark: true, cancellationToken);
        // Saved before the continueProcessing check. After a deferral or 403 the cursor is
        // unchanged, so the same batch is read again next cycle.
        stateStore.Save(state);
        await SaveSharedCheckpointStateAsync(state, cancellationToken);
        if (!continueProcessing)
        {
            return -1;
        }

        return sent;
    }

    /// <summary>
    /// Publishes a batch one business-date group at a time and, when advanceWatermark is set and
    /// every group succeeded, moves the cursor. Returns rows sent so far and false on a deferred or
    /// 403 result, and throws on other failures. Groups sent before a failure stay published while
    /// the cursor stays put, so they go out again when the batch is retried.
    /// </summary>
    private async Task<(int Sent, bool ContinueProcessing)> ProcessBatchGroupsAsync(
        PendingSourceTable table,
        PendingSourceBatch batch,
        PendingTableWatermark watermark,
        bool advanceWatermark,
        CancellationToken cancellationToken)
    {
        var totalSent = 0;
        var groups = batch.Records
            .GroupBy(r => r.BusDate)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var (busDate, groupRecords) in groups)
        {
            var batchId = Guid.NewGuid().ToString("N");
            var result = await PublishTableGroupAsync(table, busDate, groupRecords, batchId, cancellationToken);
            if (!result.IsSuccess)
            {
                if (result.IsDeferredTransient)
                {
                    statusSink("Pending DRS sync pausing: API appears to be restarting; will retry next cycle.");
                    LocalDiagnosticLogger.Write(
                        "PendingDrsPublishOrchestrator.ProcessBatchGroupsAsync",
                        $"Deferred transient publish for table {table} store {apiClient.StoreId} busDate {busDate:yyyy-MM-dd}; retry next cycle.",
                        level: "WARN");
                    return (totalSent, false);
                }

                if (result.StatusCode == 403)
                {
                    statusSink("Pending DRS sync disabled on server (403). Backing off.");
                    LocalDiagnosticLogger.Write(
                        "PendingDrsPublishOrchestrator.ProcessBatchGroupsAsync",
                        $"Server returned 403 for table {table} store {apiClient.StoreId} busDate {busDate:yyyy-MM-dd}.",
                        level: "WARN");
                    return (totalSent, false);
                }

                throw new InvalidOperationException($"Pending publish failed for {table} ({busDate:yyyy-MM-dd}) status {result.StatusCode}: {result.ErrorBody}");
            }

            totalSent += result.SentCount;
        }

        // Worked case: rows (10:00, K5), (10:05, K2) and (no timestamp, K9) give the cursor
        // (10:05, K2).
        if (advanceWatermark && batch.Records.Count > 0)
        {
            // The cursor is the greatest (ModifiedUtc, NaturalKey) pair in the batch, keys ordered
            // as CompareNaturalKeys orders them, not the last row as read. Rows with no ModifiedUtc
            // sort first as DateTime.MinValue, so they only become the cursor when the whole batch
            // lacks timestamps.
            var last = batch
                .Records
                .OrderBy(r => r.ModifiedUtc ?? DateTime.MinValue)
                .ThenBy(r => r.NaturalKey, Comparer<string>.Create((left, right) => OdbcPendingDrsSourceReader.CompareNaturalKeys(table, left, right)))
                .Last();
            watermark.LastNaturalKey = last.NaturalKey;
            // When the chosen row has no timestamp, only the key is updated and the previous
            // LastModifiedUtc is kept.
            if (last.ModifiedUtc is not null)
            {
                watermark.LastModifiedUtc = last.ModifiedUtc;
            }
        }

        return (totalSent, true);
    }

    /// <summary>
    /// One-time operator-triggered full backlog import. Keeps cycling the publish pass until a pass sends
    /// zero rows (i.e. the source is fully drained), and returns.
    ///
    /// Yields to any other active leader (via <see cref="FileUploadLeaseClient"/>) instead of competing
    /// with the running publisher.
    /// </summary>
    public async Task RunImportAsync(CancellationToken cancellationToken)
    {
        if (!settings.EnablePendingDrsPublisher)
        {
            statusSink("Import skipped: pending DRS publisher is disabled.");
            return;
        }

        if (string.IsNullOrWhiteSpace(settings.DrsOdbcConnectionString))
        {
            statusSink("Import skipped: DrsOdbcConnectionString is not configured.");
            return;
        }

        // Unlike RunAsync, it has no interval delay between passes, runs no customer checkpoint
        // migration and catches no publish exceptions, so a failing publish ends the import with
        // that exception.
        var state = stateStore.Load();
        var wasLeaderLastIteration = false;
        var passCount = 0;
        var grandTotal = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            var lease = await leaseClient.AcquireAsync(cancellationToken);
            if (lease is null)
            {
                statusSink("Import: lease API unavailable, retrying...");
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, settings.PendingSyncBackoffSeconds)), cancellationToken);
                continue;
            }

            if (!lease.IsLeader)
            {
                statusSink("Import: another client holds the lease, waiting...");
                await Task.Delay(leaseClient.GetFollowerRetryDelay(settings), cancellationToken);
                continue;
            }

            if (!wasLeaderLastIteration)
            {
                await LoadSharedCheckpointStateAsync(state, cancellationToken);
                wasLeaderLastIteration = true;
            }

            passCount++;
            var sent = await PublishAllTablesOnceAsync(state, cancellationToken);
            // Any negative pass result, whether a deferral or a 403, stops the import with this
            // message.
            if (sent < 0)
            {
                statusSink("Import stopped: server returned 403.");
                return;
            }

            grandTotal += sent;
            // Example: passes sending 500, 500 and then 0 rows finish with 1000 rows across 3
            // passes.
            if (sent == 0)
            {
                statusSink($"Import complete: {grandTotal} row(s) pushed across {passCount} pass(es).");
                return;
            }

            statusSink($"Importing... {grandTotal} row(s) so far (pass {passCount}).");
        }
    }

    /// <summary>
    /// Merges the server's checkpoints into the in-memory state and saves the result locally. When
    /// the fetch returns null, the local state is used unchanged and nothing is saved.
    /// </summary>
    private async Task LoadSharedCheckpointStateAsync(PendingSyncState state, CancellationToken cancellationToken)
    {
        var shared = await apiClient.GetCheckpointStateAsync(cancellationToken);
        if (shared is null)
        {
            LocalDiagnosticLogger.Write(
                "PendingDrsPublishOrchestrator.LoadSharedCheckpointStateAsync",
                $"Checkpoint fetch unavailable for store {apiClient.StoreId}; using local pending sync state.",
                level: "WARN");
            return;
        }

        state.MergeFromShared(shared);
        stateStore.Save(state);
    }

    /// <summary>
    /// Pushes the whole state's checkpoint DTOs to the server. A failed save is only logged, and
    /// every caller saves locally first, so local progress is kept either way.
    /// </summary>
    private async Task SaveSharedCheckpointStateAsync(PendingSyncState state, CancellationToken cancellationToken)
    {
        var saved = await apiClient.SaveCheckpointStateAsync(state.ToCheckpointDtos(), cancellationToken);
        if (!saved)
        {
            LocalDiagnosticLogger.Write(
                "PendingDrsPublishOrchestrator.SaveSharedCheckpointStateAsync",
                $"Checkpoint save unavailable for store {apiClient.StoreId}; local pending sync state retained.",
                level: "WARN");
        }
    }

    /// <summary>
    /// Maps a group with the table's mapper and sends it to that table's endpoint along with the
    /// business date and batch id. A table without an arm throws ArgumentOutOfRangeException, which
    /// propagates like any other publish failure.
    /// </summary>
    private async Task<PendingPublishResult> PublishTableGroupAsync(
        PendingSourceTable table,
        DateOnly busDate,
        List<PendingSourceRecord> records,
        string batchId,
        CancellationToken cancellationToken)
    {
        return table switch
        {
            PendingSourceTable.TOpenHeaders => await apiClient.PublishHeadersAsync(
                busDate, PendingDrsMapper.MapHeaders(records), batchId, cancellationToken),
            PendingSourceTable.TOpenDetails => await apiClient.PublishHeaderDetailsAsync(
                busDate, PendingDrsMapper.MapHeaderDetails(records), batchId, cancellationToken),
            PendingSourceTable.TOpenTenders => await apiClient.PublishHeaderTendersAsync(
                busDate, PendingDrsMapper.MapHeaderTenders(records), batchId, cancellationToken),
            PendingSourceTable.TrxSalesHead => await apiClient.PublishSalesHeadsAsync(
                busDate, PendingDrsMapper.MapSalesHeads(records), batchId, cancellationToken),
            PendingSourceTable.TrxSalesDet => await apiClient.PublishSalesDetailsAsync(
                busDate, PendingDrsMapper.MapSalesDetails(records), batchId, cancellationToken),
            PendingSourceTable.SecUsers => await apiClient.PublishUsersAsync(
                busDate, PendingDrsMapper.MapSecUsers(records), batchId, cancellationToken),
            PendingSourceTable.SalesPersonHistory => await apiClient.PublishSalesPersonHistoryAsync(
                busDate, PendingDrsMapper.MapSalesPersonHistory(records), batchId, cancellationToken),
            PendingSourceTable.StoreCredits => await apiClient.PublishStoreCreditsAsync(
                busDate, PendingDrsMapper.MapStoreCredits(records), batchId, cancellationToken),
            PendingSourceTable.Customers => await apiClient.PublishCustomersAsync(
                busDate, PendingDrsMapper.MapCustomers(records), batchId, cancellationToken),
            PendingSourceTable.Categories => await apiClient.PublishCategoriesAsync(
                busDate, PendingDrsMapper.MapCategories(records), batchId, cancellationToken),
            PendingSourceTable.SubCategories => await apiClient.PublishSubCategoriesAsync(
                busDate, PendingDrsMapper.MapSubCategories(records), batchId, cancellationToken),
            PendingSourceTable.InvAdjustments => await apiClient.PublishInvAdjustmentsAsync(
                busDate, PendingDrsMapper.MapInvAdjustments(records), batchId, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(table), table, null),
        };
    }
}
