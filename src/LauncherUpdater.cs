/*
 * Replaces the running launcher in two stages carried out by separate processes.
 * CheckAndInstallAsync runs in the current launcher and reads a JSON version manifest. When the
 * remote version is newer, it downloads the executable into a folder beside the launcher and
 * checks its size and SHA-256 hash. It then starts that file with three arguments (the flag, its
 * own process id and its own path) and returns true so the caller exits. ApplyUpdateAsync runs in
 * the downloaded copy: it waits for the old process to end, copies itself over the old file and
 * starts it. All requests share one static HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace MireDex;

internal static class LauncherUpdater
{
    private const string ApplyArgument = "--apply-update";
    /// <summary>
    /// A request that times out surfaces as TaskCanceledException, which CheckAndInstallAsync
    /// treats as having no update.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// The arguments must be exactly the three added before the downloaded copy is started: the
    /// flag (in any letter case), a process id and a path.
    /// </summary>
    public static bool IsApplyUpdateInvocation(string[] args) =>
        args.Length == 3 && args[0].Equals(ApplyArgument, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true only after the new launcher process has started. Network failures and timeouts
    /// return false without a message, and every other failure shows a warning first.
    /// </summary>
    public static async Task<bool> CheckAndInstallAsync(LauncherConfiguration configuration)
    {
        if (!Uri.TryCreate(configuration.LauncherUpdateUrl, UriKind.Absolute, out var manifestUri))
            return false;

        UpdateWindow? progressWindow = null;
        try
        {
            // GetFromJsonAsync uses the web serializer defaults, so the manifest's property names
            // match without regard to letter case.
            var manifest = await Http.GetFromJsonAsync<LauncherUpdateManifest>(manifestUri);
            if (manifest is null || !Version.TryParse(manifest.Version, out var remoteVersion))
                return false;

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
            if (remoteVersion <= currentVersion)
                return false;

            if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var downloadUri))
                throw new InvalidDataException("The launcher update address is invalid.");

            var currentExecutable = Environment.ProcessPath ??
                                   throw new InvalidOperationException("The running launcher executable could not be located.");
            // Paths that are not .exe files skip the update silently.
            if (!Path.GetExtension(currentExecutable).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                return false;

            // Staged beside the launcher, where only those who may replace it can write, so the
            // verified file is the one that runs.
            var updateDirectory = Path.Combine(AppContext.BaseDirectory, "LauncherUpdates");
            Directory.CreateDirectory(updateDirectory);
            // The name comes from the parsed version, so a remote "2.1.0" is saved as
            // MireDex-2.1.0.exe.
            var downloadedExecutable = Path.Combine(updateDirectory, $"MireDex-{remoteVersion}.exe");
            var partialExecutable = downloadedExecutable + ".download";

            progressWindow = new UpdateWindow();
            progressWindow.Show();

            if (File.Exists(partialExecutable))
                File.Delete(partialExecutable);

            using (var response = await Http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                // The file is written with FileShare.None, so nothing else can open it while it is
                // being written.
                await using var target = new FileStream(partialExecutable, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
                var buffer = new byte[1024 * 1024];
                long downloaded = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    downloaded += read;
                    // The total comes from the manifest size, not from the response headers.
                    progressWindow.SetProgress(downloaded, manifest.Size);
                }
            }

            var partialInfo = new FileInfo(partialExecutable);
            // A truncated or oversized download fails here, before it is hashed.
            if (partialInfo.Length != manifest.Size)
                throw new InvalidDataException("The launcher update has an invalid file size.");

            await using (var verification = partialInfo.OpenRead())
            {
                // ToHexString returns uppercase letters. The case-insensitive comparison still
                // accepts a lowercase hash in the manifest.
                var actualHash = Convert.ToHexString(await SHA256.HashDataAsync(verification));
                if (!actualHash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The launcher update failed SHA-256 verification.");
            }

            // The file gets its final name only after both checks pass. An earlier download of the
            // same version is overwritten.
            File.Move(partialExecutable, downloadedExecutable, overwrite: true);
            var updater = new ProcessStartInfo(downloadedExecutable)
            {
                UseShellExecute = true,
                WorkingDirectory = updateDirectory
            };
            updater.ArgumentList.Add(ApplyArgument);
            // The process id lets the new copy wait until this launcher has exited before
            // overwriting its file.
            updater.ArgumentList.Add(Environment.ProcessId.ToString());
            updater.ArgumentList.Add(currentExecutable);
            // The started copy goes through App startup again, including the administrator check,
            // before it reaches ApplyUpdateAsync.
            Process.Start(updater);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            // Other errors, such as an invalid download address, a size or hash mismatch, or a
            // file error, warn the user and then fall back to the current version.
            MessageBox.Show(
                "The automatic launcher update failed. The current version will start instead.\n\n" + exception.Message,
                "MireDex",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            // Runs on every path, including success, so the progress window never outlives the
            // check.
            progressWindow?.Close();
        }
    }

    /// <summary>
    /// IsApplyUpdateInvocation guarantees args has three elements. A process id that is not a
    /// number, or an unknown own path, returns without any change or message.
    /// </summary>
    public static async Task ApplyUpdateAsync(string[] args)
    {
        if (!int.TryParse(args[1], out var processId))
            return;

        var targetExecutable = Path.GetFullPath(args[2]);
        var sourceExecutable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(sourceExecutable))
            return;

        try
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which means
                // the old launcher is already gone.
                using var process = Process.GetProcessById(processId);
                await process.WaitForExitAsync();
            }
            catch (ArgumentException)
            {
                // Parent process has already exited.
            }

            Exception? lastError = null;
            // Up to 20 tries, 500 ms apart (about 10 seconds), cover a file that stays locked
            // after its process exits. For example, if three tries fail and the fourth succeeds,
            // lastError is cleared and the loop ends.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    File.Copy(sourceExecutable, targetExecutable, overwrite: true);
                    lastError = null;
                    break;
                }
                catch (IOException exception)
                {
                    lastError = exception;
                    await Task.Delay(500);
                }
                catch (UnauthorizedAccessException exception)
                {
                    lastError = exception;
                    await Task.Delay(500);
                }
            }

            // After 20 failed tries, the last exception is rethrown and reported by the outer
            // catch.
            if (lastError is not null)
                throw lastError;

            // The replaced launcher starts fresh from its own folder, and its update check now
            // finds the versions equal.
            Process.Start(new ProcessStartInfo(targetExecutable)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(targetExecutable)
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "The launcher update could not be installed.\n\n" + exception.Message,
                "MireDex",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The JSON version manifest. Size must equal the downloaded length in bytes, and Sha256 is a
    /// hex digest in either letter case.
    /// </summary>
    private sealed class LauncherUpdateManifest
    {
        public string Version { get; init; } = "";
        public string Url { get; init; } = "";
        public string Sha256 { get; init; } = "";
        public long Size { get; init; }
    }
}
