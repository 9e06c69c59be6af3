using RetailAssistant.ViewModels.Api;

namespace DesktopClient.PendingDrs;

/// <summary>
/// Maps DRS tblCustomers rows to upload DTOs: CODE is the customer code, ENT_DATE the date the
/// customer was created and BUY_DATE the date of the last order.
/// </summary>
public static class PendingCustomerMapper
{
    private static readonly string[] RequiredColumns = ["CODE", "ENT_DATE", "BUY_DATE"];

    public static List<PendingCustomerDto> Map(IEnumerable<PendingSourceRecord> rows)
    {
        return rows
            .Select(row => new PendingCustomerDto
            {
                Code = row.Fields.GetValueOrDefault("CODE") is { } code ? Convert.ToString(code)?.Trim() : null,
                Created = ToDateTime(row.Fields.GetValueOrDefault("ENT_DATE")),
                LastOrder = ToDateTime(row.Fields.GetValueOrDefault("BUY_DATE")),
            })
            .ToList();
    }

    /// <summary>Throws when the customer columns the sync relies on are missing; names compare without regard to case.</summary>
    public static void ValidateSchema(IEnumerable<string> columnNames)
    {
        var missing = RequiredColumns.Except(columnNames, StringComparer.OrdinalIgnoreCase).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidOperationException(
                $"tblCustomers is missing required column(s): {string.Join(", ", missing)}.");
        }
    }

    private static DateTime? ToDateTime(object? value) => value switch
    {
        DateTime dateTime => dateTime,
        null => null,
        _ => DateTime.TryParse(Convert.ToString(value), out var parsed) ? parsed : null,
    };
}
