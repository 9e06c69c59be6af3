/*
 * Builds lists of DTOs from loosely typed source rows, each carrying a dictionary of field names
 * to raw values, by copying every writable public property that has a matching field. Most public
 * Map methods only pick the target type for the shared reflection-based Map; customers go to
 * PendingCustomerMapper instead. A property's value is looked up first by its own name, then
 * through a small alias table for the user-id columns. Each value is coerced to the property's
 * type, and a value that is missing, null or unconvertible leaves that property as the DTO's
 * constructor set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RetailAssistant.ViewModels.Api;

namespace DesktopClient.PendingDrs;

public static class PendingDrsMapper
{
    public static List<PendingTOpenHeaderDto> MapHeaders(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingTOpenHeaderDto>(rows);

    public static List<PendingTOpenDetailDto> MapHeaderDetails(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingTOpenDetailDto>(rows);

    public static List<PendingTOpenTenderDto> MapHeaderTenders(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingTOpenTenderDto>(rows);

    public static List<PendingTrxSalesHeadDto> MapSalesHeads(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingTrxSalesHeadDto>(rows);

    public static List<PendingTrxSalesDetDto> MapSalesDetails(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingTrxSalesDetDto>(rows);

    public static List<PendingSecUserDto> MapSecUsers(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingSecUserDto>(rows);

    public static List<PendingSalesPersonHistoryDto> MapSalesPersonHistory(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingSalesPersonHistoryDto>(rows);

    public static List<PendingStoreCreditDto> MapStoreCredits(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingStoreCreditDto>(rows);

    /// <summary>
    /// Customers skip the generic reflection path and use their own mapper.
    /// </summary>
    public static List<PendingCustomerDto> MapCustomers(IEnumerable<PendingSourceRecord> rows)
        => PendingCustomerMapper.Map(rows);

    public static List<PendingCategoryDto> MapCategories(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingCategoryDto>(rows);

    public static List<PendingSubCategoryDto> MapSubCategories(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingSubCategoryDto>(rows);

    public static List<PendingInvAdjustmentDto> MapInvAdjustments(IEnumerable<PendingSourceRecord> rows)
        => Map<PendingInvAdjustmentDto>(rows);

    private static List<TDto> Map<TDto>(IEnumerable<PendingSourceRecord> rows) where TDto : class, new()
    {
        var result = new List<TDto>();
        // The property list is built once per call and reused for every row; read-only properties
        // are dropped because SetValue cannot assign them.
        var dtoProps = typeof(TDto).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite)
            .ToArray();

        foreach (var row in rows)
        {
            var dto = new TDto();
            foreach (var p in dtoProps)
            {
                // A missing field or a null value skips the property, so the DTO keeps its default
                // for it.
                if (!TryGetSourceValue(row.Fields, p.Name, out var raw) || raw is null)
                {
                    continue;
                }

                var converted = ConvertToPropertyType(raw, p.PropertyType);
                // A null here means the conversion failed; the property is skipped rather than
                // throwing, so one bad cell does not fail the whole row.
                if (converted is not null)
                {
                    p.SetValue(dto, converted);
                }
            }

            result.Add(dto);
        }

        return result;
    }

    /// <summary>
    /// Maps a DTO property name to the source column it falls back to, matching the DTO name
    /// case-insensitively. For example, CreatedByDrsUserId reads the "CreatedBy" field when no
    /// field has its exact name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DrsSourceColumnByDtoProperty =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CreatedByDrsUserId"] = "CreatedBy",
            ["ModifiedByDrsUserId"] = "ModifiedBy",
            ["ClosedByDrsUserId"] = "ClosedBy",
        };

    private static bool TryGetSourceValue(
        IReadOnlyDictionary<string, object?> fields,
        string dtoPropertyName,
        out object? value)
    {
        // An exact field match always wins over the alias.
        if (fields.TryGetValue(dtoPropertyName, out value))
        {
            return true;
        }

        return DrsSourceColumnByDtoProperty.TryGetValue(dtoPropertyName, out var sourceName)
               && fields.TryGetValue(sourceName, out value);
    }

    private static object? ConvertToPropertyType(object value, Type propertyType)
    {
        // Unwrapping Nullable means an int? property is handled as int, and the boxed result can
        // still be assigned to the nullable property.
        var targetType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        if (targetType == typeof(string))
        {
            // Strings are trimmed, so "  ABC " becomes "ABC".
            return Convert.ToString(value)?.Trim();
        }

        if (targetType == typeof(DateOnly))
        {
            if (value is DateOnly d)
            {
                return d;
            }

            if (value is DateTime dt)
            {
                // The time of day is dropped.
                return DateOnly.FromDateTime(dt);
            }

            // Text is parsed with the current culture, and unparseable text gives null.
            return DateOnly.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
        }

        if (targetType == typeof(DateTime))
        {
            if (value is DateTime dt)
            {
                return dt;
            }

            return DateTime.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
        }

        if (targetType == typeof(bool))
        {
            if (value is bool b)
            {
                return b;
            }

            var text = Convert.ToString(value);
            // Accepts flag forms: "y" gives true and "0" gives false, and an int 1 becomes "1" and
            // so gives true. Other text falls to bool.TryParse, so "True" works, while " 1" with a
            // space ends up as null.
            if (string.Equals(text, "Y", StringComparison.OrdinalIgnoreCase) || text == "1")
            {
                return true;
            }

            if (string.Equals(text, "N", StringComparison.OrdinalIgnoreCase) || text == "0")
            {
                return false;
            }

            return bool.TryParse(text, out var parsed) ? parsed : null;
        }

        try
        {
            // This covers the remaining types, such as the string "42" to int or a double to
            // decimal. Any exception, including format or overflow errors, is swallowed and
            // returns null.
            return Convert.ChangeType(value, targetType);
        }
        catch
        {
            return null;
        }
    }
}
