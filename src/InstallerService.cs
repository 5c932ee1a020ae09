using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace ZalneRa.Bootstrapper;

/// <summary>
/// Installs the release described by the manifest. The package is checked against the manifest's
/// size and SHA-256 and unpacked into a folder per version. State is recorded only after unpacking
/// succeeds, and the client is started from that recorded state.
/// </summary>
internal sealed class InstallerService
{
    private readonly HttpClient _httpClient;
    private readonly Uri _manifestUri;

    public InstallerService()
        : this(new HttpClient(), BootstrapperSettings.ManifestUri)
    {
    }

    public InstallerService(HttpClient httpClient, Uri manifestUri)
    {
        _httpClient = httpClient;
        _manifestUri = manifestUri;
    }

    public bool HasExistingInstall() => File.Exists(BootstrapperSettings.StatePath);

    public static bool IsInstalledLauncherInvocation(string executablePath) =>
        !string.IsNullOrWhiteSpace(executablePath) &&
        string.Equals(Path.GetFullPath(executablePath), BootstrapperSettings.LauncherPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false when there is no readable state or the recorded client file is gone. It does
    /// not wait for the client to exit.
    /// </summary>
    public bool TryLaunchExistingInstall(out string? version)
    {
        version = null;
        var state = ReadState();
        var clientPath = GetClientPath(state);
        if (state is null || !File.Exists(clientPath))
        {
            return false;
        }

        // Disposing only releases the process handle; the client keeps running.
        using var process = Process.Start(new ProcessStartInfo(clientPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(clientPath)
        });
        version = state.InstalledVersion;
        return true;
    }

    public async Task<InstallWorkflowResult> InstallOrUpdateAsync(
        string currentExecutablePath,
        IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken)
    {
        progress.Report(new InstallerProgress("Проверяем последнюю версию ZalneRa...", 0));
        var manifest = await _httpClient.GetFromJsonAsync<ReleaseManifest>(_manifestUri, cancellationToken);
        if (string.IsNullOrWhiteSpace(manifest?.Version))
        {
            throw new InvalidOperationException("В манифесте выпуска не указана версия.");
        }

        var previousState = ReadState();
        var clientPath = GetClientPath(previousState);
        // Reinstalls when the version differs or the recorded client file is missing. With no
        // state the path is empty, so File.Exists is false and the package is downloaded.
        var updated = previousState?.InstalledVersion != manifest.Version || !File.Exists(clientPath);
        if (updated)
        {
            var versionDirectory = Path.Combine(BootstrapperSettings.VersionsDirectory, manifest.Version);
            clientPath = Path.Combine(
                versionDirectory,
                string.IsNullOrWhiteSpace(manifest.LaunchExecutable)
                    ? BootstrapperSettings.InstalledClientExecutableName
                    : manifest.LaunchExecutable);
            // Throws on any download, size, hash or validation failure before the state file is
            // written. A bad package therefore never replaces the previous state.
            await DownloadAndUnpackAsync(manifest, versionDirectory, progress, cancellationToken);

            progress.Report(new InstallerProgress("Сохраняем сведения об установке...", 100));
            var now = DateTimeOffset.UtcNow;
            var state = new InstallState
            {
                InstalledVersion = manifest.Version,
                InstalledExecutableRelativePath = Path.GetRelativePath(BootstrapperSettings.InstallRoot, clientPath),
                InstalledAtUtc = previousState?.InstalledAtUtc ?? now,
                UpdatedAtUtc = now
            };
            await File.WriteAllTextAsync(BootstrapperSettings.StatePath, JsonSerializer.Serialize(state), cancellationToken);
        }
        else
        {
            progress.Report(new InstallerProgress($"Установлена актуальная версия {manifest.Version}.", 100));
        }

        // When the installed launcher itself is running, it is already in place and would be
        // copying over itself.
        if (!string.IsNullOrWhiteSpace(currentExecutablePath) && !IsInstalledLauncherInvocation(currentExecutablePath))
        {
            progress.Report(new InstallerProgress("Устанавливаем лаунчер..."));
            Directory.CreateDirectory(BootstrapperSettings.LauncherDirectory);
            File.Copy(currentExecutablePath, BootstrapperSettings.LauncherPath, overwrite: true);
        }

        if (OperatingSystem.IsWindows())
        {
            progress.Report(new InstallerProgress("Регистрируем ZalneRa и создаём ярлыки..."));
            RegisterInWindows(manifest.Version);
        }

        // Last point where cancellation is honoured; after launch there is nothing to roll back.
        cancellationToken.ThrowIfCancellationRequested();
        progress.Report(new InstallerProgress($"Запускаем ZalneRa {manifest.Version}..."));
        // Reads the state file written above again, so launching goes through the same path as a
        // later start.
        var launched = TryLaunchExistingInstall(out _);
        return new InstallWorkflowResult(manifest.Version, clientPath, updated, launched);
    }

    public Task UninstallAsync(
        string currentExecutablePath,
        IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken) => Task.Run(() =>
    {
        if (OperatingSystem.IsWindows())
        {
            progress.Report(new InstallerProgress("Удаляем ярлыки и запись об установке...", 0));
            File.Delete(BootstrapperSettings.DesktopShortcutPath);
            File.Delete(BootstrapperSettings.StartMenuShortcutPath);
            Registry.CurrentUser.DeleteSubKeyTree(BootstrapperSettings.UninstallRegistryKeyPath, throwOnMissingSubKey: false);
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress.Report(new InstallerProgress("Удаляем файлы ZalneRa...", 50));
        var installRoot = BootstrapperSettings.InstallRoot;
        if (Directory.Exists(installRoot))
        {
            // An empty path never passes IsUnder, so the launcher is treated as outside the
            // install root.
            var runningFile = string.IsNullOrWhiteSpace(currentExecutablePath) ? string.Empty : Path.GetFullPath(currentExecutablePath);
            if (OperatingSystem.IsWindows() && IsUnder(runningFile, installRoot))
            {
                // The running launcher cannot delete its own file: a hidden shell removes the
                // rest of the folder once this process has exited.
                DeleteAllExcept(installRoot, runningFile);
                // The shell runs from the temp folder so that its working directory does not hold
                // the install folder open.
                using var cleanup = Process.Start(new ProcessStartInfo(
                    "cmd.exe",
                    $"/c timeout /t 3 /nobreak > nul & rmdir /s /q \"{installRoot}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath()
                });
            }
            else
            {
                Directory.Delete(installRoot, recursive: true);
            }
        }

        progress.Report(new InstallerProgress("Файлы ZalneRa удалены.", 100));
    }, cancellationToken);

    private async Task DownloadAndUnpackAsync(
        ReleaseManifest manifest,
        string versionDirectory,
        IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken)
    {
        // Throws for a package URL that is off the manifest's HTTPS origin.
        var packageUri = manifest.ResolvePackageUri(_manifestUri);
        Directory.CreateDirectory(BootstrapperSettings.DownloadsDirectory);
        // The package file is named by version and is deleted in the finally block whether checks
        // pass or fail.
        var packagePath = Path.Combine(BootstrapperSettings.DownloadsDirectory, $"{manifest.Version}.zip");
        try
        {
            var downloadMessage = $"Загружаем ZalneRa {manifest.Version}...";
            progress.Report(new InstallerProgress(downloadMessage, 0));
            // Headers-only completion streams the body to disk instead of buffering the whole
            // package in memory.
            using (var response = await _httpClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(packagePath);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // A size of zero or less gives no percentage and avoids dividing by zero. For
                    // example, 40,960 of 81,920 bytes reports 50.
                    if (manifest.Size > 0)
                    {
                        progress.Report(new InstallerProgress(downloadMessage, received * 100d / manifest.Size));
                    }
                }
            }

            progress.Report(new InstallerProgress("Проверяем загруженный пакет..."));
            var size = new FileInfo(packagePath).Length;
            // Size is compared before hashing, so a truncated download fails without reading the
            // file again.
            if (size != manifest.Size)
            {
                throw new InvalidOperationException(
                    $"Размер пакета не совпадает: ожидалось {manifest.Size} байт, получено {size}.");
            }

            string sha256;
            await using (var package = File.OpenRead(packagePath))
            {
                // ToHexString gives upper case, while manifests may carry lower case, hence the
                // case-insensitive comparison.
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(package, cancellationToken));
            }

            if (!string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Контрольная сумма SHA-256 пакета не совпадает: ожидалось {manifest.Sha256}, получено {sha256}.");
            }

            progress.Report(new InstallerProgress($"Распаковываем ZalneRa {manifest.Version}..."));
            // Extraction does not overwrite existing files, so leftovers from an earlier unpack of
            // this version are cleared first.
            if (Directory.Exists(versionDirectory))
            {
                Directory.Delete(versionDirectory, recursive: true);
            }

            await ZipFile.ExtractToDirectoryAsync(packagePath, versionDirectory, cancellationToken);

            progress.Report(new InstallerProgress("Проверяем файлы клиента..."));
            // If validation fails, the unpacked folder stays but no state points to it.
            InstalledPackageValidator.Validate(versionDirectory);
        }
        finally
        {
            File.Delete(packagePath);
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed state file all read as "no install" rather than an error.
    /// </summary>
    private static InstallState? ReadState()
    {
        try
        {
            return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(BootstrapperSettings.StatePath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static string GetClientPath(InstallState? state) =>
        state is null ? string.Empty : Path.Combine(BootstrapperSettings.InstallRoot, state.InstalledExecutableRelativePath);

    /// <summary>
    /// Appending the separator stops "C:\Foo" from matching "C:\FooBar\x".
    /// </summary>
    private static bool IsUnder(string path, string directory) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Descends only into folders that lead to the kept file; every other file and folder is
    /// removed whole.
    /// </summary>
    private static void DeleteAllExcept(string directory, string keptFile)
    {
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            if (!string.Equals(file, keptFile, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
            }
        }

        foreach (var subdirectory in Directory.EnumerateDirectories(directory))
        {
            if (IsUnder(keptFile, subdirectory))
            {
                DeleteAllExcept(subdirectory, keptFile);
            }
            else
            {
                Directory.Delete(subdirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Writes under the current user's hive, so registering needs no elevation. The uninstall entry
    /// runs the launcher with the uninstall argument.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void RegisterInWindows(string version)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(BootstrapperSettings.UninstallRegistryKeyPath))
        {
            key.SetValue("DisplayName", BootstrapperSettings.ProductName);
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", BootstrapperSettings.Publisher);
            key.SetValue("InstallLocation", BootstrapperSettings.InstallRoot);
            key.SetValue("DisplayIcon", BootstrapperSettings.LauncherPath);
            key.SetValue("UninstallString", $"\"{BootstrapperSettings.LauncherPath}\" {BootstrapperSettings.UninstallArgument}");
        }

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Не удалось создать ярлыки: WScript.Shell недоступен.");
        // WScript.Shell is late-bound through COM, so the shortcut members are resolved at run
        // time.
        dynamic shell = Activator.CreateInstance(shellType)!;
        foreach (var shortcutPath in new[] { BootstrapperSettings.DesktopShortcutPath, BootstrapperSettings.StartMenuShortcutPath })
        {
            var shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = BootstrapperSettings.LauncherPath;
            shortcut.WorkingDirectory = BootstrapperSettings.LauncherDirectory;
            shortcut.Save();
        }
    }
}
