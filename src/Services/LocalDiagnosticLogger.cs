namespace DesktopClient.Services;

/// <summary>
/// Appends diagnostic lines to desktop-client.log in the same local folder as the pending sync
/// state file. A failure to log is swallowed, so logging never breaks the caller.
/// </summary>
public static class LocalDiagnosticLogger
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RetailAssistant",
        "DesktopClient",
        "desktop-client.log");

    public static void Write(string source, string message, Exception? exception = null, string level = "INFO")
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {source}: {message}";
            if (exception is not null)
            {
                line += Environment.NewLine + exception;
            }

            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
