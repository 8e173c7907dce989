/*
 * Writes every message to two files: a timestamped log under LogDirectory that outlives the run,
 * and a progress file at a caller-chosen path with no timestamps. Both files are opened for append
 * with shared read/write, so other processes can read them while they grow. Each write is flushed
 * at once. A lock serializes writers, and every message is flattened to one line, has password
 * values masked and is cut to 2,000 characters.
 */
namespace Pelnoro.Installer;

internal sealed class InstallerLog : IDisposable
{
    private readonly StreamWriter persistentWriter;
    private readonly StreamWriter progressWriter;
    private readonly object syncRoot = new();

    public InstallerLog(string progressPath, string requestId)
    {
        Directory.CreateDirectory(InstallerConstants.LogDirectory);
        // The name combines local time as yyyyMMdd-HHmmss with the first eight characters of
        // requestId. An id shorter than eight characters throws here.
        string logPath = Path.Combine(
            InstallerConstants.LogDirectory,
            $"Pelnoro-{DateTime.Now:yyyyMMdd-HHmmss}-{requestId[..8]}.log");
        persistentWriter = CreateWriter(logPath);
        try
        {
            progressWriter = CreateWriter(progressPath);
        }
        catch
        {
            // The constructor throws, so nobody else could close the log file already opened.
            persistentWriter.Dispose();
            throw;
        }

        Write("Avvio procedura Pelnoro.");
    }

    public void Write(string message)
    {
        string safe = Sanitize(message);
        lock (syncRoot)
        {
            persistentWriter.WriteLine($"{DateTimeOffset.Now:O} {safe}");
            persistentWriter.Flush();
            progressWriter.WriteLine(safe);
            progressWriter.Flush();
        }
    }

    /// <summary>
    /// The top-level message goes through Write to both files. Stack traces, plus the type and
    /// message of each inner exception tagged CAUSA, go only to the persistent log.
    /// </summary>
    public void WriteException(Exception exception)
    {
        Write($"ERRORE: {exception.GetType().Name}: {exception.Message}");
        lock (syncRoot)
        {
            Exception? current = exception;
            bool outer = true;
            while (current is not null)
            {
                if (!outer)
                {
                    persistentWriter.WriteLine(
                        $"{DateTimeOffset.Now:O} CAUSA: {current.GetType().Name}: {Sanitize(current.Message)}");
                }

                persistentWriter.WriteLine(current.StackTrace);
                current = current.InnerException;
                outer = false;
            }

            persistentWriter.Flush();
        }
    }

    public void Dispose()
    {
        persistentWriter.Dispose();
        progressWriter.Dispose();
    }

    private static StreamWriter CreateWriter(string path) => new(
        new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite),
        new System.Text.UTF8Encoding(false));

    /// <summary>
    /// Carriage returns and line feeds become spaces so each entry stays on one line. The regex
    /// masks the value after password or pwd in any case, either quoted or up to a semicolon or
    /// space. For example, Server=x;Password="a b";User=y becomes Server=x;Password=***;User=y.
    /// </summary>
    private static string Sanitize(string value)
    {
        string clean = value.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
        clean = System.Text.RegularExpressions.Regex.Replace(
            clean,
            @"(?i)\b(password|pwd)\s*=\s*(?:""[^""]*""|'[^']*'|[^;\s]+)",
            "$1=***");
        return clean.Length <= 2000 ? clean : clean[..2000];
    }
}
