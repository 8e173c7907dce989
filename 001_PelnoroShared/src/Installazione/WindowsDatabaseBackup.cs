/*
 * Shared names and helpers for a Windows database backup, plus its result record and connection
 * target. The command switch, registry locations, pipe name and installer path are defined here,
 * so separate processes can build identical strings.
 */
namespace Pelnoro.Shared.Installazione;

public sealed record WindowsDatabaseBackupResult(
    WindowsDatabaseBackupStatus Status,
    string Message,
    string? Path = null);

public sealed class WindowsDatabaseBackupTarget
{
    public WindowsDatabaseBackupTarget(
        int port,
        string database,
        string? configuredSysdbaPassword = null)
    {
        Port = port;
        Database = database;
        ConfiguredSysdbaPassword = configuredSysdbaPassword;
    }

    public int Port { get; }
    public string Database { get; }
    public string? ConfiguredSysdbaPassword { get; }
}

public static class WindowsDatabaseBackup
{
    public const string Command = "--backup-database";
    public const string InstallerRegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Pelnoro";
    public const string InstallerHashRegistryValue = "BackupInstallerSha256";
    public const string LegacyInstallerRegistryPath = "Software\\Pelnoro\\Windows\\LegacyInstallation";

    /// <summary>
    /// The N format writes the Guid as 32 hex digits with no hyphens or braces, giving each
    /// operation its own pipe name.
    /// </summary>
    public static string PipeName(Guid operationId) => $"Pelnoro.DatabaseBackup.{operationId:N}";

    public static string GetInstallerPath(bool legacy)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pelnoro",
            "Installer");

        // Legacy installs keep the setup file in a Legacy subfolder under the same machine-wide
        // root.
        return legacy
            ? Path.Combine(root, "Legacy", "PelnoroSetup.exe")
            : Path.Combine(root, "PelnoroSetup.exe");
    }
}
