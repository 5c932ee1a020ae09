/*
 * Holds a release description read from JSON. It also resolves the package address against the
 * manifest's own address, accepting only HTTPS on the same host and port.
 */
using System.Text.Json.Serialization;

namespace ZalneRa.Bootstrapper;

/// <summary>
/// Release description read from JSON. Absent keys keep these defaults; for example,
/// LaunchExecutable falls back to ZalneRa.exe.
/// </summary>
internal sealed record ReleaseManifest
{
    [JsonPropertyName("appId")]
    public string AppId { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("publishedAtUtc")]
    public DateTimeOffset PublishedAtUtc { get; init; }

    [JsonPropertyName("minUpdaterVersion")]
    public string MinUpdaterVersion { get; init; } = string.Empty;

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    [JsonPropertyName("launchExecutable")]
    public string LaunchExecutable { get; init; } = "ZalneRa.exe";

    [JsonPropertyName("signerThumbprints")]
    public string[] SignerThumbprints { get; init; } = Array.Empty<string>();

    public Uri ResolvePackageUri(Uri manifestUri)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);

        // The manifest address is the base for resolution, so it must itself be absolute and
        // HTTPS.
        if (!manifestUri.IsAbsoluteUri || !string.Equals(manifestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Release manifest URI must be an absolute HTTPS address.");
        }

        if (string.IsNullOrWhiteSpace(PackageUrl))
        {
            throw new InvalidOperationException("Release manifest does not contain a package URL.");
        }

        // PackageUrl may be relative or absolute. A relative value such as pkg/app.zip resolves
        // beside the manifest file, while an absolute one replaces the base and must pass the
        // checks below.
        var packageUri = new Uri(manifestUri, PackageUrl);
        // Port uses the scheme default when none is written. An explicit 443 therefore matches an
        // address with no port, while a different host or port throws.
        if (!string.Equals(packageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(packageUri.Host, manifestUri.Host, StringComparison.OrdinalIgnoreCase) ||
            packageUri.Port != manifestUri.Port)
        {
            throw new InvalidOperationException("Release package URL must stay on the trusted HTTPS release origin.");
        }

        return packageUri;
    }
}
