/*
 * Starts the bootstrapper window in either uninstall mode or install-or-update mode, chosen from
 * the command-line arguments.
 */
using System.Windows;

namespace ZalneRa.Bootstrapper;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Any argument equal to the uninstall flag, ignoring letter case, selects uninstall; with
        // no such argument the mode is install-or-update.
        var mainWindow = new MainWindow(
            e.Args.Any(argument => string.Equals(argument, BootstrapperSettings.UninstallArgument, StringComparison.OrdinalIgnoreCase))
                ? BootstrapperMode.Uninstall
                : BootstrapperMode.InstallOrUpdate);
        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
