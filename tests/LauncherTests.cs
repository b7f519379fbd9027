/*
 * Tests the launcher's configuration loading and update-argument parsing. Each configuration test
 * writes or deletes launcher-config.json beside the test binaries, calls
 * LauncherConfiguration.Load, and checks the resulting values. Dispose removes the file after each
 * test so one test's file cannot leak into another. The argument test checks
 * LauncherUpdater.IsApplyUpdateInvocation against matching and non-matching argument arrays.
 */
using System.IO;
using Xunit;

namespace MireDex.Tests;

public sealed class LauncherTests : IDisposable
{
    private static readonly string ConfigurationPath = Path.Combine(AppContext.BaseDirectory, "launcher-config.json");

    public void Dispose() => File.Delete(ConfigurationPath);

    [Fact]
    public void Load_ReadsNamesInAnyCaseAndMovesPrimaryDownloadsOffTheOldPatchHost()
    {
        File.WriteAllText(ConfigurationPath, """
            {
              "manifestUrl": "HTTPS://PATCH.GAME.EXAMPLE/manifest.json",
              "FILESBASEURL": "https://patch.game.example/files/",
              "manifestfallbackurl": "https://patch.game.example/manifest.json",
              "FilesFallbackBaseUrl": "https://patch.game.example/files/",
              "launcherUpdateUrl": "http://localhost:5000/launcher/version.json"
            }
            """);

        var configuration = LauncherConfiguration.Load();

        // Both primary URLs point at patch.game.example in the file but are expected on
        // download.game.example, while the fallback URLs keep the old host.
        Assert.Equal("https://download.game.example/manifest.json", configuration.ManifestUrl);
        Assert.Equal("https://download.game.example/files/", configuration.FilesBaseUrl);
        Assert.Equal("https://patch.game.example/manifest.json", configuration.ManifestFallbackUrl);
        Assert.Equal("https://patch.game.example/files/", configuration.FilesFallbackBaseUrl);
        Assert.Equal("http://localhost:5000/launcher/version.json", configuration.LauncherUpdateUrl);
    }

    [Fact]
    public void Load_WithoutAFileReturnsTheDefaults()
    {
        // Deletes any leftover file, such as one from an aborted run, so Load finds no
        // configuration.
        File.Delete(ConfigurationPath);

        var configuration = LauncherConfiguration.Load();

        Assert.Equal("https://download.game.example/manifest.json", configuration.ManifestUrl);
        Assert.Equal("https://patch.game.example/launcher/version.json", configuration.LauncherUpdateUrl);
        Assert.Equal(@"system\l2.exe", configuration.GameExecutable);
    }

    [Fact]
    public void IsApplyUpdateInvocation_NeedsTheApplyArgumentWithAProcessIdAndAPath()
    {
        // The option name matches in any case, and exactly three arguments are required, so
        // missing or extra arguments and a different option name fail.
        Assert.True(LauncherUpdater.IsApplyUpdateInvocation(["--APPLY-UPDATE", "1234", @"C:\Launcher\MireDex.exe"]));
        Assert.False(LauncherUpdater.IsApplyUpdateInvocation(["--apply-update", "1234"]));
        Assert.False(LauncherUpdater.IsApplyUpdateInvocation(["--apply-update", "1234", @"C:\Launcher\MireDex.exe", "extra"]));
        Assert.False(LauncherUpdater.IsApplyUpdateInvocation(["--update", "1234", @"C:\Launcher\MireDex.exe"]));
    }
}
