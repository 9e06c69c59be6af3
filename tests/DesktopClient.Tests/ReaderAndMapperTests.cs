/*
 * Unit tests for the pure helpers behind the publisher: the row mappers, the store-hours check,
 * natural-key comparison, the rover's WHERE-clause builder and table-name parsing. Record builds a
 * source row with a fixed key and business day, and its field names match without regard to case.
 * That lets the mappers find columns whatever case the source uses.
 */
using System.Data.Odbc;
using DesktopClient.PendingDrs;

namespace DesktopClient.Tests;

public class ReaderAndMapperTests
{
    private static PendingSourceRecord Record(PendingSourceTable table, Dictionary<string, object?> fields) => new()
    {
        Table = table,
        NaturalKey = "1",
        BusDate = new DateOnly(2026, 3, 10),
        Fields = new Dictionary<string, object?>(fields, StringComparer.OrdinalIgnoreCase),
    };

    [Fact]
    public void MapperConvertsSourceValuesAndFallsBackToTheDrsUserColumns()
    {
        // "7" parses to 7, while "seven" gives null rather than an error, and the date string
        // parses. CreatedBy 5 fills CreatedByDrsUserId when that column is absent, but an explicit
        // ModifiedByDrsUserId 9 wins over ModifiedBy 6. Trailing spaces are trimmed.
        var detail = PendingDrsMapper.MapHeaderDetails([Record(PendingSourceTable.TOpenDetails, new()
        {
            ["TransID"] = "7",
            ["LineSequence"] = "seven",
            ["Created"] = "2026-03-10 10:30",
            ["CreatedBy"] = 5,
            ["ModifiedBy"] = 6,
            ["ModifiedByDrsUserId"] = 9,
            ["SizeDescription"] = "Small  ",
        })]).Single();
        // The DateTime AdjDate becomes its DateOnly, losing 17:30, and the decimal AdjTime 1015.5
        // passes through unchanged.
        var adjustment = PendingDrsMapper.MapInvAdjustments([Record(PendingSourceTable.InvAdjustments, new()
        {
            ["AdjDate"] = new DateTime(2026, 3, 10, 17, 30, 0),
            ["AdjTime"] = 1015.5m,
        })]).Single();

        Assert.Equal((7, null, new DateTime(2026, 3, 10, 10, 30, 0)), (detail.TransID, detail.LineSequence, detail.Created));
        Assert.Equal((5, 9, "Small"), (detail.CreatedByDrsUserId, detail.ModifiedByDrsUserId, detail.SizeDescription));
        Assert.Equal((new DateOnly(2026, 3, 10), 1015.5m), (adjustment.AdjDate, adjustment.AdjTime));
    }

    [Fact]
    public void CustomerMapperMapsDrsColumnsAndValidatesTheSchema()
    {
        // The DRS columns ENT_DATE and BUY_DATE map to Created and LastOrder, and the code loses
        // its trailing spaces. A null BUY_DATE stays null.
        var customer = PendingDrsMapper.MapCustomers([Record(PendingSourceTable.Customers, new()
        {
            ["code"] = "101  ",
            ["ENT_DATE"] = new DateTime(2025, 1, 2),
            ["BUY_DATE"] = null,
        })]).Single();

        Assert.Equal(("101", new DateTime(2025, 1, 2), null), (customer.Code, customer.Created, customer.LastOrder));
        // The schema check ignores case and extra columns such as NAME. It throws
        // InvalidOperationException naming a missing column, here BUY_DATE.
        PendingCustomerMapper.ValidateSchema(["code", "ent_date", "buy_date", "NAME"]);
        var error = Assert.Throws<InvalidOperationException>(() => PendingCustomerMapper.ValidateSchema(["CODE", "ENT_DATE"]));
        Assert.Contains("BUY_DATE", error.Message);
    }

    [Fact]
    public void StoreHoursTreatMissingNullOrUnreadableDaysAsClosed()
    {
        // The first three letters of the English day name, such as Tue, are the store-hours key.
        var today = DateTime.Now.DayOfWeek.ToString()[..3];
        bool Outside(Dictionary<string, StoreHoursWindow> hours) =>
            PendingDrsPublishOrchestrator.IsOutsideStoreHours(new DesktopClientSettings { PendingSyncStoreHours = hours });

        // Open through 23:59:59 is inside. Equal open and close, an unparsable time, a null window
        // or a missing day all count as closed.
        Assert.False(Outside(new() { [today] = new StoreHoursWindow { Open = "00:00", Close = "23:59:59" } }));
        Assert.True(Outside(new() { [today] = new StoreHoursWindow { Open = "00:00", Close = "00:00" } }));
        Assert.True(Outside(new() { [today] = new StoreHoursWindow { Open = "soon", Close = "23:59:59" } }));
        Assert.True(Outside(new() { [today] = null! }));
        Assert.True(Outside([]));
    }

    [Fact]
    public void NaturalKeysCompareAsNumbersThenDatesThenText()
    {
        // Composite keys compare part by part as numbers, so 10|2 > 9|5 and 4|9 < 4|10, both the
        // reverse of ordinal text order. Date parts compare as dates. Category codes compare as
        // text, so C10 < C9.
        Assert.True(OdbcPendingDrsSourceReader.CompareNaturalKeys(PendingSourceTable.TOpenDetails, "10|2", "9|5") > 0);
        Assert.True(OdbcPendingDrsSourceReader.CompareNaturalKeys(PendingSourceTable.TOpenDetails, "4|9", "4|10") < 0);
        Assert.True(OdbcPendingDrsSourceReader.CompareNaturalKeys(PendingSourceTable.SalesPersonHistory, "1|2026-03-02", "1|2026-02-28") > 0);
        Assert.True(OdbcPendingDrsSourceReader.CompareNaturalKeys(PendingSourceTable.Categories, "C10", "C9") < 0);
    }

    [Fact]
    public void RoverWhereClauseBindsKeyPartsInPlaceholderOrderThenTheCutoff()
    {
        var cutoff = new DateTime(2026, 1, 1);

        // Cursor (5, 3) under a descending sort gives the keyset predicate for rows strictly after
        // it: TransID < 5, or TransID = 5 with LineSequence < 3. The cutoff on Modified follows.
        var sql = OdbcPendingDrsSourceReader.BuildRoverWhereClause(
            ["TransID", "LineSequence"], ["5", "3"], 50, "tblTOpenDetails", "TransID DESC, LineSequence DESC",
            "Modified", cutoff, out var parameters);

        Assert.Contains("WHERE ((TransID < ?) OR (TransID = ? AND LineSequence < ?))\n  AND Modified >= ?", sql);
        // ODBC placeholders are positional, so the parameters must follow the ? order: k0_lt,
        // k1_0, k1_lt, then cutoff. The names only label them.
        Assert.Equal(
            ["@k0_lt=5", "@k1_0=5", "@k1_lt=3", $"@cutoff={cutoff}"],
            parameters.Select(parameter => $"{parameter.ParameterName}={parameter.Value}"));
        // A date key cursor in round-trip form binds as OdbcType.Date, and a cursor that is not a
        // date throws FormatException.
        Assert.Equal(OdbcType.Date, Assert.Single(BuildSingleKey("AdjDate", "2026-03-10T00:00:00.0000000")).OdbcType);
        Assert.Throws<FormatException>(() => BuildSingleKey("AdjDate", "not-a-date"));
    }

    private static List<OdbcParameter> BuildSingleKey(string column, string cursor)
    {
        // A one-column rover clause with no modified column and no cutoff, kept only for its
        // parameters.
        OdbcPendingDrsSourceReader.BuildRoverWhereClause(
            [column], [cursor], 10, "tblInvAdjustments", column + " DESC", null, null, out var parameters);
        return parameters;
    }

    [Fact]
    public void TableNamesParseOnlyWithTheirExactCase()
    {
        // Only the exact-case name parses. Lowercase and blank names give null, and IsKnown
        // rejects names outside the enum.
        Assert.Equal(PendingSourceTable.Customers, PendingSyncTables.TryParse("Customers"));
        Assert.Null(PendingSyncTables.TryParse("customers"));
        Assert.Null(PendingSyncTables.TryParse(" "));
        Assert.False(PendingSyncTables.IsKnown("Bogus"));
    }
}
