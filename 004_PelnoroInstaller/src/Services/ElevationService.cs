using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Pelnoro.Installer.Services;

/// <summary>
/// Runs a request in a second copy of the setup started elevated with --worker. The two sides
/// share a folder under %TEMP%\PelnoroInstaller: the request (its secrets only in protected form),
/// the progress file the worker's InstallerLog writes, and the result.
/// </summary>
internal static class ElevationService
{
    internal const string RequestFile = "request.json";
    internal const string ProgressFile = "progress.log";
    internal const string ResultFile = "result.json";

    /// <summary>
    /// The setup executable itself, started again elevated and copied to the installer cache.
    /// </summary>
    public static string SetupExecutablePath => Environment.ProcessPath
        ?? throw new InvalidOperationException("Percorso dell'installer non disponibile.");

    /// <summary>
    /// Never throws: a refused UAC prompt or any other failure comes back as a failed result.
    /// </summary>
    public static async Task<InstallerResult> ExecuteAsync(InstallerRequest request, IProgress<string> progress)
    {
        string directory = Path.Combine(Path.GetTempPath(), "PelnoroInstaller", "Request-" + request.RequestId);
        try
        {
            PayloadService.TryDeleteDirectory(directory);
            WriteRequest(directory, request);
            using Process process = Process.Start(new ProcessStartInfo(SetupExecutablePath, $"--worker \"{directory}\"")
            {
                UseShellExecute = true,
                Verb = "runas"
            }) ?? throw new InvalidOperationException("Impossibile avviare l'installer come amministratore.");

            // The progress file is followed while the worker runs, then read to its end.
            long offset = 0;
            while (!process.HasExited)
            {
                offset = ReportProgress(directory, offset, progress);
                await Task.Delay(250);
            }

            ReportProgress(directory, offset, progress);
            return ReadResult(directory) ?? new InstallerResult(false,
                $"L'installer eseguito come amministratore è terminato senza un esito (codice {process.ExitCode}).");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new InstallerResult(false, "Autorizzazione di amministratore negata. Nessuna modifica è stata eseguita.");
        }
        catch (Exception ex)
        {
            return new InstallerResult(false, ex.Message);
        }
        finally
        {
            PayloadService.TryDeleteDirectory(directory);
        }
    }

    internal static void WriteRequest(string directory, InstallerRequest request)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, RequestFile), JsonSerializer.Serialize(request));
    }

    internal static InstallerRequest ReadRequest(string directory) =>
        JsonSerializer.Deserialize<InstallerRequest>(File.ReadAllText(Path.Combine(directory, RequestFile)))
            ?? throw new InvalidDataException("Richiesta dell'installer non valida.");

    internal static void WriteResult(string directory, InstallerResult result) =>
        File.WriteAllText(Path.Combine(directory, ResultFile), JsonSerializer.Serialize(result));

    private static InstallerResult? ReadResult(string directory)
    {
        string path = Path.Combine(directory, ResultFile);
        return File.Exists(path) ? JsonSerializer.Deserialize<InstallerResult>(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Reports the complete lines written since offset and returns the offset after them.
    /// </summary>
    private static long ReportProgress(string directory, long offset, IProgress<string> progress)
    {
        string path = Path.Combine(directory, ProgressFile);
        if (!File.Exists(path))
        {
            return offset;
        }

        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Seek(offset, SeekOrigin.Begin);
        byte[] buffer = new byte[stream.Length - offset];
        int read = stream.Read(buffer, 0, buffer.Length);
        int end = Array.LastIndexOf(buffer, (byte)'\n', read - 1);
        if (read == 0 || end < 0)
        {
            return offset;
        }

        foreach (string line in Encoding.UTF8.GetString(buffer, 0, end + 1).Split('\n'))
        {
            if (line.Trim().Length > 0)
            {
                progress.Report(line.TrimEnd('\r'));
            }
        }

        return offset + end + 1;
    }
}
