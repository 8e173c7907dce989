/*
 * Support for the installer tests: a temporary folder, in-memory zip packages and a swap of
 * PayloadService's static resource source. It also writes a fake installed application whose dll
 * has an old assembly version. Payload returns a handle that puts the previous source back when
 * disposed.
 */
extern alias Installer;

using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using Installer::Pelnoro.Installer;
using Installer::Pelnoro.Installer.Services;

namespace Pelnoro.Tests.Installer;

/// <summary>
/// The installer tests swap PayloadService's resource source, so they run one at a time.
/// </summary>
[CollectionDefinition("Installer", DisableParallelization = true)]
public sealed class InstallerCollection;

/// <summary>
/// Makes a uniquely named folder in the system temp directory and deletes it, with everything
/// inside it, on dispose.
/// </summary>
internal sealed class TemporaryFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pelnoro-installer-").FullName;

    /// <summary>
    /// Joins a relative path onto the folder, such as folder["good/x.dll"].
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose() => Directory.Delete(Path, true);
}

internal static class InstallerFiles
{
    /// <summary>
    /// The archive is built over a memory stream left open, and it must be disposed before ToArray
    /// so its closing records are written into the buffer.
    /// </summary>
    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using MemoryStream buffer = new();
        using (ZipArchive archive = new(buffer, ZipArchiveMode.Create, true))
        {
            foreach ((string name, string content) in entries)
            {
                using StreamWriter writer = new(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Serves the given resources in place of the embedded payload until disposed.
    /// </summary>
    public static IDisposable Payload(Dictionary<string, byte[]> resources)
    {
        // Keeps the current source so the returned handle can restore it. Names missing from the
        // dictionary give null, the same as a missing resource.
        Func<string, Stream?> original = PayloadService.OpenResource;
        PayloadService.OpenResource = name => resources.TryGetValue(name, out byte[]? data) ? new MemoryStream(data) : null;
        return new Restore(() => PayloadService.OpenResource = original);
    }

    /// <summary>
    /// An installed Pelnoro.Windows whose assembly version is older than the installer's.
    /// </summary>
    public static void WriteInstalledApplication(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(System.IO.Path.Combine(directory, "Pelnoro.Windows.exe"), "old exe");
        File.WriteAllText(System.IO.Path.Combine(directory, "appsettings.json"), "old settings");
        PersistedAssemblyBuilder assembly = new(
            new AssemblyName("Pelnoro.Windows") { Version = new Version(0, 9, 0, 0) },
            typeof(object).Assembly);
        assembly.DefineDynamicModule("Pelnoro.Windows");
        assembly.Save(System.IO.Path.Combine(directory, "Pelnoro.Windows.dll"));
    }

    /// <summary>
    /// Each log gets a new random id and writes to progress.log in the folder.
    /// </summary>
    public static InstallerLog Log(TemporaryFolder folder) => new(folder["progress.log"], Guid.NewGuid().ToString("N"));

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
