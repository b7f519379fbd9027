/*
 * Builds the launcher settings from a JSON file in the application folder. A missing, unreadable
 * or malformed file, or one holding only a JSON null, gives the built-in defaults. Keys missing
 * from the file keep the defaults set by the property initializers. After loading, the two primary
 * download addresses are rewritten when they hold the old fallback hosts. That is why these two
 * properties have setters while the rest are init-only.
 */
using System.IO;
using System.Text.Json;

namespace MireDex;

public sealed class LauncherConfiguration
{
    public string WebsiteUrl { get; init; } = "https://game.example/";
    public string DiscordUrl { get; init; } = "https://discord.gg/INVITE_CODE";
    public string RegisterUrl { get; init; } = "https://game.example/account";
    public string DonateUrl { get; init; } = "https://game.example/donation";
    public string MajorUpdateUrl { get; init; } = "https://game.example/news?article=open-beta-2026";
    public string EventUrl { get; init; } = "https://game.example/news";
    public string CalendarUrl { get; init; } = "https://game.example/account#activity-rewards";
    public string VoteUrl { get; init; } = "https://game.example/account#vote-rewards";
    public string CommunityUrl { get; init; } = "https://discord.gg/INVITE_CODE";
    /// <summary>
    /// Settable, unlike the other addresses, so that Load can rewrite it after deserialization.
    /// </summary>
    public string ManifestUrl { get; set; } = "https://download.game.example/manifest.json";
    public string FilesBaseUrl { get; set; } = "https://download.game.example/files/";
    public string ManifestFallbackUrl { get; init; } = "https://patch.game.example/manifest.json";
    public string FilesFallbackBaseUrl { get; init; } = "https://patch.game.example/files/";
    /// <summary>
    /// Read by LauncherUpdater.CheckAndInstallAsync. A value that is not an absolute address turns
    /// the launcher self-update off.
    /// </summary>
    public string LauncherUpdateUrl { get; init; } = "https://patch.game.example/launcher/version.json";
    public string StatusUrl { get; init; } = "https://game.example/api/status";
    public string GameExecutable { get; init; } = @"system\l2.exe";

    /// <summary>
    /// Never returns null, and only I/O, access and JSON errors are caught. Any other exception
    /// reaches the caller.
    /// </summary>
    public static LauncherConfiguration Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher-config.json");
        if (!File.Exists(path))
            return new LauncherConfiguration();

        // Case-insensitive matching lets a key written in any letter case, such as "manifestUrl",
        // bind to ManifestUrl.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        LauncherConfiguration configuration;
        try
        {
            var json = File.ReadAllText(path);
            // A file holding only the JSON literal null deserializes to null, so the defaults are
            // used.
            configuration = JsonSerializer.Deserialize<LauncherConfiguration>(json, options) ?? new LauncherConfiguration();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged or unreadable file falls back to the defaults, as a missing one does.
            return new LauncherConfiguration();
        }

        // Preserve explicit fallback addresses from existing installations while
        // moving the primary download path to L2Pegasus-owned infrastructure.
        if (string.Equals(configuration.ManifestUrl, "https://patch.game.example/manifest.json", StringComparison.OrdinalIgnoreCase))
            configuration.ManifestUrl = "https://download.game.example/manifest.json";
        // The comparison ignores only letter case. A value that differs in any other way, such as
        // a missing trailing slash, is kept as it is. Addresses set to anything else are never
        // changed.
        if (string.Equals(configuration.FilesBaseUrl, "https://patch.game.example/files/", StringComparison.OrdinalIgnoreCase))
            configuration.FilesBaseUrl = "https://download.game.example/files/";

        // Configurations that come from defaults or from the fallback path above skip this
        // rewrite, but their values are already the primary ones.
        return configuration;
    }
}
