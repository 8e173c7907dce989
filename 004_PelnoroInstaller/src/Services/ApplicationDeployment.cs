/*
 * Installs the application folder by extracting the embedded zip into a staging folder, moving any
 * existing application folder aside to a uniquely named rollback folder inside the install root,
 * and then moving the staged folder into place. The returned instance records which of those moves
 * finished, so Rollback undoes exactly those and nothing more. Commit makes the install final and
 * deletes the rollback copy, and Dispose rolls back unless Commit ran first. Static checks stop
 * the process when the application is running, when the target folder holds unrelated files or is
 * a reparse point, or when the installed version is not older than the installer's.
 */
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Pelnoro.Shared.Installazione;

namespace Pelnoro.Installer.Services;

internal sealed class ApplicationDeployment : IDisposable
{
    private readonly InstallerLog log;
    private readonly string applicationDirectory;
    private readonly string rollbackDirectory;
    /// <summary>
    /// Set only after the old folder has actually been moved to rollbackDirectory, so Rollback
    /// never tries to restore a folder that was never moved.
    /// </summary>
    private bool previousVersionMoved;
    private bool stagedVersionInstalled;
    /// <summary>
    /// Once true, both Rollback and Dispose do nothing, so a committed install can no longer be
    /// undone.
    /// </summary>
    private bool committed;

    private ApplicationDeployment(InstallerLog log, string applicationDirectory, string rollbackDirectory)
    {
        this.log = log;
        this.applicationDirectory = applicationDirectory;
        this.rollbackDirectory = rollbackDirectory;
    }

    public static ApplicationDeployment Install(InstallerLog log, PayloadService payload,
        string stagingDirectory, string installRoot)
    {
        // Checked before extracting, so no folder is touched while a running instance may still
        // hold files open.
        EnsureApplicationNotRunning();
        var applicationStaging = Path.Combine(stagingDirectory, "App");
        payload.ExtractZipResource("Pelnoro.Windows.zip", applicationStaging);
        if (!File.Exists(Path.Combine(applicationStaging, "Pelnoro.Windows.exe")))
        {
            throw new InvalidDataException("Il payload non contiene Pelnoro.Windows.exe.");
        }

        var applicationDirectory = InstallerConstants.GetAppDirectory(installRoot);
        // Validation runs before anything is moved, so an unrecognised or linked folder fails with
        // nothing left to undo.
        ValidateApplicationPath(installRoot, applicationDirectory);
        Directory.CreateDirectory(installRoot);
        // The "N" format gives 32 hex digits with no dashes, so each attempt gets a fresh name and
        // never collides with a leftover rollback folder.
        var rollbackDirectory = Path.Combine(installRoot, $"App.rollback-{Guid.NewGuid():N}");
        var deployment = new ApplicationDeployment(log, applicationDirectory, rollbackDirectory);
        try
        {
            if (Directory.Exists(applicationDirectory))
            {
                Directory.Move(applicationDirectory, rollbackDirectory);
                deployment.previousVersionMoved = true;
            }

            // Directory.Move throws IOException when source and target are on different volumes.
            Directory.Move(applicationStaging, applicationDirectory);
            deployment.stagedVersionInstalled = true;
            log.Write("File dell'applicazione installati.");
            return deployment;
        }
        catch
        {
            // The flags show how far the install got. For example, if the move of the staged
            // folder fails after the old folder was moved aside, only previousVersionMoved is
            // true, so Rollback only moves the old folder back.
            deployment.Rollback();
            throw;
        }
    }

    public void Commit()
    {
        committed = true;
        if (previousVersionMoved)
        {
            // A rollback folder exists only when an earlier version was moved aside.
            PayloadService.TryDeleteDirectory(rollbackDirectory);
        }
    }

    public void Rollback()
    {
        if (committed)
        {
            return;
        }
        if (stagedVersionInstalled)
        {
            // The new version is removed first so the application path is free for the move back.
            PayloadService.TryDeleteDirectory(applicationDirectory);
            stagedVersionInstalled = false;
        }
        // The existence check skips the restore when the rollback folder has already disappeared.
        if (previousVersionMoved && Directory.Exists(rollbackDirectory))
        {
            Directory.Move(rollbackDirectory, applicationDirectory);
            previousVersionMoved = false;
            log.Write("Versione precedente dell'applicazione ripristinata.");
        }
    }

    internal static void ValidateApplicationPath(string installRoot, string applicationDirectory)
    {
        ValidateDirectory(installRoot);
        ValidateDirectory(applicationDirectory);
        // Throws only when the folder exists, has neither the exe nor its dll, and is not empty.
        // An empty folder, or one holding only the dll, passes.
        if (Directory.Exists(applicationDirectory)
            && !File.Exists(Path.Combine(applicationDirectory, "Pelnoro.Windows.exe"))
            && !File.Exists(Path.Combine(applicationDirectory,
                Path.ChangeExtension("Pelnoro.Windows.exe", ".dll")))
            && Directory.EnumerateFileSystemEntries(applicationDirectory).Any())
        {
            throw new IOException("La cartella '" + applicationDirectory
                + "' contiene file e non è riconosciuta come installazione di Pelnoro.");
        }
    }

    private static void ValidateDirectory(string path)
    {
        // Passes only when the Directory bit is set and ReparsePoint is clear, so a file, a
        // junction or a symbolic link fails. A missing path is accepted, because Install creates
        // it later.
        try
        {
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                != FileAttributes.Directory)
                {
                    throw new IOException("Cartella di installazione non valida: '" + path + "'.");
                }
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
        }
    }

    public void Dispose()
    {
        // Using the deployment in a using block without calling Commit therefore undoes the
        // install.
        if (!committed)
        {
            Rollback();
        }
    }

    public static void EnsureNewerVersion(string directory)
    {
        var applicationPath = Path.Combine(directory, "Pelnoro.Windows.exe");
        var assemblyPath = Path.ChangeExtension(applicationPath, ".dll");
        if (!File.Exists(applicationPath) || !File.Exists(assemblyPath))
        {
            throw new InvalidOperationException("Installazione di Pelnoro da aggiornare non trovata.");
        }
        // Equal versions are rejected along with older ones, so the same version cannot be
        // installed over itself.
        var installed = WindowsRelease.NormalizeVersion(
            AssemblyName.GetAssemblyName(assemblyPath).Version);
        if (installed >= WindowsRelease.NormalizeVersion(InstallerConstants.Version))
        {
            throw new InvalidOperationException($"Pelnoro {installed} è già installato. Usa un installer più recente.");
        }
    }

    public static void EnsureApplicationNotRunning()
    {
        // GetProcessesByName expects the name without ".exe".
        var processName = Path.GetFileNameWithoutExtension("Pelnoro.Windows.exe");
        var processes = Process.GetProcessesByName(processName);
        try
        {
            if (processes.Length > 0)
            {
                throw new InvalidOperationException(
                    "Pelnoro è in esecuzione. Chiudilo su questo computer e riprova.");
            }
        }
        finally
        {
            // Every Process object is disposed, whether or not the exception above is thrown.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }
}
