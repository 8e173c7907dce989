using Microsoft.Win32;
using Pelnoro.Shared.Installazione;

namespace Pelnoro.Installer.Services;

/// <summary>
/// Reads what WindowsIntegrationService records: the Uninstall entry under HKLM and, for the
/// legacy C:\Pelnoro layout, the legacy key.
/// </summary>
internal static class InstallationRegistry
{
    internal const string InstallLocationValue = "InstallLocation";
    internal const string VersionValue = "DisplayVersion";
    internal const string ModeValue = "InstallationMode";

    /// <summary>
    /// The recorded install root, or C:\Pelnoro when nothing is recorded.
    /// </summary>
    public static string GetInstallRoot() =>
        ReadValue(InstallerConstants.UninstallRegistryPath, InstallLocationValue) is { Length: > 0 } root
            ? root
            : InstallerConstants.InstallRoot;

    public static Version? GetInstalledVersion() =>
        Version.TryParse(ReadValue(InstallerConstants.UninstallRegistryPath, VersionValue), out Version? version)
            ? version
            : null;

    /// <summary>
    /// A machine with no recorded role is treated as a client, so nothing touches Firebird.
    /// </summary>
    public static InstallationMode GetInstalledMode() => GetUpdateMode(false) ?? InstallationMode.Client;

    /// <summary>
    /// The role recorded for the installation being updated, or null when none is recorded.
    /// </summary>
    public static InstallationMode? GetUpdateMode(bool legacy) =>
        Enum.TryParse(
            ReadValue(legacy ? WindowsDatabaseBackup.LegacyInstallerRegistryPath : InstallerConstants.UninstallRegistryPath, ModeValue),
            out InstallationMode mode) && Enum.IsDefined(mode)
            ? mode
            : null;

    private static string? ReadValue(string keyPath, string name)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
        return (key?.GetValue(name) as string)?.Trim();
    }
}
