namespace DesktopClient.Services;

/// <summary>Resolves the identity the client presents to the RetailAssistant API.</summary>
public static class CredentialBuilder
{
    /// <summary>The trimmed StoreNumber setting; empty when it is not set.</summary>
    public static string ResolveStoreNumber(DesktopClientSettings settings) =>
        settings.StoreNumber?.Trim() ?? string.Empty;
}
