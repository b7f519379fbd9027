/*
 * Makes sure the launcher runs with administrator rights, then chooses one of three startup paths.
 * A process without those rights starts an elevated copy of itself with the same arguments and
 * exits. An elevated process started with the apply-update arguments installs the new launcher and
 * exits. Otherwise it loads the configuration and checks for a newer launcher, exiting when one
 * was started. Only when no update is started does it show the main window and let closing that
 * window end the process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;

namespace MireDex;

public partial class App : Application
{
    /// <summary>
    /// The order matters: elevation comes first, so both the update check and the apply step always
    /// run with administrator rights.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Startup and update checks intentionally run manually. Shutting down is
        // allowed while we are elevating or completing an update; the main window
        // becomes the explicit shutdown owner only after the normal launcher has
        // passed every repair and integrity check.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // A process without elevation shuts down on every outcome, whether the elevated copy
        // starts, the prompt is declined or the request fails.
        if (!IsAdministrator())
        {
            try
            {
                var executablePath = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(executablePath))
                    throw new InvalidOperationException("Unable to locate the launcher executable.");

                var startInfo = new ProcessStartInfo(executablePath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory
                };
                // Every argument is forwarded, so an apply-update invocation that arrives without
                // elevation reaches the elevated copy with its three arguments intact.
                foreach (var argument in e.Args)
                    startInfo.ArgumentList.Add(argument);

                Process.Start(startInfo);
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // Win32 code 1223 is a cancelled operation, which is what declining the elevation
                // prompt raises.
                MessageBox.Show(
                    "Administrator permission is required to install and update L2 Pegasus in Program Files.",
                    "MireDex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "The launcher could not request administrator permission.\n\n" + exception.Message,
                    "MireDex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // ShutdownMode is explicit at this point, so without this call the process would keep
            // running with no window.
            Shutdown();
            return;
        }

        if (LauncherUpdater.IsApplyUpdateInvocation(e.Args))
        {
            await LauncherUpdater.ApplyUpdateAsync(e.Args);
            Shutdown();
            return;
        }

        var configuration = LauncherConfiguration.Load();
        // True means a newer, verified launcher has been started. This instance must exit so that
        // launcher can overwrite this executable.
        if (await LauncherUpdater.CheckAndInstallAsync(configuration))
        {
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
