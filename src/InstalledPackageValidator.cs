/*
 * Checks an extracted client package before it is accepted and throws InvalidOperationException
 * when it falls short. It first collects every missing required file, including an OBS executable
 * under any obs-studio-* folder, and reports them all together. Only when the signing policy
 * requires it does it then gather every .exe and .dll in the package and verify each one's
 * Authenticode signer against the trusted thumbprints.
 */
using System.IO;

namespace ZalneRa.Bootstrapper;

internal static class InstalledPackageValidator
{
    public static void Validate(string extractDirectory)
    {
        // Missing paths are collected rather than thrown one at a time, so a single error lists
        // every gap.
        var missing = new List<string>();
        RequireFile(extractDirectory, "ZalneRa.exe", missing);
        RequireFile(extractDirectory, "clientsettings.json", missing);
        RequireFile(extractDirectory, "WebView2Loader.dll", missing);
        RequireFile(extractDirectory, Path.Combine("WebView2Runtime", "msedgewebview2.exe"), missing);
        RequireFile(extractDirectory, Path.Combine("ExternalTools", "ffmpeg", "ffmpeg.exe"), missing);
        RequireFile(extractDirectory, Path.Combine("NativeMediaCore", "ZalneRa.NativeMediaHost.exe"), missing);
        RequireFile(extractDirectory, Path.Combine("GameCaptureHook", "ZalneRa.GameCaptureHook.Injector.exe"), missing);
        RequireFile(extractDirectory, Path.Combine("GameCaptureHook", "ZalneRa.GameCaptureHook.dll"), missing);
        // The OBS folder name has a variable suffix, so it is found by search, and the reported
        // path uses a wildcard instead.
        if (string.IsNullOrWhiteSpace(FindBundledObsExecutable(extractDirectory)))
        {
            missing.Add(Path.Combine("ManagedTools", "obs-studio-*", "bin", "64bit", "obs64.exe"));
        }

        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                "Extracted ZalneRa package is incomplete. Missing: " + string.Join(", ", missing));
        }

        // Presence checks always run; signature checks are skipped unless the policy flag is set.
        if (!ReleaseSigningPolicy.RequireSignedReleaseArtifacts)
        {
            return;
        }

        var executableModules = GetExecutableModules(extractDirectory);
        // With signing enforced, a package with no modules fails rather than passing because
        // nothing was checked.
        if (executableModules.Count == 0)
        {
            throw new InvalidOperationException(
                "Extracted ZalneRa package does not contain any executable modules to validate.");
        }

        // The first module that fails verification throws and stops the loop.
        foreach (var modulePath in executableModules)
        {
            AuthenticodeSignatureVerifier.ValidateTrustedSignature(
                modulePath,
                ReleaseSigningPolicy.TrustedSignerThumbprints);
        }
    }

    private static void RequireFile(string root, string relativePath, ICollection<string> missing)
    {
        if (!File.Exists(Path.Combine(root, relativePath)))
        {
            // Backslashes become forward slashes in the report, e.g.
            // ExternalTools\ffmpeg\ffmpeg.exe is listed as ExternalTools/ffmpeg/ffmpeg.exe.
            missing.Add(relativePath.Replace('\\', '/'));
        }
    }

    private static string? FindBundledObsExecutable(string extractDirectory)
    {
        var managedToolsDirectory = Path.Combine(extractDirectory, "ManagedTools");
        if (!Directory.Exists(managedToolsDirectory))
        {
            return null;
        }

        // The first matching folder that contains obs64.exe is returned; enumeration order decides
        // between several.
        foreach (var directory in Directory.EnumerateDirectories(managedToolsDirectory, "obs-studio-*"))
        {
            var executable = Path.Combine(directory, "bin", "64bit", "obs64.exe");
            if (File.Exists(executable))
            {
                return executable;
            }
        }

        return null;
    }

    private static IReadOnlyList<string> GetExecutableModules(string extractDirectory)
    {
        // The package root is searched recursively, so the named subfolders get searched again;
        // the case-insensitive set drops those duplicates.
        var modulePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in GetValidationRoots(extractDirectory))
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var filePath in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
            {
                var extension = Path.GetExtension(filePath);
                if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    modulePaths.Add(filePath);
                }
            }
        }

        // Sorting fixes the validation order, so the same package always reports the same first
        // failure.
        return modulePaths.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static IEnumerable<string> GetValidationRoots(string extractDirectory)
    {
        // The caller skips roots that don't exist, so folders absent from a package cause no
        // error.
        yield return extractDirectory;
        yield return Path.Combine(extractDirectory, "ExternalTools");
        yield return Path.Combine(extractDirectory, "NativeMediaCore");
        yield return Path.Combine(extractDirectory, "GameCaptureHook");
        yield return Path.Combine(extractDirectory, "ManagedTools");
        yield return Path.Combine(extractDirectory, "WebView2Runtime");
    }
}
