namespace DesktopClient.FileSync;

/// <summary>Resolves the first existing DRS file path: primary, then fallback.</summary>
public static class DrsSourcePathResolver
{
    /// <summary>Returns the first existing path among primary and fallback; null if neither exists.</summary>
    public static string? ResolveAvailablePath(
        DesktopClientSettings settings,
        Func<string, bool>? directoryExists = null)
    {
        // The directoryExists parameter lets callers replace the disk check.
        var exists = directoryExists ?? Directory.Exists;
        var primary = settings.PrimaryDrsPath?.Trim() ?? string.Empty;
        // Primary wins whenever it exists; fallback is never checked in that case.
        if (!string.IsNullOrWhiteSpace(primary) && exists(primary))
        {
            return primary;
        }

        var fallback = settings.FallbackDrsPath?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(fallback) && exists(fallback))
        {
            return fallback;
        }

        // Null also covers blank settings.
        return null;
    }
}
