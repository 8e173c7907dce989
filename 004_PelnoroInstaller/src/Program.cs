/*
 * Entry point, which dispatches on the command line. Three switches run headless work and return
 * exit codes: package verification gives 0 or 3, the elevated worker runs with exactly one
 * argument, and a database backup needs an N-format GUID or returns 2. Any other arguments open
 * the wizard. The wizard is given an action chosen from explicit switches or from whichever
 * executables already exist, plus a flag telling whether the legacy layout should be updated.
 */
namespace Pelnoro.Installer;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Every exception from verification is mapped to exit code 3.
        if (args.Length == 1 &&
            args[0].Equals("--verify-package", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                Pelnoro.Installer.Services.PayloadService.VerifyEmbeddedPackage();
                return 0;
            }
            catch
            {
                return 3;
            }
        }

        if (args.Length == 2 &&
            args[0].Equals("--worker", StringComparison.OrdinalIgnoreCase))
        {
            return ElevatedWorker.Run(args[1]);
        }

        // This switch is matched even with the wrong number of arguments, and then returns 2. The
        // worker switch with a wrong count falls through to the wizard instead.
        if (args.Length > 0 &&
            args[0].Equals("--backup-database", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length != 2 ||
                !Guid.TryParseExact(args[1], "N", out Guid operationId))
            {
                return 2;
            }

            return DatabaseBackupWorker.RunAsync(operationId).GetAwaiter().GetResult();
        }

        ApplicationConfiguration.Initialize();
        bool updateLegacy = args.Contains("--update-legacy", StringComparer.OrdinalIgnoreCase);
        bool isUpdate = updateLegacy || args.Contains("--update", StringComparer.OrdinalIgnoreCase);
        string installRoot = Pelnoro.Installer.Services.InstallationRegistry.GetInstallRoot();
        bool hasRegisteredInstallation = File.Exists(Path.Combine(
            InstallerConstants.GetAppDirectory(installRoot),
            InstallerConstants.AppExecutable));
        bool hasLegacyInstallation = File.Exists(Path.Combine(
            InstallerConstants.LegacyAppDirectory,
            InstallerConstants.AppExecutable));
        // Precedence is --uninstall, then --repair, then update: requested explicitly or implied
        // by an existing executable in either layout. Only a machine with neither executable gets
        // a fresh install.
        InstallerAction action = args.Any(value =>
            value.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                ? InstallerAction.Uninstall
                : args.Any(value => value.Equals("--repair", StringComparison.OrdinalIgnoreCase))
                    ? InstallerAction.Repair
                    : isUpdate || hasRegisteredInstallation || hasLegacyInstallation
                        ? InstallerAction.Update
                        : InstallerAction.Install;

        // The legacy flag is set by --update-legacy, or detected when there is no update switch
        // and no App-layout executable but the root holds the executable. Example: with only
        // C:\Pelnoro\Pelnoro.Windows.exe present and no switches, the action is Update with the
        // legacy flag true.
        Application.Run(new WizardForm(action, installRoot, updateLegacy
            || (!isUpdate && !hasRegisteredInstallation && hasLegacyInstallation)));
        return 0;
    }
}
