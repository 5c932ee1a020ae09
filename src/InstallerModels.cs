/*
 * Records for the JSON install-state file (version, executable path relative to the install,
 * timestamps) and for the outcome of one install-or-update run.
 */
using System.Text.Json.Serialization;

namespace ZalneRa.Bootstrapper;

internal sealed record InstallState
{
    [JsonPropertyName("installedVersion")]
    public string InstalledVersion { get; init; } = string.Empty;

    [JsonPropertyName("installedExecutableRelativePath")]
    public string InstalledExecutableRelativePath { get; init; } = string.Empty;

    [JsonPropertyName("installedAtUtc")]
    public DateTimeOffset InstalledAtUtc { get; init; }

    [JsonPropertyName("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; init; }
}

/// <summary>
/// MainWindow reads Updated to word its final line: false is reported as the version already being
/// current.
/// </summary>
internal sealed record InstallWorkflowResult(
    string Version,
    string ExecutablePath,
    bool Updated,
    bool Launched);
