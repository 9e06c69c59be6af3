namespace DesktopClient.PendingDrs;

/// <summary>
/// Table names the sync knows, with their default upload order.
/// </summary>
public static class PendingSyncTables
{
    public const string TOpenHeaders = "TOpenHeaders";
    public const string TOpenDetails = "TOpenDetails";
    public const string TOpenTenders = "TOpenTenders";
    public const string TrxSalesHead = "TrxSalesHead";
    public const string TrxSalesDet = "TrxSalesDet";
    public const string SecUsers = "SecUsers";
    public const string SalesPersonHistory = "SalesPersonHistory";
    public const string StoreCredits = "StoreCredits";
    public const string Customers = "Customers";
    public const string Categories = "Categories";
    public const string SubCategories = "SubCategories";
    public const string InvAdjustments = "InvAdjustments";

    public static readonly IReadOnlyList<string> DefaultOrder =
    [
        TOpenHeaders,
        TOpenDetails,
        TOpenTenders,
        TrxSalesHead,
        TrxSalesDet,
        SecUsers,
        SalesPersonHistory,
        StoreCredits,
        Customers,
        Categories,
        SubCategories,
        InvAdjustments,
    ];

    /// <summary>
    /// Matching is case-sensitive, unlike the case-insensitive keys of the watermark dictionary and
    /// of IsRoverCursorFurtherAlong.
    /// </summary>
    public static bool IsKnown(string? tableName) =>
        !string.IsNullOrWhiteSpace(tableName) &&
        Enum.TryParse<PendingSourceTable>(tableName, ignoreCase: false, out _);

    /// <summary>
    /// Null for blank input or names that differ only by case from an enum member.
    /// </summary>
    public static PendingSourceTable? TryParse(string? tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName))
        {
            return null;
        }

        return Enum.TryParse<PendingSourceTable>(tableName, ignoreCase: false, out var table)
            ? table
            : null;
    }
}
