/*
 * Holds the fixed product identity, update-feed address and per-user install locations shared
 * across the bootstrapper.
 */
using System.IO;

namespace ZalneRa.Bootstrapper;

internal static class BootstrapperSettings
{
    public const string ProductName = "ZalneRa";
    public const string Publisher = "Northwind Works";
    public const string Channel = "stable";
    public const string Runtime = "win-x64";
    public const string InstalledLauncherFileName = "ZalneRaLauncher.exe";
    public const string InstalledClientExecutableName = "ZalneRa.exe";
    public const string UninstallRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalneRa";
    public const string MsiManagedRegistryKeyPath = @"Software\Jalnobex Studio\ZalneRa";
    public const string UninstallArgument = "--uninstall";

    public static readonly Uri ManifestUri = new(
        $"https://updates.example/releases/{ProductName.ToLowerInvariant()}/{Channel}/{Runtime}/manifest.json");

    /// <summary>
    /// Install paths sit under the current user's local application data and are recomputed on
    /// every read; the launcher, for example, resolves to ZalneRa\launcher\ZalneRaLauncher.exe
    /// there.
    /// </summary>
    public static string InstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductName);

    public static string LauncherDirectory => Path.Combine(InstallRoot, "launcher");
    public static string VersionsDirectory => Path.Combine(InstallRoot, "versions");
    public static string DownloadsDirectory => Path.Combine(InstallRoot, "downloads");
    public static string StatePath => Path.Combine(InstallRoot, "install-state.json");
    public static string MsiManagedMarkerPath => Path.Combine(InstallRoot, "msi-managed.flag");
    public static string LauncherPath => Path.Combine(LauncherDirectory, InstalledLauncherFileName);
    /// <summary>
    /// Both shortcuts are per-user and named ZalneRa.lnk: one on the desktop, one in the Start Menu
    /// Programs folder.
    /// </summary>
    public static string DesktopShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        $"{ProductName}.lnk");

    public static string StartMenuShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        "Programs",
        $"{ProductName}.lnk");
}
