namespace DesktopClient.PendingDrs;

/// <summary>The DRS tables the publisher reads, named and ordered as PendingSyncTables.DefaultOrder.</summary>
public enum PendingSourceTable
{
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
}
