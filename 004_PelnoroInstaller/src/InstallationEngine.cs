/*
 * Runs the privileged part of setup. ExecuteAsync holds an exclusive lock file for the whole run
 * and routes the request to uninstall, update, repair or first install. Install and repair share
 * one path: it checks the system, unpacks WebView2 and the application through a per-request
 * staging folder, and sets up Firebird and the databases for server installs. That path then
 * registers with Windows and commits the deployment only as its last step. Updates either hand
 * file replacement to ApplicationFileUpdate with a deferred database upgrade or, for the legacy
 * layout, only upgrade the database and the registration. Failed checks throw exceptions with
 * Italian messages for the user.
 */
namespace Pelnoro.Installer;

using Pelnoro.Installer.Services;
using Pelnoro.Shared.Installazione;
using System.IO;

/// <summary>
/// Esegue installazione, ripristino e disinstallazione dopo la UAC.
/// </summary>
internal sealed class InstallationEngine(InstallerLog log)
{
    private readonly InstallerLog log = log;
    private readonly PayloadService payload = new(log.Write);
    private readonly ProcessRunner processRunner = new(log);

    public async Task<InstallerResult> ExecuteAsync(
        InstallerRequest request,
        CancellationToken cancellationToken = default)
    {
        using FileStream installationLock = AcquireInstallationLock();
        // Any action other than the three named ones, Install included, falls through to a fresh
        // install.
        return request.Action switch
        {
            InstallerAction.Uninstall => await UninstallAsync(request, cancellationToken),
            InstallerAction.Update => await UpdateApplicationAsync(request, cancellationToken),
            InstallerAction.Repair => await InstallOrRepairAsync(request, isRepair: true, cancellationToken),
            _ => await InstallOrRepairAsync(request, isRepair: false, cancellationToken),
        };
    }

    private async Task<InstallerResult> UpdateApplicationAsync(
        InstallerRequest request,
        CancellationToken cancellationToken)
    {
        EnsureSupportedSystem();
        InstallationMode? registeredMode = InstallationRegistry.GetUpdateMode(request.UpdateLegacy);
        // If the registry records a role, the request must carry the same one. With no recorded
        // role, the requested one is used.
        if (registeredMode is not null && registeredMode.Value != request.Mode)
        {
            throw new InvalidOperationException(
                "Il ruolo della postazione è cambiato. Riapri l’aggiornamento.");
        }

        InstallationMode mode = registeredMode ?? request.Mode;
        // Rejects a raw number that is not a declared InstallationMode value, whichever source it
        // came from.
        if (!Enum.IsDefined(mode))
        {
            throw new InvalidOperationException("Il ruolo della postazione non è valido.");
        }

        string installRoot = InstallationRegistry.GetInstallRoot();
        WindowsIntegrationService integration = new(log, installRoot);
        // The upgrade is built as a delegate, so the file update code decides when it runs. It
        // stays null for client roles, so they run no database upgrade.
        Func<CancellationToken, Task>? databaseUpgrade = null;
        if (mode == InstallationMode.ServerAndClient)
        {
            DatabaseProvisioner provisioner = new(log, processRunner);
            // The registered server is reused only for a non-legacy update whose registry already
            // says ServerAndClient. A legacy update, or a role taken from the request, passes
            // false.
            bool useRegisteredServer =
                !request.UpdateLegacy && registeredMode == InstallationMode.ServerAndClient;
            databaseUpgrade = token => provisioner.UpgradeExistingServerDatabaseAsync(
                useRegisteredServer,
                request.UpdateDatabaseTarget,
                token);
        }

        // This callback records the update with false. The legacy branch below records true once
        // its work is done.
        Action registerIncomplete = () => integration.RegisterUpdate(mode, false);
        string appDirectory = request.UpdateLegacy
            ? InstallerConstants.LegacyAppDirectory
            : InstallerConstants.GetAppDirectory(installRoot);
        // The legacy layout, with the app directly in the fixed root, replaces no files here.
        // After the not-running, newer-version and embedded-package checks, only the database
        // upgrade and a completed registration run.
        if (request.UpdateLegacy)
        {
            ApplicationDeployment.EnsureApplicationNotRunning();
            ApplicationDeployment.EnsureNewerVersion(appDirectory);
            PayloadService.VerifyEmbeddedPackage();
            if (databaseUpgrade is not null)
            {
                await databaseUpgrade(cancellationToken);
            }

            integration.RegisterUpdate(mode, true);
            return new InstallerResult(
                Succeeded: true,
                Message: "Configurazione dell’aggiornamento completata.");
        }

        // The normal path passes the directories and both callbacks to ApplicationFileUpdate and
        // returns its result unchanged.
        return await ApplicationFileUpdate.ExecuteAsync(
            appDirectory,
            InstallerConstants.InstallerCacheDirectory,
            log.Write,
            registerIncomplete,
            databaseUpgrade,
            cancellationToken);
    }

    private async Task<InstallerResult> InstallOrRepairAsync(
        InstallerRequest request,
        bool isRepair,
        CancellationToken cancellationToken)
    {
        // These checks run before the staging folder exists, so a rejection here leaves no staging
        // directory behind.
        EnsureSupportedSystem();
        EnsureNotDowngrade();
        EnsureDiskSpace(request);
        ValidatePayload();

        // Repair reuses the root recorded in the registry. A fresh install always uses the fixed
        // InstallRoot.
        string installRoot = isRepair
            ? InstallationRegistry.GetInstallRoot()
            : InstallerConstants.InstallRoot;
        // The folder is named after RequestId. Any leftover from a run with the same id is deleted
        // before it is recreated.
        string stagingDirectory = Path.Combine(
            InstallerConstants.ProgramDataRoot,
            "Installer",
            $"Staging-{request.RequestId}");
        PayloadService.TryDeleteDirectory(stagingDirectory);
        Directory.CreateDirectory(stagingDirectory);

        try
        {
            ValidateOnlineAuthorization(request);
            log.Write(isRepair
                ? "Avvio ripristino Pelnoro."
                : "Avvio installazione Pelnoro.");

            // A fresh client install must supply the package made on the server. The package is
            // Base64-decoded and passed through Unprotect before anything is installed. The result
            // is discarded, so this step only checks the package.
            if (!isRepair &&
                request.Mode == InstallationMode.Client)
            {
                if (string.IsNullOrWhiteSpace(request.ClientConfigurationPackage))
                {
                    throw new InvalidOperationException(
                        "Seleziona il file di configurazione creato sul server Pelnoro.");
                }

                byte[] encryptedPackage = Convert.FromBase64String(
                    request.ClientConfigurationPackage);
                _ = ClientConfigurationPackage.Unprotect(encryptedPackage);
                log.Write("File di configurazione client verificato.");
            }

            WebView2SetupService webView2Setup = new(log, payload, processRunner);
            await webView2Setup.EnsureInstalledAsync(stagingDirectory);

            using ApplicationDeployment deployment = ApplicationDeployment.Install(
                log,
                payload,
                stagingDirectory,
                installRoot);

            // secrets stays null outside ServerAndClient, which later skips writing the client
            // package. For server installs, port is replaced by the value from the server
            // configuration.
            ServerSecrets? secrets = null;
            int port = InstallerConstants.DefaultFirebirdPort;
            if (request.Mode == InstallationMode.ServerAndClient)
            {
                FirebirdSetupService firebirdSetup = new(log, processRunner);
                secrets = await firebirdSetup.EnsureConfiguredAsync(
                    request.FirebirdServiceName,
                    request.FirebirdAdministratorPassword,
                    cancellationToken);
                (port, _) = FirebirdSetupService.LoadServerConfiguration();

                // On a fresh install, the license id and token from online activation are copied
                // into a new record via with and saved together with the port. Repair leaves the
                // stored secrets as they are.
                if (!isRepair)
                {
                    secrets = secrets with
                    {
                        LicenseInstallationId = request.LicenseInstallationId,
                        LicenseInstallationToken = request.LicenseInstallationToken,
                    };
                    FirebirdSetupService.UpdateServerSecrets(secrets, port);
                }

                // Provisioning runs only on a fresh install: it either restores the migration
                // backup checked in ValidateOnlineAuthorization or creates new databases. Repair
                // never reaches it.
                if (!isRepair)
                {
                    DatabaseProvisioner databaseProvisioner = new(log, processRunner);
                    if (request.DataSource == InstallationDataSource.MigratedBackup)
                    {
                        await databaseProvisioner.ProvisionMigratedAsync(
                            port,
                            secrets,
                            request.MigrationBackupPath,
                            request.MigrationBackupSha256,
                            request.AdministratorUserName,
                            request.AdministratorPassword,
                            cancellationToken);
                    }
                    else
                    {
                        await databaseProvisioner.ProvisionAsync(
                            port,
                            secrets,
                            request.AdministratorUserName,
                            request.AdministratorPassword,
                            cancellationToken);
                    }
                }
            }

            WindowsIntegrationService windowsIntegration = new(log, installRoot);
            windowsIntegration.Register(request.Mode);

            string? clientConfigurationPath = null;
            // Only server installs have secrets, so only they write the encrypted client package,
            // built from this machine's name and the Firebird port. A server repair writes it
            // again.
            if (secrets is not null)
            {
                clientConfigurationPath = ClientConfigurationPackage.WriteServerPackage(
                    Environment.MachineName,
                    port,
                    secrets);
                log.Write(
                    "File cifrato per le postazioni client creato nei Documenti pubblici.");
            }

            // Commit is reached only after every earlier step has succeeded. If anything throws,
            // the using declaration disposes the deployment without a commit.
            deployment.Commit();
            log.Write(isRepair ? "Ripristino completato." : "Installazione completata.");
            // Repair gets its own message. Otherwise the text depends on the role: a server
            // install also mentions the client package, and a client install gets the last text.
            string message = isRepair
                ? "Pelnoro è stato ripristinato correttamente. " +
                  "Database e configurazioni sono rimasti invariati."
                : request.Mode == InstallationMode.ServerAndClient
                    ? "Pelnoro è stato collegato all'istanza Firebird esistente e i database " +
                      "sono stati preparati correttamente. Il file cifrato per installare " +
                      "le postazioni client è stato creato nei Documenti pubblici."
                : "Pelnoro è stato installato e collegato al server Firebird dello studio.";
            return new InstallerResult(true, message, clientConfigurationPath);
        }
        finally
        {
            // This runs on success and on failure alike. The migration backup is deleted even when
            // provisioning failed, so a retry needs the backup supplied again.
            PayloadService.TryDeleteDirectory(stagingDirectory);
            TryDeleteMigrationBackup(request.MigrationBackupPath);
        }
    }

    private static void ValidateOnlineAuthorization(InstallerRequest request)
    {
        // Only a fresh ServerAndClient install is checked. Repair, update, client installs and
        // uninstall return at once.
        if (request.Action != InstallerAction.Install ||
            request.Mode != InstallationMode.ServerAndClient)
        {
            return;
        }

        // Activation must have produced an installation id that parses as a GUID and a non-blank
        // token.
        if (!Guid.TryParse(request.LicenseInstallationId, out _) ||
            string.IsNullOrWhiteSpace(request.LicenseInstallationToken))
        {
            throw new InvalidOperationException(
                "Completa l'attivazione online prima di installare il server Pelnoro.");
        }

        if (request.DataSource != InstallationDataSource.MigratedBackup)
        {
            return;
        }

        string fullPath = Path.GetFullPath(request.MigrationBackupPath);
        // The trailing separator stops a sibling directory whose name merely starts with
        // PelnoroInstaller from passing the prefix test.
        string privateDirectory = Path.GetFullPath(Path.Combine(
            Path.GetTempPath(),
            "PelnoroInstaller")) + Path.DirectorySeparatorChar;
        // The backup must lie inside the private temp folder, must exist, and must come with a
        // digest of exactly 64 hex characters, the length of a SHA-256 value written in hex. Only
        // the format of the digest is tested here, not its match with the file.
        if (!fullPath.StartsWith(privateDirectory, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(fullPath) ||
            request.MigrationBackupSha256.Length != 64 ||
            request.MigrationBackupSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidOperationException("Backup di migrazione non valido.");
        }
    }

    private static void TryDeleteMigrationBackup(string path)
    {
        // This is best effort: blank paths and paths outside the private temp folder are ignored.
        // Every exception is swallowed, so this cleanup inside a finally block cannot replace the
        // install's own exception.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            string fullPath = Path.GetFullPath(path);
            string privateDirectory = Path.GetFullPath(Path.Combine(
                Path.GetTempPath(),
                "PelnoroInstaller")) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(privateDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string? directory = Path.GetDirectoryName(fullPath);
            File.Delete(fullPath);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                // The non-recursive delete removes the parent folder only if it is now empty.
                // Otherwise it throws, and the catch ignores the error.
                Directory.Delete(directory, false);
            }
        }
        catch
        {
        }
    }

    private Task<InstallerResult> UninstallAsync(
        InstallerRequest request,
        CancellationToken cancellationToken)
    {
        // The token is not used. The work is synchronous, and the result is wrapped in a completed
        // task.
        _ = cancellationToken;
        log.Write("Avvio disinstallazione Pelnoro.");
        WindowsIntegrationService windowsIntegration = new(
            log,
            InstallationRegistry.GetInstallRoot());
        // Files are removed before the Windows registration is removed. The returned message tells
        // the user that data under ProgramDataRoot and the Firebird service were kept.
        windowsIntegration.RemoveApplicationFiles();
        windowsIntegration.Unregister();
        return Task.FromResult(new InstallerResult(
            Succeeded: true,
            Message:
                "Pelnoro è stato disinstallato. Database, backup e log sono stati " +
                $"conservati in {InstallerConstants.ProgramDataRoot}. " +
                "Il servizio Firebird esistente non è stato modificato.",
            RestartRequired: false));
    }

    private void ValidatePayload()
    {
        // The app archive, the WebView2 bootstrapper and the manifest must all be embedded. Every
        // missing name is listed in a single error.
        string[] requiredResources =
        [
            "Pelnoro.Windows.zip",
            "MicrosoftEdgeWebview2Setup.exe",
            "PayloadManifest.json",
        ];
        string[] missing = requiredResources
            .Where(file => !payload.HasResource(file))
            .ToArray();

        if (missing.Length > 0)
        {
            throw new InvalidOperationException(
                "Installer di sviluppo privo dei payload: " +
                string.Join(", ", missing) +
                ". Esegui Pelnoro.Installer\\Build-Installer.ps1.");
        }

    }

    private static void EnsureSupportedSystem()
    {
        // Build 17763 is Windows 10 version 1809, which matches the message.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            throw new PlatformNotSupportedException(
                "Pelnoro richiede Windows 10 versione 1809 o successiva oppure Windows 11.");
        }

        if (!Environment.Is64BitOperatingSystem)
        {
            throw new PlatformNotSupportedException(
                "Pelnoro richiede Windows a 64 bit.");
        }
    }

    private static void EnsureNotDowngrade()
    {
        Version? installed = InstallationRegistry.GetInstalledVersion();
        Version installerVersion = InstallerConstants.Version;
        // Only a strictly newer installed version blocks. The same version passes, and so does a
        // missing registry version.
        if (installed is not null &&
            WindowsRelease.NormalizeVersion(installed) >
            WindowsRelease.NormalizeVersion(installerVersion))
        {
            throw new InvalidOperationException(
                $"È già installata una versione più recente di Pelnoro ({installed}). " +
                "Il downgrade è stato bloccato.");
        }
    }

    private static FileStream AcquireInstallationLock()
    {
        Directory.CreateDirectory(InstallerConstants.InstallerCacheDirectory);
        string path = Path.Combine(
            InstallerConstants.InstallerCacheDirectory,
            "installation.lock");
        try
        {
            // With FileShare.None, the open fails with IOException while another process holds the
            // file, and that failure becomes the "already running" error. The file stays on disk;
            // only the open handle acts as the lock.
            return new FileStream(
                path,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                "Un'altra installazione di Pelnoro è già in corso.",
                ex);
        }
    }

    private static void EnsureDiskSpace(InstallerRequest request)
    {
        // Space is checked on the drive that holds the ProgramData database folder, not on the
        // drive of the install root.
        string root = Path.GetPathRoot(InstallerConstants.DatabaseDirectory)
            ?? throw new InvalidOperationException("Unità di installazione non disponibile.");
        DriveInfo drive = new(root);
        long reserveDuringMigration = 0;
        if (request.DataSource == InstallationDataSource.MigratedBackup &&
            File.Exists(request.MigrationBackupPath))
        {
            long backupLength = new FileInfo(request.MigrationBackupPath).Length;
            // During a migration, four times the backup size is reserved, but never less than 1
            // GiB. Checked multiplication throws OverflowException instead of wrapping.
            reserveDuringMigration = Math.Max(1_073_741_824L, checked(backupLength * 4));
        }

        // The base requirement is 786,432,000 bytes (750 MiB). Example: with a 100 MiB backup,
        // four times that is 400 MiB, which is under 1 GiB, so 1 GiB is reserved. The total is
        // 1,860,173,824 bytes, reported as 1,774 MB.
        long requiredBytes = checked(786_432_000L + reserveDuringMigration);
        if (drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException(
                $"Spazio libero insufficiente sull'unità {root}. " +
                $"Sono necessari almeno {Math.Ceiling(requiredBytes / 1024d / 1024d):N0} MB.");
        }
    }
}
