/*
 * Holds the installer's fixed names, database aliases, registry path and locations. The derived
 * paths are computed on each read: the product folder under CommonApplicationData is the root for
 * the database, backups, logs and installer cache, and the application itself goes under a fixed
 * drive root. Version is read from this assembly, so it changes with each build of the installer.
 */
namespace Pelnoro.Installer;

using Pelnoro.Shared.Installazione;

internal static class InstallerConstants
{
    public const string ProductName = "Pelnoro";
    public const string Publisher = "Pelnoro";
    public const string AppExecutable = "Pelnoro.Windows.exe";
    public const string AppFirebirdUser = "PELNORO_WINDOWS_APP";
    public const int DefaultFirebirdPort = 3050;
    public const string RealDatabaseBaseAlias = "pelnoro";
    public const string DemoDatabaseBaseAlias = "pelnoro_demo";
    public const string UninstallRegistryPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Pelnoro";
    public const string PortalBaseUrl = "https://www.vendor-portal.example";
    public const string CloudAppBaseUrl = "https://app.vendor-portal.example";
    public const string InstallRoot = @"C:\Pelnoro";
    /// <summary>
    /// The legacy layout put the executable directly in the fixed root. The current layout uses the
    /// App subfolder from GetAppDirectory, for example C:\Pelnoro\App.
    /// </summary>
    public const string LegacyAppDirectory = InstallRoot;

    public static Version Version => typeof(InstallerConstants).Assembly.GetName().Version!;
    public static string InstallerVersion => Version.ToString(3);
    public static string PreviousInstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ProductName);
    public static string GetAppDirectory(string installRoot) => Path.Combine(installRoot, "App");

    public static string ProgramDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Pelnoro");

    public static string DatabaseDirectory => Path.Combine(ProgramDataRoot, "Database");
    public static string BackupDirectory => Path.Combine(ProgramDataRoot, "Backups");
    public static string LogDirectory => Path.Combine(ProgramDataRoot, "Logs");
    /// <summary>
    /// This is the same folder that holds the installation lock file and the staging folders.
    /// </summary>
    public static string InstallerCacheDirectory => Path.Combine(ProgramDataRoot, "Installer");
    public static string CachedInstallerPath => WindowsDatabaseBackup.GetInstallerPath(false);
}
