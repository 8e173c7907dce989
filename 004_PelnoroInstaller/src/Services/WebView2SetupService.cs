/*
 * Checks the registry for a recorded WebView2 Runtime version. When none is found, it extracts the
 * bundled bootstrapper into the staging directory, runs it silently and checks again. If the
 * runtime still has no version after the run, the caller gets an exception.
 */
using Microsoft.Win32;

namespace Pelnoro.Installer.Services;

/// <summary>
/// Makes sure the Evergreen WebView2 Runtime is present, running the embedded bootstrapper
/// silently when it is not.
/// </summary>
internal sealed class WebView2SetupService(InstallerLog log, PayloadService payload, ProcessRunner processRunner)
{
    /// <summary>
    /// The runtime's client id, under which EdgeUpdate records the installed version ("pv").
    /// </summary>
    private const string RuntimeClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    public async Task EnsureInstalledAsync(string stagingDirectory)
    {
        if (IsInstalled())
        {
            log.Write("Microsoft Edge WebView2 Runtime già presente.");
            return;
        }

        string bootstrapper = Path.Combine(stagingDirectory, "MicrosoftEdgeWebview2Setup.exe");
        payload.ExtractResource("MicrosoftEdgeWebview2Setup.exe", bootstrapper);
        log.Write("Installazione di Microsoft Edge WebView2 Runtime.");
        // Success is judged by the second registry check, not by anything returned from the run.
        await processRunner.RunAsync(bootstrapper, ["/silent", "/install"]);
        if (!IsInstalled())
        {
            throw new InvalidOperationException(
                "Microsoft Edge WebView2 Runtime non risulta installato. Installalo e riprova.");
        }
    }

    /// <summary>
    /// Checks the 32-bit view of HKLM first, then the native HKLM path, then the per-user hive; any
    /// one holding a version is enough.
    /// </summary>
    private static bool IsInstalled() =>
        HasVersion(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + RuntimeClientKey)
        || HasVersion(Registry.LocalMachine, @"SOFTWARE\" + RuntimeClientKey)
        || HasVersion(Registry.CurrentUser, @"Software\" + RuntimeClientKey);

    private static bool HasVersion(RegistryKey hive, string path)
    {
        using RegistryKey? key = hive.OpenSubKey(path);
        return key?.GetValue("pv") is string version &&
            version.Length > 0 &&
            version != "0.0.0.0";
    }
}
