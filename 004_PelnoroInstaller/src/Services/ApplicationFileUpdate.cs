/*
 * Updates an existing installation in place, file by file, while holding an exclusive lock file in
 * the application folder. The payload is extracted to a staging folder used only for this update,
 * each file about to be overwritten is copied into a Rollback subfolder, and each file is replaced
 * through a temporary copy followed by a move. Every change is recorded in order, and on any
 * failure the list is walked backwards to delete added files and restore the backups. If every
 * undo step succeeds, the original error is rethrown and staging is deleted; otherwise staging and
 * its backups are kept and an AggregateException names their location.
 */
using System.IO;

namespace Pelnoro.Installer.Services;

internal static class ApplicationFileUpdate
{
    public static async Task<InstallerResult> ExecuteAsync(string applicationDirectory,
        string stagingRoot, Action<string> log, Action? register = null,
        Func<CancellationToken, Task>? beforeReplacingFiles = null,
        CancellationToken cancellationToken = default)
    {
        ApplicationDeployment.EnsureApplicationNotRunning();
        EnsureDirectory(applicationDirectory, false);
        var lockPath = Path.Combine(applicationDirectory, ".pelnoro-update.lock");
        // The result is ignored. The call throws when the lock path is a directory or a reparse
        // point, so the lock is never opened through a link.
        IsRegularFile(lockPath);
        // FileShare.None makes a second concurrent update fail on open. The lock is held through
        // the copy and the rollback, and the lock file is left in place afterwards.
        using (var updateLock = new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None))
        {
            // The version is checked inside the lock so another update cannot change it between
            // this check and the copy.
            ApplicationDeployment.EnsureNewerVersion(applicationDirectory);
            var staging = Path.Combine(stagingRoot, $"Update-{Guid.NewGuid():N}");
            var app = Path.Combine(staging, "App");
            var rollback = Path.Combine(staging, "Rollback");
            var changes = new List<FileChange>();
            var keepBackup = false;
            try
            {
                var payload = new PayloadService(log);
                payload.ExtractZipResource("Pelnoro.Windows.zip", app);
                if (!File.Exists(Path.Combine(app, "Pelnoro.Windows.exe")))
                {
                    throw new InvalidDataException("Il payload non contiene Pelnoro.Windows.exe.");
                }
                // Checked again here and after the callback, because extraction and the callback
                // both take time, and the application may have started meanwhile.
                ApplicationDeployment.EnsureApplicationNotRunning();
                if (beforeReplacingFiles is not null)
                {
                    await beforeReplacingFiles(cancellationToken);
                    ApplicationDeployment.EnsureApplicationNotRunning();
                }
                cancellationToken.ThrowIfCancellationRequested();
                log("Aggiornamento dei file dell'applicazione.");
                var versionAssembly = Path.ChangeExtension("Pelnoro.Windows.exe", ".dll");
                // OrderBy on a bool sorts false before true, so the version dll is copied last,
                // and OrderBy is stable, so the other files keep their enumeration order. Until
                // that final copy, the dll read by EnsureNewerVersion still carries the old
                // version.
                foreach (var source in Directory.EnumerateFiles(app, "*", SearchOption.AllDirectories)
                    .OrderBy(source => Path.GetRelativePath(app, source).Equals(versionAssembly,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    var relative = Path.GetRelativePath(app, source);
                    // Creates any missing intermediate folders and throws when one of them is a
                    // file or a reparse point.
                    var destination = GetDestination(applicationDirectory, relative);
                    var wasPresent = IsRegularFile(destination);
                    // An existing appsettings.json is left untouched. It is written only when
                    // missing, and it then counts as a new file that rollback deletes.
                    if (wasPresent && relative.Equals("appsettings.json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string? backup = null;
                    if (wasPresent)
                    {
                        backup = Path.Combine(rollback, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                        // Copies without overwrite. This is safe because the Rollback folder sits
                        // under a staging path that is new for this update.
                        File.Copy(destination, backup);
                    }
                    ReplaceFile(source, destination);
                    // A change is recorded only after its replacement succeeds. A null Backup
                    // marks a newly added file that rollback deletes.
                    changes.Add(new FileChange(destination, backup));
                }
                // register runs only after every file is in place, and if it throws, the catch
                // below undoes the file changes.
                register?.Invoke();
                return new InstallerResult(true,
                    "Pelnoro è stato aggiornato alla versione " + InstallerConstants.InstallerVersion + ".");
            }
            catch (Exception installationError)
            {
                var rollbackErrors = new List<Exception>();
                // Changes are undone in reverse order, and each failure is collected so the
                // remaining files are still attempted.
                for (var index = changes.Count - 1; index >= 0; index--)
                {
                    var change = changes[index];
                    try
                    {
                        // Throws if the destination has since become a directory or link, and that
                        // error is collected like any other rollback failure.
                        IsRegularFile(change.Destination);
                        if (change.Backup is null)
                        {
                            File.Delete(change.Destination);
                        }
                        else
                        {
                            ReplaceFile(change.Backup, change.Destination);
                        }
                    }
                    catch (Exception rollbackError)
                    {
                        rollbackErrors.Add(rollbackError);
                    }
                }
                if (rollbackErrors.Count > 0)
                {
                    keepBackup = true;
                    // The original installation error is placed first, ahead of the rollback
                    // errors.
                    rollbackErrors.Insert(0, installationError);
                    throw new AggregateException(
                        "Impossibile ripristinare tutti i file. Copia di recupero in '" + rollback + "'.",
                        rollbackErrors);
                }
                throw;
            }
            finally
            {
                if (!keepBackup)
                {
                    PayloadService.TryDeleteDirectory(staging);
                }
            }
        }
    }

    private static void ReplaceFile(string source, string destination)
    {
        // The temporary file sits in the destination's folder, so the move below is a rename
        // within one volume, and the GUID keeps it from clashing with any real file.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".pelnoro-{Guid.NewGuid():N}.tmp");
        try
        {
            File.Copy(source, temporary);
            // Passing true lets the move replace an existing destination.
            File.Move(temporary, destination, true);
        }
        finally
        {
            // Removes a leftover temporary file when the copy was partial or the move failed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private sealed record FileChange(string Destination, string? Backup);

    private static string GetDestination(string root, string relative)
    {
        // For example, "runtimes\win\a.dll" creates or checks root\runtimes and then
        // root\runtimes\win, and returns root\runtimes\win\a.dll.
        var parts = relative.Split(Path.DirectorySeparatorChar);
        var current = root;
        for (var index = 0; index < parts.Length - 1; index++)
        {
            current = Path.Combine(current, parts[index]);
            EnsureDirectory(current, true);
        }
        return Path.Combine(current, parts[^1]);
    }

    /// <summary>
    /// When create is false, a missing folder throws just like a file or a reparse point does.
    /// </summary>
    private static void EnsureDirectory(string path, bool create)
    {
        var attributes = ReadAttributes(path);
        if (!attributes.HasValue && create)
        {
            Directory.CreateDirectory(path);
        }
        else if (!attributes.HasValue || (attributes.Value
            & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
        {
            throw new IOException("Cartella di installazione non valida: '" + path + "'.");
        }
    }

    /// <summary>
    /// Returns true for an existing plain file and false for a missing path, and throws for a
    /// directory or a reparse point.
    /// </summary>
    private static bool IsRegularFile(string path)
    {
        var attributes = ReadAttributes(path);
        if (attributes.HasValue && (attributes.Value
            & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new IOException("Percorso di aggiornamento non valido: '" + path + "'.");
        }
        return attributes.HasValue;
    }

    /// <summary>
    /// Null means the path is missing, whether the file itself is absent or one of its parent
    /// folders is.
    /// </summary>
    private static FileAttributes? ReadAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }
}
