using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ZalneRa.Bootstrapper.Stubs;

namespace ZalneRa.Bootstrapper.Tests;

/// <summary>
/// Redirects the install root through an environment variable of the whole process, which Dispose
/// clears.
/// </summary>
public sealed class InstallerServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("zalnera-service-").FullName;
    private readonly string _releaseDirectory;
    private readonly string _marker;
    private readonly string _setupPath;
    private readonly InstallerService _service;
    private readonly IProgress<InstallerProgress> _progress = new Progress<InstallerProgress>();

    public InstallerServiceTests()
    {
        // LocalApplicationData follows XDG_DATA_HOME on Linux, once that folder exists, so InstallRoot
        // lands in this test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_directory, "data")).FullName);
        var serverRoot = Path.Combine(_directory, "server");
        // The release folder mirrors the manifest URI's path under serverRoot.
        _releaseDirectory = Path.GetDirectoryName(
            Path.Combine(serverRoot, BootstrapperSettings.ManifestUri.AbsolutePath.TrimStart('/')))!;
        Directory.CreateDirectory(_releaseDirectory);
        _marker = Path.Combine(_directory, "client-started");
        _setupPath = Path.Combine(_directory, "ZalneRaSetup.exe");
        File.WriteAllText(_setupPath, "setup");
        _service = new InstallerService(new HttpClient(new ReleaseServerStub(serverRoot)), BootstrapperSettings.ManifestUri);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task FreshInstallDownloadsUnpacksAndStartsTheClient()
    {
        Publish("1.0.0");

        var result = await _service.InstallOrUpdateAsync(_setupPath, _progress, CancellationToken.None);

        Assert.Equal(new InstallWorkflowResult("1.0.0", ClientPath("1.0.0"), Updated: true, Launched: true), result);
        Assert.Equal("1.0.0", ReadState().InstalledVersion);
        Assert.Equal("setup", File.ReadAllText(BootstrapperSettings.LauncherPath));
        AssertClientStarted("1.0.0");
    }

    [Fact]
    public async Task SameVersionDownloadsNothingAndNewerVersionUpdatesKeepingInstallDate()
    {
        var firstPackage = Publish("1.0.0");
        await _service.InstallOrUpdateAsync(_setupPath, _progress, CancellationToken.None);
        var firstState = ReadState();
        // With the first package gone, a second download would fail, so "unchanged" also proves
        // nothing was fetched.
        File.Delete(firstPackage);

        // Passing the installed launcher path skips copying the launcher.
        var unchanged = await _service.InstallOrUpdateAsync(BootstrapperSettings.LauncherPath, _progress, CancellationToken.None);
        Publish("1.1.0");
        var updated = await _service.InstallOrUpdateAsync(BootstrapperSettings.LauncherPath, _progress, CancellationToken.None);

        Assert.False(unchanged.Updated);
        Assert.Equal("1.0.0", unchanged.Version);
        Assert.True(updated.Updated);
        Assert.Equal("1.1.0", ReadState().InstalledVersion);
        Assert.Equal(firstState.InstalledAtUtc, ReadState().InstalledAtUtc);
        AssertClientStarted("1.1.0");
    }

    [Fact]
    public async Task ExistingInstallLaunchesUntilItsClientIsGone()
    {
        Publish("1.0.0");
        var result = await _service.InstallOrUpdateAsync(_setupPath, _progress, CancellationToken.None);
        AssertClientStarted("1.0.0");
        // Removing the marker makes the next assertion prove a second start.
        File.Delete(_marker);

        Assert.True(_service.TryLaunchExistingInstall(out var version));
        Assert.Equal("1.0.0", version);
        AssertClientStarted("1.0.0");

        // State remains, but the missing client alone makes launching fail.
        File.Delete(result.ExecutablePath);
        Assert.False(_service.TryLaunchExistingInstall(out _));
    }

    [Fact]
    public async Task UninstallRemovesTheInstallRoot()
    {
        Publish("1.0.0");
        await _service.InstallOrUpdateAsync(_setupPath, _progress, CancellationToken.None);

        // The setup path lies outside the install root, so the folder is deleted directly rather
        // than through the delayed shell.
        await _service.UninstallAsync(_setupPath, _progress, CancellationToken.None);

        Assert.False(Directory.Exists(BootstrapperSettings.InstallRoot));
        Assert.False(_service.HasExistingInstall());
    }

    [Theory]
    [InlineData(true, new string[0])]
    [InlineData(false, new[] { "clientsettings.json" })]
    public async Task BadPackageThrowsAndLeavesNoState(bool wrongSha256, string[] omittedFiles)
    {
        Publish("1.0.0", wrongSha256, omittedFiles);

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.InstallOrUpdateAsync(_setupPath, _progress, CancellationToken.None));

        Assert.False(_service.HasExistingInstall());
    }

    [Fact]
    public void OnlyTheInstalledLauncherPathIsALauncherInvocation()
    {
        Assert.True(InstallerService.IsInstalledLauncherInvocation(BootstrapperSettings.LauncherPath));
        Assert.False(InstallerService.IsInstalledLauncherInvocation(_setupPath));
        Assert.False(InstallerService.IsInstalledLauncherInvocation(string.Empty));
    }

    private string Publish(string version, bool wrongSha256 = false, params string[] omittedFiles)
    {
        var packageDirectory = Path.Combine(_directory, "package-" + version);
        // The client script writes its version into the marker file when run.
        ClientPackage.Write(packageDirectory, $"#!/bin/sh\necho {version} > '{_marker}'\n", omittedFiles);
        var packageName = $"ZalneRa-{version}.zip";
        var packagePath = Path.Combine(_releaseDirectory, packageName);
        ZipFile.CreateFromDirectory(packageDirectory, packagePath);
        var bytes = File.ReadAllBytes(packagePath);
        var manifest = new
        {
            version,
            packageUrl = packageName,
            size = bytes.Length,
            sha256 = wrongSha256 ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        };
        File.WriteAllText(Path.Combine(_releaseDirectory, "manifest.json"), JsonSerializer.Serialize(manifest));
        return packagePath;
    }

    private static string ClientPath(string version) =>
        Path.Combine(BootstrapperSettings.VersionsDirectory, version, "ZalneRa.exe");

    private static InstallState ReadState() =>
        JsonSerializer.Deserialize<InstallState>(File.ReadAllText(BootstrapperSettings.StatePath))!;

    private void AssertClientStarted(string version)
    {
        // The client runs on its own, and the marker may exist before its text is written, hence
        // waiting up to 10 seconds for content.
        SpinWait.SpinUntil(() => File.Exists(_marker) && File.ReadAllText(_marker).Length > 0, TimeSpan.FromSeconds(10));
        Assert.Equal(version, File.ReadAllText(_marker).Trim());
    }
}
