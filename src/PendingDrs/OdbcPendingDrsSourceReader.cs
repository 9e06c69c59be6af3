using System.Data;
using System.Globalization;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using DesktopClient.Core.Models;
using DesktopClient.Services;

namespace DesktopClient.PendingDrs;

/// <summary>
/// Holds no state besides settings. Apart from the returned batch, the only side effect a caller
/// sees is ReadBatchAsync changing the watermark it is given (NullPhaseComplete, NullPhaseColumn
/// and, on a column change, LastNaturalKey).
/// </summary>
public sealed class OdbcPendingDrsSourceReader : IPendingDrsSourceReader
{
    /// <summary>
    /// Supplies the connection string, the command timeout and the per-table historical cutoff
    /// days. An empty or whitespace connection string makes every public read return an empty batch
    /// instead of connecting.
    /// </summary>
    private readonly DesktopClientSettings settings;

    public OdbcPendingDrsSourceReader(DesktopClientSettings settings)
    {
        this.settings = settings;
    }

    // Thin wrapper over the private helper below, exposing the declared candidate list of
    // modified columns for a table.
    public static IReadOnlyList<string> GetModifiedColumnCandidates(PendingSourceTable table)
    {
        return ResolveModifiedColumns(table);
    }

    /// <summary>
    /// Pages through tblCustomers rows whose ENT_DATE or BUY_DATE equals scanDate, in ascending
    /// CODE order after afterCode. A caller continues by passing the last returned NaturalKey,
    /// which ReadRecord has already end-trimmed, back as afterCode. Records get no resolved
    /// modified column, so their ModifiedUtc comes from the fallback list in ResolveModifiedUtc.
    /// </summary>
    public async Task<PendingSourceBatch> ReadCustomerActivityBatchAsync(
        DateOnly scanDate,
        string? afterCode,
        int maxRows,
        CancellationToken cancellationToken)
    {
        // Clamps the page size so the TOP clause always gets at least 1; for example maxRows = 0
        // or -5 both become TOP 1.
        var safeMaxRows = Math.Max(1, maxRows);
        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadCustomerActivityBatchAsync",
            $"ENTER scanDate={scanDate:yyyy-MM-dd} maxRows={safeMaxRows} cursor={DescribeCustomerCursor(afterCode)}");

        // Without a configured connection string the read does nothing and returns an empty
        // Customers batch rather than throwing.
        if (string.IsNullOrWhiteSpace(settings.DrsOdbcConnectionString))
        {
            return EmptyCustomerBatch();
        }

        // Only the row limit is interpolated. The scan date and cursor go through the three
        // positional ? placeholders, which ODBC binds strictly in the order the parameters are
        // added below, not by their names.
        var sql = $"""
SELECT TOP {safeMaxRows} *
FROM tblCustomers
WHERE (ENT_DATE = ? OR BUY_DATE = ?)
  AND CODE > ?
ORDER BY CODE;
""";

        var records = new List<PendingSourceRecord>();
        // Each call opens its own connection, which await using disposes when the method returns;
        // nothing is shared between calls.
        await using var connection = new OdbcConnection(settings.DrsOdbcConnectionString);

        await connection.OpenAsync(cancellationToken);
        await using var command = new OdbcCommand(sql, connection);
        // The timeout is never below 30 seconds, so a setting of 0 or 10 becomes 30 and larger
        // values are used as given. This also keeps 0 from reaching ADO.NET, where it means wait
        // indefinitely.
        command.CommandTimeout = Math.Max(30, settings.PendingSyncOdbcCommandTimeoutSeconds);

        // The same midnight DateTime fills both the ENT_DATE and BUY_DATE placeholders, so both
        // comparisons use that one instant.
        var scanDateValue = scanDate.ToDateTime(TimeOnly.MinValue);
        command.Parameters.Add(new OdbcParameter("@entDate", scanDateValue));
        command.Parameters.Add(new OdbcParameter("@buyDate", scanDateValue));
        // Trailing spaces are removed, matching the trimmed form ReadRecord gives customer natural
        // keys. A null cursor binds an empty string as the lower bound.
        command.Parameters.Add(new OdbcParameter("@afterCode", afterCode?.TrimEnd() ?? string.Empty));

        // SequentialAccess requires the columns of a row to be read in ascending ordinal order.
        // ReadRecord walks them from 0 upwards and touches each column once, IsDBNull before
        // GetValue, which that mode allows.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
        // The returned column names are handed to PendingCustomerMapper.ValidateSchema before any
        // row is turned into a record.
        PendingCustomerMapper.ValidateSchema(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));

        while (await reader.ReadAsync(cancellationToken))
        {
            records.Add(ReadRecord(PendingSourceTable.Customers, reader, modifiedColumn: null, naturalKeyExpression: "Code"));
        }

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadCustomerActivityBatchAsync",
            $"EXIT scanDate={scanDate:yyyy-MM-dd} returned={records.Count} " +
            $"firstCursor={DescribeCustomerCursor(records.FirstOrDefault()?.NaturalKey)} " +
            $"lastCursor={DescribeCustomerCursor(records.LastOrDefault()?.NaturalKey)}");

        // MaxModifiedUtc is the largest fallback timestamp among the rows, or null for an empty
        // page. Max over nullable DateTime skips nulls, so a page where no row parsed a date also
        // yields null.
        return new PendingSourceBatch
        {
            Table = PendingSourceTable.Customers,
            Records = records,
            MaxModifiedUtc = records.Count == 0 ? null : records.Max(record => record.ModifiedUtc)
        };
    }

    /// <summary>
    /// Walks tblCustomers backwards by CODE. Without a cursor it starts at the highest code; with
    /// one it returns codes strictly below roverCursor. Passing the last record's NaturalKey of one
    /// page as the next cursor continues the descent, and an empty page means no lower code
    /// remains.
    /// </summary>
    public async Task<PendingSourceBatch> ReadCustomerRoverBatchAsync(
        string? roverCursor,
        int maxRows,
        CancellationToken cancellationToken)
    {
        var safeMaxRows = Math.Max(1, maxRows);
        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadCustomerRoverBatchAsync",
            $"ENTER maxRows={safeMaxRows} cursor={DescribeCustomerCursor(roverCursor)}");

        if (string.IsNullOrWhiteSpace(settings.DrsOdbcConnectionString))
        {
            return EmptyCustomerBatch();
        }

        // The WHERE clause with its single placeholder is added only for a non-blank cursor. The
        // parameter below is bound under the identical test, so SQL and parameter count stay in
        // step.
        var whereClause = string.IsNullOrWhiteSpace(roverCursor)
            ? string.Empty
            : "WHERE CODE < ?\n";
        var sql = $"""
SELECT TOP {safeMaxRows} *
FROM tblCustomers
{whereClause}ORDER BY CODE DESC;
""";

        var records = new List<PendingSourceRecord>();
        await using var connection = new OdbcConnection(settings.DrsOdbcConnectionString);

        await connection.OpenAsync(cancellationToken);
        await using var command = new OdbcCommand(sql, connection);
        command.CommandTimeout = Math.Max(30, settings.PendingSyncOdbcCommandTimeoutSeconds);

        if (!string.IsNullOrWhiteSpace(roverCursor))
        {
            command.Parameters.Add(new OdbcParameter("@beforeCode", roverCursor.TrimEnd()));
        }

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
        PendingCustomerMapper.ValidateSchema(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));

        while (await reader.ReadAsync(cancellationToken))
        {
            records.Add(ReadRecord(PendingSourceTable.Customers, reader, modifiedColumn: null, naturalKeyExpression: "Code"));
        }

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadCustomerRoverBatchAsync",
            $"EXIT returned={records.Count} " +
            $"firstCursor={DescribeCustomerCursor(records.FirstOrDefault()?.NaturalKey)} " +
            $"lastCursor={DescribeCustomerCursor(records.LastOrDefault()?.NaturalKey)}");

        return new PendingSourceBatch
        {
            Table = PendingSourceTable.Customers,
            Records = records,
            MaxModifiedUtc = records.Count == 0 ? null : records.Max(record => record.ModifiedUtc)
        };
    }

    /// <summary>
    /// Forward-sync read for one table. It picks a modified column, may reset the watermark's null
    /// phase, chooses one SQL branch among A to E and binds the matching parameters. It then
    /// filters rows through IsAfterWatermark (except in branch C) and stops at safeMaxRows accepted
    /// rows. It does not advance LastNaturalKey or LastModifiedUtc itself; it returns
    /// MaxModifiedUtc and flips NullPhaseComplete once a null-date sweep comes back empty.
    /// </summary>
    public async Task<PendingSourceBatch> ReadBatchAsync(
        PendingSourceTable table,
        PendingTableWatermark watermark,
        int maxRows,
        int registerNumber,
        CancellationToken cancellationToken,
        string? preferredModifiedColumn = null)
    {
        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadBatchAsync",
            $"ENTER table={table} register={registerNumber} maxRows={maxRows} " +
            $"preferredModifiedColumn='{preferredModifiedColumn ?? "<none>"}' " +
            $"watermark[LastNaturalKey='{watermark.LastNaturalKey ?? "<null>"}' " +
            $"LastModifiedUtc={FormatDbg(watermark.LastModifiedUtc)} " +
            $"NullPhaseComplete={watermark.NullPhaseComplete} " +
            $"RoverLastNaturalKey='{watermark.RoverLastNaturalKey ?? "<null>"}' " +
            $"RoverComplete={watermark.RoverComplete}]");

        // The unconfigured case returns the incoming LastModifiedUtc as MaxModifiedUtc, so the
        // batch reports no progress instead of a null timestamp.
        if (string.IsNullOrWhiteSpace(settings.DrsOdbcConnectionString))
        {
            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadBatchAsync",
                $"EXIT table={table} register={registerNumber} reason=DrsOdbcConnectionString-not-configured records=0");
            return new PendingSourceBatch
            {
                Table = table,
                Records = new List<PendingSourceRecord>(),
                MaxModifiedUtc = watermark.LastModifiedUtc
            };
        }

        // All per-table shape data is resolved before connecting. ResolveTableName throws
        // ArgumentOutOfRangeException for an unmapped table before any connection is opened.
        var tableName = ResolveTableName(table, registerNumber);
        var modifiedColumnCandidates = ResolveModifiedColumns(table);
        // A caller-supplied preferred column takes priority over the candidate list, but only
        // if it actually appears in the candidate set for this table; otherwise a warning is
        // logged and the default candidate list is used.
        if (!string.IsNullOrWhiteSpace(preferredModifiedColumn) &&
            modifiedColumnCandidates.Contains(preferredModifiedColumn, StringComparer.OrdinalIgnoreCase))
        {
            // Narrowing to one candidate means the schema probe returns that column or null. It
            // does not fall back to the other candidates if the preferred one is missing from the
            // physical table.
            modifiedColumnCandidates = new[] { preferredModifiedColumn };
        }
        else if (!string.IsNullOrWhiteSpace(preferredModifiedColumn))
        {
            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadBatchAsync",
                $"table={table} register={registerNumber} " +
                $"preferredModifiedColumn='{preferredModifiedColumn}' not in candidates " +
                $"[{string.Join(",", modifiedColumnCandidates)}]; falling back to default resolution.",
                level: "WARN");
        }

        var naturalKeyExpression = ResolveNaturalKeyExpression(table);
        var orderByClause = ResolveOrderByClause(table);
        var safeMaxRows = Math.Max(1, maxRows);
        var records = new List<PendingSourceRecord>();
        var resultMaxModifiedUtc = watermark.LastModifiedUtc;

        // This one connection serves the schema probe, the main query and, for TOpenDetails, the
        // enrichment lookups.
        await using var connection = new OdbcConnection(settings.DrsOdbcConnectionString);
        await connection.OpenAsync(cancellationToken);

        string? modifiedColumn;
        try
        {
            // The probe returns the first candidate, in declared order, that the table really has.
            // It returns null when none exists, which routes the read to branch E.
            modifiedColumn = await ResolveExistingModifiedColumnAsync(
                connection,
                tableName,
                modifiedColumnCandidates,
                cancellationToken);
        }
        catch (OdbcException ex) when (registerNumber > 0)
        {
            // Only register-specific reads swallow a probe failure, returning an empty batch with
            // the unchanged watermark timestamp. With register 0 or below the OdbcException
            // propagates to the caller.
            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadBatchAsync",
                $"EXIT table={table} register={registerNumber} reason=schema-probe-failed(register>0) " +
                $"tableName={tableName} error={ex.Message}");
            return new PendingSourceBatch
            {
                Table = table,
                Records = new List<PendingSourceRecord>(),
                MaxModifiedUtc = watermark.LastModifiedUtc
            };
        }

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadBatchAsync",
            $"table={table} register={registerNumber} tableName={tableName} " +
            $"modifiedColumnCandidates=[{string.Join(",", modifiedColumnCandidates)}] " +
            $"resolvedModifiedColumn='{modifiedColumn ?? "<none>"}' " +
            $"naturalKeyExpression='{naturalKeyExpression}' orderByClause='{orderByClause}' " +
            $"safeMaxRows={safeMaxRows}");

        // Only tables with a single-column key are mapped. Composite-key tables get null, which
        // disables phase 1 paging and the key cursor in branch E.
        var primaryKeyColumn = ResolvePrimaryKeyColumn(table);

        // If we have a stamped checkpoint column and our current resolution picked a different one,
        // the table's primary modified column changed (e.g. first run was on Modified, this run is on
        // BusDate). Force a one-time reset of the null-phase postcondition so the new column's null-date
        // rows get re-swept; otherwise they stay stuck in source-column limbo.
        if (watermark.NullPhaseComplete
            && string.IsNullOrWhiteSpace(watermark.NullPhaseColumn)
            && !string.IsNullOrWhiteSpace(modifiedColumn))
        {
            // Legacy watermark — we don't know which column the NullPhaseComplete was stamped under.
            // Trust the stamp for tables that persist Modified/Created natively. For StoreCredits and
            // Customers the checkpoint was stamped under the DATE_USED/ENT_DATE source columns, so
            // give them the one-time sweep under the now-known column so the backlog gets re-checked.
            if (table == PendingSourceTable.StoreCredits || table == PendingSourceTable.Customers)
            {
                LocalDiagnosticLogger.Write(
                    "OdbcPendingDrsSourceReader.ReadBatchAsync",
                    $"table={table} register={registerNumber} " +
                    $"legacy checkpoint has NullPhaseComplete=true but no NullPhaseColumn stamp; " +
                    $"one-time reset to re-sweep null-date rows for current column '{modifiedColumn}'.",
                    level: "WARN");
                watermark.NullPhaseComplete = false;
                watermark.LastNaturalKey = null;
            }
        }

        if (watermark.NullPhaseComplete
            && !string.IsNullOrWhiteSpace(watermark.NullPhaseColumn)
            && !string.IsNullOrWhiteSpace(modifiedColumn)
            && !string.Equals(watermark.NullPhaseColumn, modifiedColumn, StringComparison.OrdinalIgnoreCase))
        {
            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadBatchAsync",
                $"table={table} register={registerNumber} " +
                $"modified-column changed from '{watermark.NullPhaseColumn}' to '{modifiedColumn}'; " +
                $"resetting NullPhaseComplete and LastNaturalKey to re-sweep null-date rows for new column.",
                level: "WARN");
            // Both fields are reset together. NullPhaseComplete=false sends this call into branch
            // C, and a null LastNaturalKey binds an empty string as the PK cursor, so the sweep
            // restarts from the beginning. Branch C then stamps NullPhaseColumn with the new
            // column.
            watermark.NullPhaseComplete = false;
            watermark.LastNaturalKey = null;
        }

        DateTime? historicalCutoffUtc = null;
        // The days come from a per-table settings map keyed by the enum name, such as
        // "StoreCredits". A value of 30 gives a cutoff 30 days before the current local time;
        // zero, negative or missing entries, or a table with no modified column, leave it null.
        // Only branches A and B apply it, so NULL-dated rows in C and D are never cut off.
        if (!string.IsNullOrWhiteSpace(modifiedColumn)
            && settings.PendingSyncTableHistoricalCutoffDaysOverride is not null
            && settings.PendingSyncTableHistoricalCutoffDaysOverride.TryGetValue(table.ToString(), out var cutoffDays)
            && cutoffDays > 0)
        {
            historicalCutoffUtc = DateTime.Now.AddDays(-cutoffDays);
        }

        // usePhase1 needs a modified column, an unfinished null phase and a single primary key.
        // usePhase2 needs a modified column and an existing timestamp. Phase 1 is tested first, so
        // an unfinished null sweep wins even when LastModifiedUtc is already set.
        var useModifiedWatermark = !string.IsNullOrWhiteSpace(modifiedColumn);
        var usePhase1 = useModifiedWatermark
            && !watermark.NullPhaseComplete
            && primaryKeyColumn is not null;
        var usePhase2 = useModifiedWatermark
            && watermark.LastModifiedUtc.HasValue;

        string sql;
        string primaryBranch;
        // Branch E is for tables with no usable modified column. Progress then depends solely on
        // the natural key: with a key cursor and a single primary key, the query starts after the
        // cursor, and IsAfterWatermark checks every row.
        var useKeyCursor = primaryKeyColumn is not null && !string.IsNullOrWhiteSpace(watermark.LastNaturalKey);
        if (!useModifiedWatermark)
        {
            // With no cursor the query takes the first safeMaxRows rows in key order. With a
            // cursor only keys above it are fetched, and TOP still caps the page.
            var keyCursorClause = useKeyCursor ? $"WHERE {primaryKeyColumn} > ?\n" : string.Empty;
            sql = $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
{keyCursorClause}ORDER BY {orderByClause};
""";
            primaryBranch = "E(no-modified-column)";
        }
        else if (usePhase1 && primaryKeyColumn is not null)
        {
            // Branch C — phase 1 null-date sweep (FDM Receive_Records parity).
            // Walk only rows where the modified column is NULL, paginating by PK.
            // No modified-column predicate, no historical cutoff (NULL rows would
            // be excluded by the cutoff, leaving them permanently unsynced — the
            // exact bug this branch exists to fix for StoreCredits).
            sql = $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
WHERE {modifiedColumn} IS NULL
  AND {primaryKeyColumn} > ?
ORDER BY {primaryKeyColumn};
""";
            primaryBranch = $"C(phase1-nulldate,pk={primaryKeyColumn})";
            // Stamping NullPhaseColumn records which column this sweep belongs to; the two reset
            // checks above compare against it on later calls.
            watermark.NullPhaseColumn = modifiedColumn;
        }
        // ---------------------------------------------------------------------
        // Branch A — FDM Receive_Records CreatedModified=1 equivalent
        //
        // Composite forward predicate ((? IS NULL) OR (col > ?) OR (col = ?))
        // is byte-for-byte what FDM's Records.CreatedModified mode produces
        // (FDM SaleExtractsSet.pas + Odbc.pas F039). DO NOT simplify to a
        // plain ts > ? compare — hour-rollover silently misses rows that are
        // write-committed but not yet read when the watermark advances.
        // ---------------------------------------------------------------------
        else if (usePhase2)
        {
            // There is no TOP here: the query returns everything from the watermark onward and the
            // read loop stops after safeMaxRows accepted rows. A timestamp is always bound on this
            // path, so the (? IS NULL) arm is false. Rows stamped exactly at the watermark are
            // fetched again, and IsAfterWatermark skips those already delivered: with a watermark
            // at 10:00 and key 5, a 10:00 row with key 7 passes while key 5 and lower are
            // rejected.
            var cutoffClause = historicalCutoffUtc.HasValue
                ? $"  AND ({modifiedColumn} >= ?)\n"
                : string.Empty;
            sql = $"""
SELECT *
FROM {tableName}
WHERE (
  (? IS NULL)
  OR ({modifiedColumn} > ?)
  OR ({modifiedColumn} = ?)
)
{cutoffClause}ORDER BY {modifiedColumn}, {orderByClause};
""";
            primaryBranch = "A(dated-progression)";
        }
        // The remaining cases (phase 2 start, or phase 1 with no primaryKeyColumn mapping)
        // are full-table-scan fallbacks.
        else if (watermark.NullPhaseComplete)
        {
            // Phase 2 start: dated rows only, NO null rows.
            var cutoffSuffix = historicalCutoffUtc.HasValue
                ? $"  AND ({modifiedColumn} >= ?)\n"
                : string.Empty;
            // Every dated row qualifies, oldest timestamp first, and TOP caps the page. With no
            // LastModifiedUtc and NullPhaseComplete set, IsAfterWatermark accepts every row read
            // here.
            sql = $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
WHERE {modifiedColumn} IS NOT NULL
{cutoffSuffix}ORDER BY {modifiedColumn}, {orderByClause};
""";
            primaryBranch = "B(phase2-start)";
        }
        else if (primaryKeyColumn is not null)
        {
            // Phase 1 fallback paginating by PK.
            sql = $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
WHERE {modifiedColumn} IS NULL
  AND {primaryKeyColumn} > ?
ORDER BY {primaryKeyColumn};
""";
            primaryBranch = $"C(phase1-nulldate,pk={primaryKeyColumn})";
            watermark.NullPhaseColumn = modifiedColumn;
        }
        else
        {
            // This branch is reached only when the table has no single primary key, the null phase
            // is not complete, and no dated watermark exists. Past a key cursor there is no TOP: the
            // read loop skips the rows already sent and stops at safeMaxRows instead.
            var topClause = watermark.LastModifiedUtc.HasValue || !string.IsNullOrWhiteSpace(watermark.LastNaturalKey)
                ? string.Empty
                : $"TOP {safeMaxRows} ";
            // The DBNull bound below makes (? IS NULL) true, so the SQL returns every row.
            // IsAfterWatermark then keeps only rows with no timestamp whose key lies above
            // LastNaturalKey.
            sql = $"""
SELECT {topClause}*
FROM {tableName}
WHERE (
  (? IS NULL)
  OR ({modifiedColumn} > ?)
  OR ({modifiedColumn} = ?)
)
ORDER BY {modifiedColumn}, {orderByClause};
""";
            primaryBranch = "D(phase1-fallback-multipk)";
        }

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadBatchAsync",
            $"table={table} register={registerNumber} branch={primaryBranch} " +
            $"historicalCutoffUtc={FormatDbg(historicalCutoffUtc)} SQL={FormatSqlForLog(sql)}");

        await using var command = new OdbcCommand(sql, connection);
        command.CommandTimeout = Math.Max(30, settings.PendingSyncOdbcCommandTimeoutSeconds);

        // The parameter setup below must mirror the branch chosen above. The placeholder count and
        // order differ per branch: one for C, three plus an optional cutoff for A, zero or one for
        // B, three for D, and zero or one for E.
        if (!string.IsNullOrWhiteSpace(modifiedColumn))
        {
            if (usePhase1 && primaryKeyColumn is not null)
            {
                // Phase 1: single cursor param (PK of last row read).
                var pkCursor = watermark.LastNaturalKey ?? string.Empty;
                command.Parameters.Add(new OdbcParameter("@p0", pkCursor));
            }
            else if (watermark.LastModifiedUtc.HasValue)
            {
                // Branch A: one timestamp fills all three placeholders of the composite predicate,
                // and the cutoff goes fourth, matching the order of ? in the SQL.
                var ts = (object)watermark.LastModifiedUtc.Value;
                command.Parameters.Add(new OdbcParameter("@p0", ts));
                command.Parameters.Add(new OdbcParameter("@p1", ts));
                command.Parameters.Add(new OdbcParameter("@p2", ts));
                if (historicalCutoffUtc.HasValue)
                {
                    command.Parameters.Add(new OdbcParameter("@p3", historicalCutoffUtc.Value));
                }
            }
            else if (watermark.NullPhaseComplete)
            {
                // Branch B (phase 2 start): single param for the optional historical cutoff —
                // no row-level liveness predicate, no null filter.
                if (historicalCutoffUtc.HasValue)
                {
                    command.Parameters.Add(new OdbcParameter("@p0", historicalCutoffUtc.Value));
                }
            }
            else
            {
                // Branch D: LastModifiedUtc is always null on this path, so DBNull fills all three
                // placeholders.
                var ts = watermark.LastModifiedUtc.HasValue ? (object)watermark.LastModifiedUtc.Value : DBNull.Value;
                command.Parameters.Add(new OdbcParameter("@p0", ts));
                command.Parameters.Add(new OdbcParameter("@p1", ts));
                command.Parameters.Add(new OdbcParameter("@p2", ts));
            }
        }
        else if (useKeyCursor)
        {
            // Branch E with a key cursor binds the raw LastNaturalKey string for the single PK
            // comparison.
            command.Parameters.Add(new OdbcParameter("@p0", watermark.LastNaturalKey));
        }

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadBatchAsync",
            $"table={table} register={registerNumber} boundParams=[{FormatParamsForLog(command.Parameters)}]");

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);

        // Branch C rows are accepted as read: the PK predicate in SQL already paginates them.
        var isBranchC = primaryBranch.StartsWith("C(", StringComparison.Ordinal);

        // These counters and first/last markers feed only the exit log line; they do not affect
        // which rows are returned.
        var rowsRead = 0;
        var rowsAccepted = 0;
        var rowsRejected = 0;
        string? firstAcceptedKey = null;
        string? lastAcceptedKey = null;
        DateTime? firstAcceptedMod = null;
        DateTime? lastAcceptedMod = null;
        string? firstRejectedKey = null;
        string? firstRejectReason = null;

        while (await reader.ReadAsync(cancellationToken))
        {
            rowsRead++;
            var record = ReadRecord(table, reader, modifiedColumn, naturalKeyExpression);
            var rejectReason = string.Empty;

            // Per-row watermark filter for every branch except C. Phase 1 uses the PK
            // predicate in SQL and skips this filter.
            var dateFilterPass = isBranchC || IsAfterWatermark(record, watermark, useModifiedWatermark, out rejectReason);

            // A rejected row is skipped rather than ending the loop. A branch without TOP, such as
            // A or D past a cursor, therefore keeps reading until enough rows pass or the result
            // set ends. Only the first rejection is kept for the log.
            if (!dateFilterPass)
            {
                rowsRejected++;
                if (firstRejectedKey is null)
                {
                    firstRejectedKey = record.NaturalKey;
                    firstRejectReason = rejectReason;
                }
                continue;
            }

            records.Add(record);
            rowsAccepted++;
            if (firstAcceptedKey is null)
            {
                firstAcceptedKey = record.NaturalKey;
                firstAcceptedMod = record.ModifiedUtc;
            }
            lastAcceptedKey = record.NaturalKey;
            lastAcceptedMod = record.ModifiedUtc;

            // MaxModifiedUtc only climbs. With a watermark at 09:00, accepted rows at 09:30 and
            // 09:10 give 09:30, and a row without a timestamp leaves it unchanged.
            if (record.ModifiedUtc.HasValue)
            {
                if (resultMaxModifiedUtc is null
                    || record.ModifiedUtc.Value > resultMaxModifiedUtc.Value)
                {
                    resultMaxModifiedUtc = record.ModifiedUtc;
                }
            }
            // The cap counts accepted rows, not rows read. In branch A a page may read many
            // rejected replays before it fills.
            if (records.Count >= safeMaxRows)
            {
                break;
            }
        }

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadBatchAsync",
            $"EXIT table={table} register={registerNumber} branch={primaryBranch} " +
            $"rowsRead={rowsRead} accepted={rowsAccepted} rejected={rowsRejected} " +
            $"firstAcceptedKey='{firstAcceptedKey ?? "<none>"}' lastAcceptedKey='{lastAcceptedKey ?? "<none>"}' " +
            $"firstAcceptedMod={FormatDbg(firstAcceptedMod)} lastAcceptedMod={FormatDbg(lastAcceptedMod)} " +
            $"firstRejectedKey='{firstRejectedKey ?? "<none>"}' firstRejectReason='{firstRejectReason ?? "<none>"}' " +
            $"resultMaxModifiedUtc={FormatDbg(resultMaxModifiedUtc)}");

        // If Branch C query returned zero rows, the null-date sweep is complete —
        // flip the postcondition flag so the next table sync moves on to the dated phase.
        if (rowsRead == 0 && !string.IsNullOrWhiteSpace(modifiedColumn) && !watermark.NullPhaseComplete)
        {
            // With a primary key and an open null phase the query was always branch C, so zero
            // rows means no NULL-dated row lies above the cursor. A table without a single primary
            // key never completes its null phase here.
            if (primaryKeyColumn is not null)
            {
                watermark.NullPhaseComplete = true;
                watermark.NullPhaseColumn = modifiedColumn;
                LocalDiagnosticLogger.Write(
                    "OdbcPendingDrsSourceReader.ReadBatchAsync",
                    $"table={table} register={registerNumber} " +
                    $"Branch C exhausted for column '{modifiedColumn}'; flipping NullPhaseComplete=true.",
                    level: "INFO");
            }
        }

        // Only TOpenDetails pages are enriched. Enrichment runs after filtering, so the lookups
        // cover just the rows being returned.
        if (table == PendingSourceTable.TOpenDetails && records.Count > 0)
        {
            await EnrichTOpenDetailsAsync(connection, records, cancellationToken);
        }

        return new PendingSourceBatch
        {
            Table = table,
            Records = records,
            MaxModifiedUtc = resultMaxModifiedUtc
        };
    }

    /// <summary>
    /// Reads the most recent rows of a table (those whose modified column falls inside the recent
    /// window) for every modified column that exists on the table, keeping the newest record per
    /// natural key, and returns at most <paramref name="maxRows"/> of them, newest first.
    /// </summary>
    public async Task<PendingSourceBatch> ReadRecentBatchAsync(
        PendingSourceTable table,
        int maxRows,
        int recentWindowDays,
        int registerNumber,
        CancellationToken cancellationToken)
    {
        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadRecentBatchAsync",
            $"ENTER table={table} register={registerNumber} maxRows={maxRows} recentWindowDays={recentWindowDays}");

        if (string.IsNullOrWhiteSpace(settings.DrsOdbcConnectionString))
        {
            return new PendingSourceBatch
            {
                Table = table,
                Records = new List<PendingSourceRecord>(),
                MaxModifiedUtc = null
            };
        }

        var tableName = ResolveTableName(table, registerNumber);
        var modifiedColumnCandidates = ResolveModifiedColumns(table);
        var naturalKeyExpression = ResolveNaturalKeyExpression(table);
        var orderByClause = ResolveOrderByClause(table);
        var safeMaxRows = Math.Max(1, maxRows);

        await using var connection = new OdbcConnection(settings.DrsOdbcConnectionString);
        await connection.OpenAsync(cancellationToken);

        IReadOnlyList<string> modifiedColumns;
        try
        {
            modifiedColumns = await ResolveExistingModifiedColumnsAsync(
                connection,
                tableName,
                modifiedColumnCandidates,
                cancellationToken);
        }
        catch (OdbcException) when (registerNumber > 0)
        {
            return new PendingSourceBatch
            {
                Table = table,
                Records = new List<PendingSourceRecord>(),
                MaxModifiedUtc = null
            };
        }

        // A table with none of its candidate columns, such as Categories with an empty list,
        // yields an empty batch because there is no date to window on.
        if (modifiedColumns.Count == 0)
        {
            return new PendingSourceBatch
            {
                Table = table,
                Records = new List<PendingSourceRecord>(),
                MaxModifiedUtc = null
            };
        }

        // The window reaches at least one day back from local now. recentWindowDays of 0 or 1 both
        // give now minus one day, and 7 gives now minus seven days.
        var recentCutoffUtc = DateTime.Now.AddDays(-Math.Max(1, recentWindowDays));
        var recentRecordsByNaturalKey = new Dictionary<string, PendingSourceRecord>(StringComparer.Ordinal);

        // One query runs per existing column, each capped at safeMaxRows and newest first. A
        // StoreCredits table with both DATE_ISS and DATE_USED can therefore read up to twice
        // safeMaxRows rows before the merge.
        foreach (var modifiedColumn in modifiedColumns)
        {
            var sql = $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
WHERE {modifiedColumn} >= ?
ORDER BY {modifiedColumn} DESC, {orderByClause} DESC;
""";

            await using var command = new OdbcCommand(sql, connection);
            command.CommandTimeout = Math.Max(30, settings.PendingSyncOdbcCommandTimeoutSeconds);
            command.Parameters.Add(new OdbcParameter("@p0", recentCutoffUtc));
            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadRecentBatchAsync",
                $"table={table} register={registerNumber} column='{modifiedColumn}' cutoff={FormatDbg(recentCutoffUtc)} " +
                $"SQL={FormatSqlForLog(sql)}");

            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
            var columnRowsRead = 0;
            while (await reader.ReadAsync(cancellationToken))
            {
                columnRowsRead++;
                // ModifiedUtc is taken from the column this query filtered on, so the same row
                // read through two columns carries two different timestamps.
                var record = ReadRecord(table, reader, modifiedColumn, naturalKeyExpression);

                // Keeps the newest copy per natural key. Nullable.Compare ranks null below any
                // date, so a timestamped copy replaces a null one, and equal timestamps keep the
                // first copy seen.
                if (!recentRecordsByNaturalKey.TryGetValue(record.NaturalKey, out var existing) ||
                    Nullable.Compare(record.ModifiedUtc, existing.ModifiedUtc) > 0)
                {
                    recentRecordsByNaturalKey[record.NaturalKey] = record;
                }
            }

            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadRecentBatchAsync",
                $"table={table} register={registerNumber} column='{modifiedColumn}' rowsRead={columnRowsRead}");
        }

        // Merged rows are sorted newest first, with the natural key as a descending ordinal
        // tie-break. They are then trimmed back to safeMaxRows, so the result never exceeds the
        // cap even after several column queries.
        var ordered = recentRecordsByNaturalKey.Values
            .OrderByDescending(record => record.ModifiedUtc)
            .ThenByDescending(record => record.NaturalKey, StringComparer.Ordinal)
            .Take(safeMaxRows)
            .ToList();

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadRecentBatchAsync",
            $"EXIT table={table} register={registerNumber} " +
            $"distinctRecords={recentRecordsByNaturalKey.Count} returned={ordered.Count} " +
            $"maxModifiedUtc={FormatDbg(ordered.Count > 0 ? ordered.Max(r => r.ModifiedUtc) : null)}");

        if (table == PendingSourceTable.TOpenDetails && ordered.Count > 0)
        {
            await EnrichTOpenDetailsAsync(connection, ordered, cancellationToken);
        }

        return new PendingSourceBatch
        {
            Table = table,
            Records = ordered,
            MaxModifiedUtc = ordered.Count > 0 ? ordered.Max(record => record.ModifiedUtc) : null
        };
    }

    /// <summary>
    /// Walks a table backwards in natural-key order without looking at any watermark. With no
    /// cursor it returns the highest keys, optionally limited to rows at or after the historical
    /// cutoff; with a cursor it returns keys strictly below it. Rows are not filtered further and
    /// come back in descending key order, so the last record holds the smallest key in the page.
    /// </summary>
    public async Task<PendingSourceBatch> ReadRoverBatchAsync(
        PendingSourceTable table,
        string? roverCursor,
        int maxRows,
        int registerNumber,
        CancellationToken cancellationToken)
    {
        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadRoverBatchAsync",
            $"ENTER table={table} register={registerNumber} maxRows={maxRows} roverCursor='{roverCursor ?? "<null>"}'");

        if (string.IsNullOrWhiteSpace(settings.DrsOdbcConnectionString))
        {
            return new PendingSourceBatch
            {
                Table = table,
                Records = new List<PendingSourceRecord>(),
                MaxModifiedUtc = null
            };
        }

        var tableName = ResolveTableName(table, registerNumber);
        var modifiedColumnCandidates = ResolveModifiedColumns(table);
        var naturalKeyExpression = ResolveNaturalKeyExpression(table);
        // The key columns drive both the descending sort and the cursor predicate, and the
        // cursor's pipe-separated parts must follow this same column order.
        var keyColumns = ResolveNaturalKeyColumns(table);
        var orderByClause = BuildDescendingOrderByClause(keyColumns);
        var safeMaxRows = Math.Max(1, maxRows);
        var records = new List<PendingSourceRecord>();

        await using var connection = new OdbcConnection(settings.DrsOdbcConnectionString);
        await connection.OpenAsync(cancellationToken);

        string? modifiedColumn;
        try
        {
            modifiedColumn = await ResolveExistingModifiedColumnAsync(
                connection,
                tableName,
                modifiedColumnCandidates,
                cancellationToken);
        }
        catch (OdbcException) when (registerNumber > 0)
        {
            return new PendingSourceBatch
            {
                Table = table,
                Records = new List<PendingSourceRecord>(),
                MaxModifiedUtc = null
            };
        }

        // The cutoff uses the same rule as the inline cutoff in ReadBatchAsync; it stays null when
        // no modified column was found.
        var historicalCutoffUtc = ResolveHistoricalCutoff(table, modifiedColumn);

        string sql;
        string[] cursorParts = [];
        List<OdbcParameter> parameters = [];
        if (string.IsNullOrWhiteSpace(roverCursor))
        {
            // The cutoff predicate is added only when both a cutoff and a modified column exist,
            // and the parameter binding further down repeats that exact test.
            var whereClause = historicalCutoffUtc.HasValue && !string.IsNullOrWhiteSpace(modifiedColumn)
                ? $"WHERE {modifiedColumn} >= ?\n"
                : string.Empty;
            sql = $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
{whereClause}
ORDER BY {orderByClause};
""";
        }
        else
        {
            // Splitting on '|' reverses BuildNaturalKey's join, so a record's NaturalKey passed
            // back as the cursor yields one part per key column.
            cursorParts = roverCursor.Split('|');
            sql = BuildRoverWhereClause(
                keyColumns,
                cursorParts,
                safeMaxRows,
                tableName,
                orderByClause,
                modifiedColumn,
                historicalCutoffUtc,
                out parameters);
        }

        await using var command = new OdbcCommand(sql, connection);
        command.CommandTimeout = Math.Max(30, settings.PendingSyncOdbcCommandTimeoutSeconds);

        if (string.IsNullOrWhiteSpace(roverCursor))
        {
            if (historicalCutoffUtc.HasValue && !string.IsNullOrWhiteSpace(modifiedColumn))
            {
                command.Parameters.Add(new OdbcParameter("@cutoff", historicalCutoffUtc.Value));
            }
            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadRoverBatchAsync",
                $"table={table} register={registerNumber} branch=rover-init " +
                $"historicalCutoffUtc={FormatDbg(historicalCutoffUtc)} SQL={FormatSqlForLog(sql)} " +
                $"boundParams=[{FormatParamsForLog(command.Parameters)}]");
        }
        else
        {
            // The builder returns its parameters already in placeholder order, so they are
            // appended unchanged.
            foreach (var parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }
            LocalDiagnosticLogger.Write(
                "OdbcPendingDrsSourceReader.ReadRoverBatchAsync",
                $"table={table} register={registerNumber} branch=rover-resume cursorParts=[{string.Join("|", cursorParts)}] " +
                $"historicalCutoffUtc={FormatDbg(historicalCutoffUtc)} SQL={FormatSqlForLog(sql)} " +
                $"boundParams=[{FormatParamsForLog(command.Parameters)}]");
        }

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            records.Add(ReadRecord(table, reader, modifiedColumn, naturalKeyExpression));
        }

        LocalDiagnosticLogger.Write(
            "OdbcPendingDrsSourceReader.ReadRoverBatchAsync",
            $"EXIT table={table} register={registerNumber} returned={records.Count} " +
            $"firstKey='{(records.Count > 0 ? records[0].NaturalKey : "<none>")}' " +
            $"lastKey='{(records.Count > 0 ? records[^1].NaturalKey : "<none>")}' " +
            $"maxModifiedUtc={FormatDbg(records.Count > 0 ? records.Max(r => r.ModifiedUtc) : null)}");

        return new PendingSourceBatch
        {
            Table = table,
            Records = records,
            MaxModifiedUtc = records.Count > 0 ? records.Max(record => record.ModifiedUtc) : null
        };
    }

    /// <summary>
    /// Builds a keyset query for keys strictly below the cursor in descending order. For one key
    /// column the predicate is col &lt; ?. For several it expands the tuple comparison into OR-ed
    /// prefixes: for TransID, LineSequence and cursor "42|3" it is (TransID &lt; ?) OR (TransID = ?
    /// AND LineSequence &lt; ?), bound to 42, then 42 and 3. The cutoff parameter, when used, is
    /// added last to match its place after the key predicate.
    /// </summary>
    internal static string BuildRoverWhereClause(
        string[] keyColumns,
        string[] cursorParts,
        int safeMaxRows,
        string tableName,
        string orderByClause,
        string? modifiedColumn,
        DateTime? historicalCutoffUtc,
        out List<OdbcParameter> parameters)
    {
        parameters = [];
        if (keyColumns.Length == 1)
        {
            // An empty parts array binds an empty string. CreateRoverKeyParameter turns that into
            // a string parameter for plain columns and a FormatException for date or time columns.
            var lastSeen = cursorParts.Length > 0 ? cursorParts[0] : string.Empty;
            parameters.Add(CreateRoverKeyParameter("@k0", keyColumns[0], lastSeen));

            var cutoffSuffix = historicalCutoffUtc.HasValue && !string.IsNullOrWhiteSpace(modifiedColumn)
                ? $"  AND {modifiedColumn} >= ?\n"
                : string.Empty;
            if (historicalCutoffUtc.HasValue && !string.IsNullOrWhiteSpace(modifiedColumn))
            {
                parameters.Add(new OdbcParameter("@cutoff", historicalCutoffUtc.Value));
            }

            return $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
WHERE {keyColumns[0]} < ?
{cutoffSuffix}ORDER BY {orderByClause};
""";
        }

        var conditions = new List<string>(keyColumns.Length);
        for (var i = 0; i < keyColumns.Length; i++)
        {
            // Condition i pins the first i columns to their cursor values with = and requires
            // column i to lie below its cursor value. OR-ing all conditions selects every key that
            // sorts lexicographically before the cursor.
            var parts = new List<string>(i + 1);
            for (var j = 0; j < i; j++)
            {
                var lastSeen = cursorParts.Length > j ? cursorParts[j] : string.Empty;
                parts.Add($"{keyColumns[j]} = ?");
                parameters.Add(CreateRoverKeyParameter($"@k{i}_{j}", keyColumns[j], lastSeen));
            }
            var lt = cursorParts.Length > i ? cursorParts[i] : string.Empty;
            parts.Add($"{keyColumns[i]} < ?");
            parameters.Add(CreateRoverKeyParameter($"@k{i}_lt", keyColumns[i], lt));
            conditions.Add("(" + string.Join(" AND ", parts) + ")");
        }
        var cutoffSuffixComposite = historicalCutoffUtc.HasValue && !string.IsNullOrWhiteSpace(modifiedColumn)
            ? $"  AND {modifiedColumn} >= ?\n"
            : string.Empty;
        if (historicalCutoffUtc.HasValue && !string.IsNullOrWhiteSpace(modifiedColumn))
        {
            parameters.Add(new OdbcParameter("@cutoff", historicalCutoffUtc.Value));
        }
        return $"""
SELECT TOP {safeMaxRows} *
FROM {tableName}
WHERE ({string.Join(" OR ", conditions)})
{cutoffSuffixComposite}ORDER BY {orderByClause};
""";
    }

    /// <summary>
    /// Types each cursor part by its column. AdjDate and BusDate become Date parameters, AdjTime a
    /// Decimal or Time, anything that parses as an invariant integer (such as "42") an Int, and all
    /// else a string. A date or time part that does not parse throws FormatException, which ends
    /// the read.
    /// </summary>
    private static OdbcParameter CreateRoverKeyParameter(string name, string column, string value)
    {
        if (column is "AdjDate" or "BusDate")
        {
            if (!TryParseRoverDate(value, out var date))
            {
                throw new FormatException($"Rover cursor value '{value}' is not a valid date for column {column}.");
            }
            return new OdbcParameter(name, OdbcType.Date) { Value = date.Date };
        }

        if (column == "AdjTime")
        {
            // Parse as decimal first (ODBC delivers numeric time values as DECIMAL); fall back to
            // TimeSpan for safety if the driver returns a time literal instead.
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalTime)
                || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out decimalTime))
            {
                // Invariant culture is tried first, so "1.5" parses as 1.5 whatever the machine's
                // culture; the current-culture retry runs only when the invariant parse fails.
                return new OdbcParameter(name, OdbcType.Decimal) { Value = decimalTime };
            }

            if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var span))
            {
                return new OdbcParameter(name, OdbcType.Time) { Value = span };
            }

            throw new FormatException($"Rover cursor value '{value}' is not a valid time for column {column}.");
        }

        // Integer detection goes by content, not by column, so a numeric-looking code in a text
        // column is also bound as Int.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
        {
            return new OdbcParameter(name, OdbcType.Int) { Value = integer };
        }

        return new OdbcParameter(name, value);
    }

    /// <summary>
    /// Accepts the round-trip "O" text that FormatNaturalKeyValue writes for DateTime keys, trying
    /// invariant culture first and the current culture second.
    /// </summary>
    private static bool TryParseRoverDate(string value, out DateTime date)
    {
        return DateTime.TryParse(
                   value,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite
                                                    | DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind,
                   out date) ||
               DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date);
    }

    /// <summary>
    /// Appends DESC to every key column, so TransID, LineSequence becomes "TransID DESC,
    /// LineSequence DESC", the order the rover predicates page through.
    /// </summary>
    internal static string BuildDescendingOrderByClause(IReadOnlyList<string> keyColumns)
    {
        return string.Join(", ", keyColumns.Select(column => column + " DESC"));
    }

    /// <summary>
    /// Compares pipe-joined keys part by part in key-column order and stops at the first
    /// difference. Parts missing from either side count as empty strings, and parts beyond the
    /// table's key-column count are ignored. For TrxSalesDet, "7|10" is greater than "7|9" because
    /// the second parts compare as integers.
    /// </summary>
    internal static int CompareNaturalKeys(PendingSourceTable table, string left, string right)
    {
        var leftParts = left.Split('|');
        var rightParts = right.Split('|');
        var keyColumns = ResolveNaturalKeyColumns(table);

        for (var i = 0; i < keyColumns.Length; i++)
        {
            var leftPart = leftParts.Length > i ? leftParts[i] : string.Empty;
            var rightPart = rightParts.Length > i ? rightParts[i] : string.Empty;
            var comparison = CompareNaturalKeyPart(leftPart, rightPart);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return 0;
    }

    /// <summary>
    /// A typed compare needs both sides to parse as the same kind: "10" against "9" compares as
    /// integers (10 &gt; 9), and two dates compare as dates. Any mixed or unparsed pair, such as
    /// "10" against "A1", falls back to ordinal text order. The integer and date parses here use
    /// the current culture.
    /// </summary>
    private static int CompareNaturalKeyPart(string left, string right)
    {
        if (int.TryParse(left, out var leftInt) && int.TryParse(right, out var rightInt))
        {
            return leftInt.CompareTo(rightInt);
        }

        if (DateTime.TryParse(left, out var leftDate) && DateTime.TryParse(right, out var rightDate))
        {
            return leftDate.CompareTo(rightDate);
        }

        return string.Compare(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// Column order here sets the part order used by BuildNaturalKey, CompareNaturalKeys and the
    /// rover cursor. Reordering it changes the form of every key and cursor produced from then on.
    /// </summary>
    private static string[] ResolveNaturalKeyColumns(PendingSourceTable table)
    {
        return table switch
        {
            PendingSourceTable.TOpenHeaders => ["TransID"],
            PendingSourceTable.TOpenDetails => ["TransID", "LineSequence"],
            PendingSourceTable.TOpenTenders => ["TransID", "LineSequence"],
            PendingSourceTable.TrxSalesHead => ["TrxNo"],
            PendingSourceTable.TrxSalesDet => ["TrxNo", "Numb"],
            PendingSourceTable.SecUsers => ["UserID"],
            PendingSourceTable.SalesPersonHistory => ["Cashier", "BusDate"],
            PendingSourceTable.StoreCredits => ["Code"],
            PendingSourceTable.Customers => ["Code"],
            PendingSourceTable.Categories => ["CatCode"],
            PendingSourceTable.SubCategories => ["SubCatCode"],
            PendingSourceTable.InvAdjustments => ["ItemCode", "IsubCode", "AdjDate", "AdjTime"],
            _ => throw new ArgumentOutOfRangeException(nameof(table), table, null)
        };
    }

    // DRS legacy parity column distinctions:
    //   CreatedBy / ModifiedBy = tblUsers.UserID foreign key (legacy Sales sales process only)
    //   CreatedByDrsUserId / ModifiedByDrsUserId / ClosedByDrsUserId = DRS SecUsers.UserID foreign key
    // Source response of RETAILASSISTANT > DRS direction must carry the DRS-namespace value.
    // DATE_ISS/DATE_USED/EXP_DATE/TRX_CODE = DRS-only column names for StoreCredits row; legacy
    // CustCredits uses DateIssued/DateUsed/Exp_Date/Name and is the FDM equivalent. The C# local extract reads
    // the DRS column set via SELECT * FROM tblPmtStoreCredits, so the canonical DRS keys
    // are preserved verbatim — these aliases expose the same value under the legacy key so
    // any downstream consumer that still uses the FDM name resolves the raw value correctly.
    private static readonly Dictionary<string, string> DrsColumnAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CreatedBy"]              = "CreatedByDrsUserId",
        ["ModifiedBy"]             = "ModifiedByDrsUserId",
        ["ClosedBy"]               = "ClosedByDrsUserId",
        ["DATE_ISS"]               = "DateIssued",
        ["DATE_USED"]              = "DateUsed",
        ["EXP_DATE"]               = "ExpDate",
        ["TRX_CODE"]               = "TrxCode",
    };

    /// <summary>
    /// Copies every column of the current row into a case-insensitive dictionary, with database
    /// NULL stored as null, and adds the alias entries. It then derives the natural key, business
    /// date and timestamp from that dictionary. Columns are visited in ordinal order, as the
    /// SequentialAccess readers used by every caller require.
    /// </summary>
    private static PendingSourceRecord ReadRecord(
        PendingSourceTable table,
        System.Data.Common.DbDataReader reader,
        string? modifiedColumn,
        string naturalKeyExpression)
    {
        var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < reader.FieldCount; i++)
        {
            var columnName = reader.GetName(i);
            var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
            fields[columnName] = value == DBNull.Value ? null : value;

            // An aliased column also appears under its second name with the same value; for
            // example a DATE_USED column is stored under both DATE_USED and DateUsed.
            if (DrsColumnAliases.TryGetValue(columnName, out var legacyName))
            {
                fields[legacyName] = fields[columnName];
            }
        }

        var naturalKey = BuildNaturalKey(table, fields, naturalKeyExpression);

        if (table == PendingSourceTable.Customers)
        {
            // Customer.Code is a padded char column; DRS-era rows are padded with spaces but
            // identical in trimmed form ("123" vs "123  "), so trimming keeps natural keys
            // comparable across senders.
            naturalKey = naturalKey.TrimEnd();
        }

        var busDate = ResolveBusDate(table, fields);
        var modifiedUtc = ResolveModifiedUtc(fields, modifiedColumn);

        return new PendingSourceRecord
        {
            Table = table,
            NaturalKey = naturalKey,
            BusDate = busDate,
            ModifiedUtc = modifiedUtc,
            Fields = fields
        };
    }

    /// <summary>
    /// Customers use the later of their natural DRS date columns (ENT_DATE=Created,
    /// BUY_DATE=LastOrder), falling back to whichever one is present and then to today.
    /// Other tables take the first parseable date from their candidate columns.
    /// </summary>
    private static DateOnly ResolveBusDate(PendingSourceTable table, Dictionary<string, object?> fields)
    {
        if (table == PendingSourceTable.Customers)
        {
            fields.TryGetValue("ENT_DATE", out var entRaw);
            fields.TryGetValue("BUY_DATE", out var buyRaw);
            var createdDate = TryParseDateOnly(entRaw);
            var lastOrderDate = TryParseDateOnly(buyRaw);

            if (createdDate.HasValue && lastOrderDate.HasValue)
            {
                return createdDate.Value > lastOrderDate.Value ? createdDate.Value : lastOrderDate.Value;
            }

            if (createdDate.HasValue)
            {
                return createdDate.Value;
            }

            if (lastOrderDate.HasValue)
            {
                return lastOrderDate.Value;
            }

            // Unlike the other tables, the customer fallback uses the local date from
            // DateTime.Now.
            return DateOnly.FromDateTime(DateTime.Now);
        }

        // For other tables the candidates are tried in order and the first that parses wins.
        // SecUsers prefers Modified over Created, the reverse of the TOpen tables. If none parse,
        // the result is today's UTC date.
        var candidates = table switch
        {
            PendingSourceTable.TOpenHeaders => new[] { "Created", "Modified" },
            PendingSourceTable.TOpenDetails => new[] { "Created", "Modified" },
            PendingSourceTable.TOpenTenders => new[] { "Created", "Modified" },
            PendingSourceTable.TrxSalesHead => new[] { "BusDate" },
            PendingSourceTable.TrxSalesDet => new[] { "BusDate" },
            PendingSourceTable.SecUsers => new[] { "Modified", "Created" },
            PendingSourceTable.SalesPersonHistory => new[] { "BusDate" },
            PendingSourceTable.StoreCredits => new[] { "DATE_ISS", "DATE_USED" },
            PendingSourceTable.Customers => Array.Empty<string>(),
            PendingSourceTable.Categories => Array.Empty<string>(),
            PendingSourceTable.SubCategories => Array.Empty<string>(),
            PendingSourceTable.InvAdjustments => new[] { "BusDate", "AdjDate" },
            _ => Array.Empty<string>()
        };

        foreach (var candidate in candidates)
        {
            if (fields.TryGetValue(candidate, out var value))
            {
                var parsed = TryParseDateOnly(value);
                if (parsed.HasValue)
                {
                    return parsed.Value;
                }
            }
        }

        return DateOnly.FromDateTime(DateTime.UtcNow);
    }

    /// <summary>
    /// When a modified column was resolved and the row has it, that column alone decides. A NULL
    /// there gives null even if Created or other dates exist, which is what makes IsAfterWatermark
    /// treat the row as NULL-dated in phase 1. Without one, the first parseable of Modified,
    /// Created, BusDate and ENT_DATE is used. The result is relabelled as UTC with SpecifyKind; the
    /// clock value itself is not converted.
    /// </summary>
    private static DateTime? ResolveModifiedUtc(Dictionary<string, object?> fields, string? modifiedColumn)
    {
        if (!string.IsNullOrWhiteSpace(modifiedColumn) && fields.TryGetValue(modifiedColumn, out var direct))
        {
            var parsed = TryParseDateTime(direct);
            return parsed.HasValue ? DateTime.SpecifyKind(parsed.Value, DateTimeKind.Utc) : null;
        }

        foreach (var candidate in new[] { "Modified", "Created", "BusDate", "ENT_DATE" })
        {
            if (fields.TryGetValue(candidate, out var value))
            {
                var parsed = TryParseDateTime(value);
                if (parsed.HasValue)
                {
                    return DateTime.SpecifyKind(parsed.Value, DateTimeKind.Utc);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Joins the formatted key-column values with '|'. A missing or null column contributes an
    /// empty part, so a TrxSalesDet row with TrxNo 12 and a null Numb gives "12|".
    /// </summary>
    private static string BuildNaturalKey(
        PendingSourceTable table,
        IReadOnlyDictionary<string, object?> fields,
        string naturalKeyExpression)
    {
        var keyColumns = ResolveNaturalKeyColumns(table);
        if (keyColumns.Length == 0)
        {
            return naturalKeyExpression;
        }

        var parts = new List<string>(keyColumns.Length);
        foreach (var column in keyColumns)
        {
            if (!fields.TryGetValue(column, out var value) || value is null)
            {
                parts.Add(string.Empty);
                continue;
            }

            parts.Add(FormatNaturalKeyValue(value));
        }

        return string.Join("|", parts);
    }

    /// <summary>
    /// Formats with invariant culture so keys read the same on any machine. DateTime uses the
    /// round-trip "O" form, TimeSpan the constant "c" form such as "01:30:00", and a decimal 1.5
    /// becomes "1.5", never "1,5".
    /// </summary>
    private static string FormatNaturalKeyValue(object value)
    {
        return value switch
        {
            DateTime dateTime => dateTime.ToString("O", CultureInfo.InvariantCulture),
            DateOnly dateOnly => dateOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeSpan timeSpan => timeSpan.ToString("c", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// Returns null for a missing or null field; otherwise the result of Convert.ToString under the
    /// current culture.
    /// </summary>
    private static string? TryGetString(IReadOnlyDictionary<string, object?> fields, string column)
    {
        if (!fields.TryGetValue(column, out var value) || value is null)
        {
            return null;
        }

        return Convert.ToString(value);
    }

    /// <summary>
    /// Native DateOnly and DateTime values pass through, and a DateTime loses its time of day.
    /// Anything else is converted to text and parsed with the current culture, giving null when
    /// that fails.
    /// </summary>
    private static DateOnly? TryParseDateOnly(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is DateOnly dateOnly)
        {
            return dateOnly;
        }

        if (value is DateTime dateTime)
        {
            return DateOnly.FromDateTime(dateTime);
        }

        return DateOnly.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// A DateTime passes through unchanged. Other values are parsed as text under the current
    /// culture, and null comes back when that fails.
    /// </summary>
    private static DateTime? TryParseDateTime(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is DateTime dateTime)
        {
            return dateTime;
        }

        return DateTime.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Zero or a negative register falls back to suffix 1, so register 0 reads tblTrxSalesHeadReg1.
    /// Only the two TrxSales tables use the register at all.
    /// </summary>
    private static string ResolveTableName(PendingSourceTable table, int registerNumber)
    {
        var registerSuffix = registerNumber > 0 ? registerNumber : 1;
        return table switch
        {
            PendingSourceTable.TOpenHeaders => "tblTOpenHeaders",
            PendingSourceTable.TOpenDetails => "tblTOpenDetails",
            PendingSourceTable.TOpenTenders => "tblTOpenTenders",
            PendingSourceTable.TrxSalesHead => $"tblTrxSalesHeadReg{registerSuffix}",
            PendingSourceTable.TrxSalesDet => $"tblTrxSalesDetReg{registerSuffix}",
            PendingSourceTable.SecUsers => "tblSecUsers",
            PendingSourceTable.SalesPersonHistory => "tblSalePersonHistory",
            PendingSourceTable.StoreCredits => "tblPmtStoreCredits",
            PendingSourceTable.Customers => "tblCustomers",
            PendingSourceTable.Categories => "tblCategories",
            PendingSourceTable.SubCategories => "tblSubCategories",
            PendingSourceTable.InvAdjustments => "tblInvAdjustments",
            _ => throw new ArgumentOutOfRangeException(nameof(table), table, null)
        };
    }

    /// <summary>
    /// Candidate order matters: the single-column probe takes the first one present, so
    /// StoreCredits prefers DATE_ISS and Customers prefers ENT_DATE, while ReadRecentBatchAsync
    /// queries every present candidate. An empty list sends ReadBatchAsync to branch E and makes
    /// ReadRecentBatchAsync return nothing.
    /// </summary>
    private static string[] ResolveModifiedColumns(PendingSourceTable table)
    {
        return table switch
        {
            PendingSourceTable.TOpenHeaders => ["Modified"],
            PendingSourceTable.TOpenDetails => ["Modified"],
            PendingSourceTable.TOpenTenders => ["Modified"],
            PendingSourceTable.TrxSalesHead => ["BusDate"],
            PendingSourceTable.TrxSalesDet => ["BusDate"],
            PendingSourceTable.SecUsers => ["Modified"],
            PendingSourceTable.SalesPersonHistory => ["BusDate"],
            PendingSourceTable.StoreCredits => ["DATE_ISS", "DATE_USED"],
            PendingSourceTable.Customers => ["ENT_DATE", "BUY_DATE"],
            PendingSourceTable.Categories => [],
            PendingSourceTable.SubCategories => [],
            // Inventory adjustments filter on AdjDate so the modified-watermark progression
            // aligns with the legacy extractor.
            PendingSourceTable.InvAdjustments => ["AdjDate"],
            _ => throw new ArgumentOutOfRangeException(nameof(table), table, null)
        };
    }

    /// <summary>
    /// Adds lookup values to TOpenDetails records in place, using two batched queries on the open
    /// connection. One fetches the size attribute code and description per (TransID, LineSequence)
    /// from ITEMATTR modifier rows; the other fetches the brand description per positive OriginID.
    /// Fields are added only for records with a match, so SizeAttrCode, SizeDescription and
    /// BrandDescription may be absent.
    /// </summary>
    private static async Task EnrichTOpenDetailsAsync(
        OdbcConnection connection,
        List<PendingSourceRecord> records,
        CancellationToken cancellationToken)
    {
        // The HashSets put each ID in the IN lists once, however many detail lines share a
        // transaction or brand.
        var transIds = new HashSet<int>();
        var brandIds = new HashSet<int>();
        foreach (var rec in records)
        {
            if (rec.Fields.TryGetValue("TransID", out var tId) && tId != null &&
                int.TryParse(Convert.ToString(tId), out var tIdInt))
            {
                transIds.Add(tIdInt);
            }
            if (rec.Fields.TryGetValue("OriginID", out var oId) && oId != null &&
                int.TryParse(Convert.ToString(oId), out var oIdInt) && oIdInt > 0)
            {
                brandIds.Add(oIdInt);
            }
        }

        var sizeByLine = new Dictionary<(int TransId, int LineSequence), (string? AttrCode, string? Description)>();
        if (transIds.Count > 0)
        {
            var inList = string.Join(",", transIds);
            var sql =
                """
                SELECT m.TransID, m.LineSequence, ac.AttrCode, ac.Description
                FROM tblTOpenModifiers m
                INNER JOIN tblSysAttrCodes ac ON ac.AttrID = m.Number1
                WHERE m.ModifyType = 'ITEMATTR' AND m.TransID IN (
                """ + inList + ");";

            await using var sizeCommand = new OdbcCommand(sql, connection);
            await using var sizeReader = await sizeCommand.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
            while (await sizeReader.ReadAsync(cancellationToken))
            {
                if (!sizeReader.IsDBNull(0) && !sizeReader.IsDBNull(1))
                {
                    var trans = Convert.ToInt32(sizeReader.GetValue(0));
                    var line = Convert.ToInt32(sizeReader.GetValue(1));
                    var code = sizeReader.IsDBNull(2) ? null : Convert.ToString(sizeReader.GetValue(2));
                    var desc = sizeReader.IsDBNull(3) ? null : Convert.ToString(sizeReader.GetValue(3));
                    // If several ITEMATTR modifiers exist for one line, the last one read wins.
                    sizeByLine[(trans, line)] = (code, desc);
                }
            }
        }

        var brandById = new Dictionary<int, string?>();
        if (brandIds.Count > 0)
        {
            var inList = string.Join(",", brandIds);
            var sql = "SELECT BrandID, Description FROM tblBuyBrands WHERE BrandID IN (" + inList + ");";
            await using var brandCommand = new OdbcCommand(sql, connection);
            await using var brandReader = await brandCommand.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
            while (await brandReader.ReadAsync(cancellationToken))
            {
                if (!brandReader.IsDBNull(0))
                {
                    var id = Convert.ToInt32(brandReader.GetValue(0));
                    var desc = brandReader.IsDBNull(1) ? null : Convert.ToString(brandReader.GetValue(1));
                    brandById[id] = desc;
                }
            }
        }

        // A record gets size fields only when both its TransID and LineSequence parse as integers
        // and a size row exists for that pair. The brand lookup is independent of the size lookup.
        foreach (var rec in records)
        {
            if (rec.Fields.TryGetValue("TransID", out var tId) && tId != null &&
                int.TryParse(Convert.ToString(tId), out var tIdInt) &&
                rec.Fields.TryGetValue("LineSequence", out var lSeq) && lSeq != null &&
                int.TryParse(Convert.ToString(lSeq), out var lSeqInt) &&
                sizeByLine.TryGetValue((tIdInt, lSeqInt), out var size))
            {
                rec.Fields["SizeAttrCode"] = size.AttrCode;
                rec.Fields["SizeDescription"] = size.Description;
            }

            if (rec.Fields.TryGetValue("OriginID", out var oId) && oId != null &&
                int.TryParse(Convert.ToString(oId), out var oIdInt) &&
                brandById.TryGetValue(oIdInt, out var brandDesc))
            {
                rec.Fields["BrandDescription"] = brandDesc;
            }
        }
    }

    /// <summary>
    /// A SchemaOnly execution of SELECT TOP 1 * reads the table's column names without fetching
    /// rows. The method returns the first candidate present, compared case-insensitively. A missing
    /// table raises OdbcException, which the callers turn into an empty batch only for registers
    /// above 0.
    /// </summary>
    private static async Task<string?> ResolveExistingModifiedColumnAsync(
        OdbcConnection connection,
        string tableName,
        IReadOnlyList<string> candidates,
        CancellationToken cancellationToken)
    {
        var sql = $"SELECT TOP 1 * FROM {tableName};";
        await using var schemaCommand = new OdbcCommand(sql, connection);
        await using var schemaReader = await schemaCommand.ExecuteReaderAsync(
            CommandBehavior.SchemaOnly,
            cancellationToken);

        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < schemaReader.FieldCount; i++)
        {
            available.Add(schemaReader.GetName(i));
        }

        foreach (var candidate in candidates)
        {
            if (available.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the same probe but returns every present candidate in declared order; an empty result
    /// means the table has no usable date column.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ResolveExistingModifiedColumnsAsync(
        OdbcConnection connection,
        string tableName,
        IReadOnlyList<string> candidates,
        CancellationToken cancellationToken)
    {
        var sql = $"SELECT TOP 1 * FROM {tableName};";
        await using var schemaCommand = new OdbcCommand(sql, connection);
        await using var schemaReader = await schemaCommand.ExecuteReaderAsync(
            CommandBehavior.SchemaOnly,
            cancellationToken);

        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < schemaReader.FieldCount; i++)
        {
            available.Add(schemaReader.GetName(i));
        }

        return candidates.Where(available.Contains).ToArray();
    }

    /// <summary>
    /// Per-table days come from settings and apply only when a modified column exists and the value
    /// is positive. The cutoff is measured back from local now, so 14 days gives now minus 14 days.
    /// </summary>
    private DateTime? ResolveHistoricalCutoff(PendingSourceTable table, string? modifiedColumn)
    {
        if (!string.IsNullOrWhiteSpace(modifiedColumn)
            && settings.PendingSyncTableHistoricalCutoffDaysOverride is not null
            && settings.PendingSyncTableHistoricalCutoffDaysOverride.TryGetValue(table.ToString(), out var cutoffDays)
            && cutoffDays > 0)
        {
            return DateTime.Now.AddDays(-cutoffDays);
        }

        return null;
    }

    /// <summary>
    /// Overload that discards the rejection reason.
    /// </summary>
    private static bool IsAfterWatermark(
        PendingSourceRecord record,
        PendingTableWatermark watermark,
        bool useModifiedWatermark)
    {
        return IsAfterWatermark(record, watermark, useModifiedWatermark, out _);
    }

    /// <summary>
    /// Client-side mirror of the SQL branches that decides whether a row is past the watermark.
    /// Without a modified column the natural key must exceed LastNaturalKey. Without a timestamp
    /// and with the null phase still open, only NULL-dated rows past the key pass. Once a timestamp
    /// exists, a row must be later than it, or equal to it with a greater key; rejectReason is set
    /// on every false result and left empty on true.
    /// </summary>
    private static bool IsAfterWatermark(
        PendingSourceRecord record,
        PendingTableWatermark watermark,
        bool useModifiedWatermark,
        out string rejectReason)
    {
        rejectReason = string.Empty;
        if (!useModifiedWatermark)
        {
            // No modified column: progress by natural key only (e.g. Categories and
            // SubCategories, which have no Created/Modified columns).
            var lastKey = string.IsNullOrWhiteSpace(watermark.LastNaturalKey)
                ? string.Empty
                : watermark.LastNaturalKey;

            if (string.IsNullOrEmpty(lastKey))
            {
                return true;
            }

            // Keys compare as CompareNaturalKeys orders them, so "10" sorts after "9".
            if (CompareNaturalKeys(record.Table, record.NaturalKey, lastKey) > 0)
            {
                return true;
            }

            rejectReason = $"no-mod-col: key '{record.NaturalKey}' <= watermark '{lastKey}'";
            return false;
        }

        // Dated progression: rows strictly after the watermark pass; rows sitting exactly at
        // the watermark pass only when their natural key is past the cursor (cross-run replay
        // safety).
        if (!watermark.LastModifiedUtc.HasValue)
        {
            // No dated progression yet:
            //   NullPhaseComplete=false: only null-modified rows pass, paginated by natural key;
            //     dated rows are deferred to phase 2.
            //   NullPhaseComplete=true: accept everything.
            if (!watermark.NullPhaseComplete)
            {
                if (record.ModifiedUtc.HasValue)
                {
                    rejectReason = $"phase1: record has modifiedUtc={record.ModifiedUtc:o} (deferred to phase2)";
                    return false;
                }

                if (string.IsNullOrEmpty(watermark.LastNaturalKey))
                {
                    return true;
                }

                if (CompareNaturalKeys(record.Table, record.NaturalKey, watermark.LastNaturalKey) > 0)
                {
                    return true;
                }

                rejectReason = $"phase1: key '{record.NaturalKey}' <= watermark '{watermark.LastNaturalKey}'";
                return false;
            }
            return true;
        }

        if (!record.ModifiedUtc.HasValue)
        {
            // We are in the dated progression path; a null-timestamp row cannot satisfy
            // `Modified >= @from` at the SQL layer, and this client-side mirror must agree.
            rejectReason = $"branchA: record.ModifiedUtc is null but watermark.LastModifiedUtc={watermark.LastModifiedUtc:o}";
            return false;
        }

        // Both values are relabelled as UTC without conversion, and the comparison runs on their
        // tick counts.
        var watermarkUtc = DateTime.SpecifyKind(watermark.LastModifiedUtc.Value, DateTimeKind.Utc);
        var recordUtc = DateTime.SpecifyKind(record.ModifiedUtc.Value, DateTimeKind.Utc);
        var compare = DateTime.Compare(recordUtc, watermarkUtc);

        if (compare > 0)
        {
            return true;
        }

        if (compare < 0)
        {
            rejectReason = $"branchA: record.mod {recordUtc:o} < watermark {watermarkUtc:o}";
            return false;
        }

        // At an equal timestamp the key decides. With no LastNaturalKey the empty string is used,
        // and any key with a non-empty part compares greater than it, so all tied rows pass.
        var watermarkKey = string.IsNullOrWhiteSpace(watermark.LastNaturalKey)
            ? string.Empty
            : watermark.LastNaturalKey;

        if (CompareNaturalKeys(record.Table, record.NaturalKey, watermarkKey) > 0)
        {
            return true;
        }

        rejectReason = $"branchA-tiebreak: mod equal, key '{record.NaturalKey}' <= watermark key '{watermarkKey}'";
        return false;
    }

    /// <summary>
    /// Empty Customers page used by both customer reads when no connection string is configured.
    /// </summary>
    private static PendingSourceBatch EmptyCustomerBatch()
    {
        return new PendingSourceBatch
        {
            Table = PendingSourceTable.Customers,
            Records = new List<PendingSourceRecord>(),
            MaxModifiedUtc = null
        };
    }

    /// <summary>
    /// Logs a cursor only as a class and length, so "00123" becomes &lt;numeric;length=5&gt; and
    /// the code itself never reaches the log. Codes with the literal prefix tested below are
    /// classed as identifier, and anything else as other.
    /// </summary>
    private static string DescribeCustomerCursor(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor))
        {
            return "<null>";
        }

        var trimmed = cursor.Trim();
        var kind = trimmed.StartsWith("RAI", StringComparison.OrdinalIgnoreCase)
            ? "identifier"
            : trimmed.All(char.IsDigit)
                ? "numeric"
                : "other";

        return $"<{kind};length={trimmed.Length}>";
    }

    /// <summary>
    /// Millisecond-precision text for log lines, or &lt;null&gt; when absent; the DateTimeKind is
    /// not shown.
    /// </summary>
    private static string FormatDbg(DateTime? value)
    {
        return value?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "<null>";
    }

    /// <summary>
    /// Collapses all whitespace so the SQL is logged as a single quoted line.
    /// </summary>
    private static string FormatSqlForLog(string sql)
    {
        var singleLine = Regex.Replace(sql, @"\s+", " ").Trim();
        return "\"" + singleLine + "\"";
    }

    /// <summary>
    /// Lists parameters as name=value in binding order, with DateTime to milliseconds and DBNull
    /// shown as &lt;dbnull&gt;, so a log line shows which placeholder got which value.
    /// </summary>
    private static string FormatParamsForLog(OdbcParameterCollection? parameters)
    {
        if (parameters is null || parameters.Count == 0)
        {
            return "<none>";
        }

        var parts = new List<string>(parameters.Count);
        foreach (OdbcParameter param in parameters)
        {
            var formatted = param.Value switch
            {
                DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                null => "<null>",
                DBNull => "<dbnull>",
                _ => param.Value.ToString() ?? "<null>"
            };
            parts.Add($"{param.ParameterName}={formatted}");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Single-column primary keys used for phase 1 paging and the branch E cursor. TOpenDetails,
    /// TOpenTenders, TrxSalesDet, SalesPersonHistory and InvAdjustments map to null.
    /// </summary>
    private static string? ResolvePrimaryKeyColumn(PendingSourceTable table) => table switch
    {
        PendingSourceTable.TOpenHeaders => "TransID",
        PendingSourceTable.TrxSalesHead => "TrxNo",
        PendingSourceTable.SecUsers => "UserID",
        // tblPmtStoreCredits.Code and tblCustomers.Code are the server-side Received-ID column.
        PendingSourceTable.StoreCredits => "Code",
        PendingSourceTable.Customers => "Code",
        PendingSourceTable.Categories => "CatCode",
        PendingSourceTable.SubCategories => "SubCatCode",
        _ => null
    };

    /// <summary>
    /// Each expression lists the same columns as ResolveNaturalKeyColumns joined by '|'. ReadRecord
    /// passes it to BuildNaturalKey, which builds the actual key from the column list.
    /// </summary>
    private static string ResolveNaturalKeyExpression(PendingSourceTable table)
    {
        return table switch
        {
            PendingSourceTable.TOpenHeaders => "TransID",
            PendingSourceTable.TOpenDetails => "TransID|LineSequence",
            PendingSourceTable.TOpenTenders => "TransID|LineSequence",
            PendingSourceTable.TrxSalesHead => "TrxNo",
            PendingSourceTable.TrxSalesDet => "TrxNo|Numb",
            PendingSourceTable.SecUsers => "UserID",
            PendingSourceTable.SalesPersonHistory => "Cashier|BusDate",
            PendingSourceTable.StoreCredits => "Code",
            PendingSourceTable.Customers => "Code",
            PendingSourceTable.Categories => "CatCode",
            PendingSourceTable.SubCategories => "SubCatCode",
            PendingSourceTable.InvAdjustments => "ItemCode|IsubCode|AdjDate|AdjTime",
            _ => throw new ArgumentOutOfRangeException(nameof(table), table, null)
        };
    }

    /// <summary>
    /// Ascending tie-break order. It follows the modified column in branches A, B and D, stands
    /// alone in branch E, and gets DESC appended in ReadRecentBatchAsync.
    /// </summary>
    private static string ResolveOrderByClause(PendingSourceTable table)
    {
        return table switch
        {
            PendingSourceTable.TOpenHeaders => "TransID",
            PendingSourceTable.TOpenDetails => "TransID, LineSequence",
            PendingSourceTable.TOpenTenders => "TransID, LineSequence",
            PendingSourceTable.TrxSalesHead => "TrxNo",
            PendingSourceTable.TrxSalesDet => "TrxNo, Numb",
            PendingSourceTable.SecUsers => "UserID",
            PendingSourceTable.SalesPersonHistory => "Cashier, BusDate",
            PendingSourceTable.StoreCredits => "Code",
            PendingSourceTable.Customers => "Code",
            PendingSourceTable.Categories => "CatCode",
            PendingSourceTable.SubCategories => "SubCatCode",
            PendingSourceTable.InvAdjustments => "ItemCode, IsubCode, AdjDate, AdjTime",
            _ => throw new ArgumentOutOfRangeException(nameof(table), table, null)
        };
    }
}
