namespace ZalneRa.Bootstrapper.Tests;

public sealed class InstalledPackageValidatorTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder, which Dispose removes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("zalnera-package-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void CompletePackagePasses()
    {
        ClientPackage.Write(_directory, "#!/bin/sh\n");

        InstalledPackageValidator.Validate(_directory);
    }

    [Fact]
    public void IncompletePackageThrowsNamingTheMissingFiles()
    {
        ClientPackage.Write(_directory, "#!/bin/sh\n", "clientsettings.json", "ManagedTools/obs-studio-30.2/bin/64bit/obs64.exe");

        var exception = Assert.Throws<InvalidOperationException>(() => InstalledPackageValidator.Validate(_directory));

        // The validator names the OBS folder with a wildcard for its version, joined with the
        // platform separator.
        Assert.EndsWith(
            "Missing: clientsettings.json, " + Path.Combine("ManagedTools", "obs-studio-*", "bin", "64bit", "obs64.exe"),
            exception.Message);
    }
}
