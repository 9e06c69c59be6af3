namespace DesktopClient.Core.Models;

/// <summary>One day's trading hours, as "HH:mm" local times: open inclusive, close exclusive.</summary>
public sealed class StoreHoursWindow
{
    public string? Open { get; set; }
    public string? Close { get; set; }
}
