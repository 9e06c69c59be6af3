// Stand-in for the RetailAssistant server's contract library (RetailAssistant.ViewModels), which
// cannot be had here. Each upload DTO carries one property per DRS source column that the desktop
// client names for its table; PendingDrsMapper fills them by name.
namespace RetailAssistant.ViewModels.Api;

public sealed class PendingTOpenHeaderDto
{
    public int? TransID { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
    public int? CreatedByDrsUserId { get; set; }
    public int? ModifiedByDrsUserId { get; set; }
    public int? ClosedByDrsUserId { get; set; }
}

public sealed class PendingTOpenDetailDto
{
    public int? TransID { get; set; }
    public int? LineSequence { get; set; }
    public int? OriginID { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
    public int? CreatedByDrsUserId { get; set; }
    public int? ModifiedByDrsUserId { get; set; }
    public string? SizeAttrCode { get; set; }
    public string? SizeDescription { get; set; }
    public string? BrandDescription { get; set; }
}

public sealed class PendingTOpenTenderDto
{
    public int? TransID { get; set; }
    public int? LineSequence { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
}

public sealed class PendingTrxSalesHeadDto
{
    public int? TrxNo { get; set; }
    public DateOnly? BusDate { get; set; }
}

public sealed class PendingTrxSalesDetDto
{
    public int? TrxNo { get; set; }
    public int? Numb { get; set; }
    public DateOnly? BusDate { get; set; }
}

public sealed class PendingSecUserDto
{
    public int? UserID { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
}

public sealed class PendingSalesPersonHistoryDto
{
    public int? Cashier { get; set; }
    public DateOnly? BusDate { get; set; }
}

public sealed class PendingStoreCreditDto
{
    public string? Code { get; set; }
    public DateOnly? DateIssued { get; set; }
    public DateOnly? DateUsed { get; set; }
    public DateOnly? ExpDate { get; set; }
    public string? TrxCode { get; set; }
}

public sealed class PendingCustomerDto
{
    public string? Code { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? LastOrder { get; set; }
}

public sealed class PendingCategoryDto
{
    public string? CatCode { get; set; }
}

public sealed class PendingSubCategoryDto
{
    public string? SubCatCode { get; set; }
}

public sealed class PendingInvAdjustmentDto
{
    public string? ItemCode { get; set; }
    public string? IsubCode { get; set; }
    public DateOnly? AdjDate { get; set; }
    public decimal? AdjTime { get; set; }
    public DateOnly? BusDate { get; set; }
}
