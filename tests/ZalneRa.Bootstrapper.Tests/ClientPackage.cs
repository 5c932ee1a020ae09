namespace ZalneRa.Bootstrapper.Tests;

/// <summary>Writes the files that InstalledPackageValidator requires, with the client as a shell script.</summary>
internal static class ClientPackage
{
    /// <summary>
    /// Names in omittedFiles must match the relative paths below exactly, forward slashes included.
    /// </summary>
    public static void Write(string directory, string clientScript, params string[] omittedFiles)
    {
        string[] files =
        [
            "ZalneRa.exe",
            "clientsettings.json",
            "WebView2Loader.dll",
            "WebView2Runtime/msedgewebview2.exe",
            "ExternalTools/ffmpeg/ffmpeg.exe",
            "NativeMediaCore/ZalneRa.NativeMediaHost.exe",
            "GameCaptureHook/ZalneRa.GameCaptureHook.Injector.exe",
            "GameCaptureHook/ZalneRa.GameCaptureHook.dll",
            "ManagedTools/obs-studio-30.2/bin/64bit/obs64.exe"
        ];
        foreach (var file in files.Except(omittedFiles))
        {
            var path = Path.Combine(directory, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Only the client's content matters; every other file just holds its own name.
            File.WriteAllText(path, file == "ZalneRa.exe" ? clientScript : file);
        }

        var client = Path.Combine(directory, "ZalneRa.exe");
        // Off Windows the script must be executable for Process.Start to run it.
        if (File.Exists(client) && !OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
