namespace ZalneRa.Bootstrapper.Tests;

public sealed class ReleaseManifestTests
{
    [Fact]
    public void RelativePackageUrlResolvesUnderTheManifestFolder()
    {
        var manifest = new ReleaseManifest { PackageUrl = "packages/ZalneRa-1.0.0.zip" };

        // A relative URL resolves against the manifest's folder, not the host root.
        var packageUri = manifest.ResolvePackageUri(new Uri("https://updates.example/releases/stable/manifest.json"));

        Assert.Equal(new Uri("https://updates.example/releases/stable/packages/ZalneRa-1.0.0.zip"), packageUri);
    }

    [Theory]
    [InlineData("https://elsewhere.example/ZalneRa.zip", "https://updates.example/releases/manifest.json")]
    [InlineData("https://updates.example:8443/ZalneRa.zip", "https://updates.example/releases/manifest.json")]
    [InlineData("http://updates.example/ZalneRa.zip", "https://updates.example/releases/manifest.json")]
    [InlineData("ZalneRa.zip", "http://updates.example/releases/manifest.json")]
    [InlineData("", "https://updates.example/releases/manifest.json")]
    public void PackageOffTheHttpsReleaseOriginIsRefused(string packageUrl, string manifestUri)
    {
        var manifest = new ReleaseManifest { PackageUrl = packageUrl };

        Assert.Throws<InvalidOperationException>(() => manifest.ResolvePackageUri(new Uri(manifestUri)));
    }
}
