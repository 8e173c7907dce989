using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;
using Pelnoro.Shared.Installazione;

namespace Pelnoro.Installer.Services;

/// <summary>
/// The installation as Windows sees it: the Uninstall entry (read back by InstallationRegistry),
/// the Start-menu and desktop shortcuts, and the copy of the setup in the installer cache that
/// the entry and the app's database backup start.
/// </summary>
internal sealed class WindowsIntegrationService(InstallerLog log, string installRoot)
{
    private const string ShortcutName = InstallerConstants.ProductName + ".lnk";

    private string ApplicationPath => Path.Combine(InstallerConstants.GetAppDirectory(installRoot), InstallerConstants.AppExecutable);

    public void Register(InstallationMode mode)
    {
        string installerHash = CacheInstaller(InstallerConstants.CachedInstallerPath);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallerConstants.UninstallRegistryPath))
        {
            key.SetValue("DisplayName", InstallerConstants.ProductName);
            key.SetValue(InstallationRegistry.VersionValue, InstallerConstants.InstallerVersion);
            key.SetValue("Publisher", InstallerConstants.Publisher);
            key.SetValue(InstallationRegistry.InstallLocationValue, installRoot);
            key.SetValue("DisplayIcon", ApplicationPath);
            key.SetValue("UninstallString", $"\"{InstallerConstants.CachedInstallerPath}\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue(InstallationRegistry.ModeValue, mode.ToString());
            key.SetValue(WindowsDatabaseBackup.InstallerHashRegistryValue, installerHash);
        }

        foreach (string shortcut in ShortcutPaths)
        {
            CreateShortcut(shortcut);
        }

        log.Write("Pelnoro registrato in Windows.");
    }

    /// <summary>
    /// An update of the current layout refreshes the whole registration. A legacy one (the app
    /// directly in C:\Pelnoro) records its role, version and cached setup under the legacy key.
    /// </summary>
    public void RegisterUpdate(InstallationMode mode, bool legacy)
    {
        if (!legacy)
        {
            Register(mode);
            return;
        }

        string installerHash = CacheInstaller(WindowsDatabaseBackup.GetInstallerPath(true));
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(WindowsDatabaseBackup.LegacyInstallerRegistryPath);
        key.SetValue(InstallationRegistry.VersionValue, InstallerConstants.InstallerVersion);
        key.SetValue(InstallationRegistry.ModeValue, mode.ToString());
        key.SetValue(WindowsDatabaseBackup.InstallerHashRegistryValue, installerHash);
        log.Write("Aggiornamento registrato in Windows.");
    }

    /// <summary>
    /// Removes the shortcuts and the App folder. Throws when the folder can't be removed, so the
    /// registration stays and the uninstall can be run again.
    /// </summary>
    public void RemoveApplicationFiles()
    {
        foreach (string shortcut in ShortcutPaths.Where(File.Exists))
        {
            File.Delete(shortcut);
        }

        string applicationDirectory = InstallerConstants.GetAppDirectory(installRoot);
        ApplicationDeployment.ValidateApplicationPath(installRoot, applicationDirectory);
        if (Directory.Exists(applicationDirectory))
        {
            Directory.Delete(applicationDirectory, true);
        }

        if (Directory.Exists(installRoot) && !Directory.EnumerateFileSystemEntries(installRoot).Any())
        {
            Directory.Delete(installRoot);
        }

        log.Write("File dell'applicazione rimossi.");
    }

    public void Unregister()
    {
        Registry.LocalMachine.DeleteSubKeyTree(InstallerConstants.UninstallRegistryPath, false);
        log.Write("Registrazione di Pelnoro rimossa da Windows.");
    }

    private static IEnumerable<string> ShortcutPaths =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortcutName),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ShortcutName)
    ];

    /// <summary>
    /// Copies the running setup to the cache (unless it runs from there) and returns the copy's
    /// SHA-256, which the app checks before starting it elevated.
    /// </summary>
    private static string CacheInstaller(string cachedPath)
    {
        string current = Path.GetFullPath(ElevationService.SetupExecutablePath);
        Directory.CreateDirectory(Path.GetDirectoryName(cachedPath)!);
        if (!FirebirdSetupService.PathsEqual(current, cachedPath))
        {
            File.Copy(current, cachedPath, true);
        }

        using FileStream cached = File.OpenRead(cachedPath);
        return Convert.ToHexString(SHA256.HashData(cached));
    }

    private void CreateShortcut(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host non disponibile: collegamenti non creati.");
        object shell = Activator.CreateInstance(shellType)!;
        object shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [path])!;
        Type shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [ApplicationPath]);
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut,
            [Path.GetDirectoryName(ApplicationPath)!]);
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, [InstallerConstants.ProductName]);
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }
}
