using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pelnoro.Installer.Services;

/// <summary>
/// The payload embedded by the project's build: Pelnoro.Windows.zip, MicrosoftEdgeWebview2Setup.exe
/// and PayloadManifest.json, which maps each of the other two to its SHA-256.
/// </summary>
internal sealed class PayloadService(Action<string> log)
{
    private const string ManifestResource = "PayloadManifest.json";
    private static readonly string[] VerifiedResources = ["Pelnoro.Windows.zip", "MicrosoftEdgeWebview2Setup.exe"];

    /// <summary>
    /// Where resources are read from: this assembly's manifest resources.
    /// </summary>
    internal static Func<string, Stream?> OpenResource { get; set; } =
        typeof(PayloadService).Assembly.GetManifestResourceStream;

    /// <summary>
    /// Throws when the manifest or a resource is missing, or a hash differs from the manifest.
    /// </summary>
    public static void VerifyEmbeddedPackage()
    {
        Dictionary<string, string> manifest;
        using (Stream manifestStream = Open(ManifestResource))
        {
            manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(manifestStream)
                ?? throw new InvalidDataException("Manifesto del pacchetto non valido.");
        }

        foreach (string resource in VerifiedResources)
        {
            using Stream stream = Open(resource);
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!manifest.TryGetValue(resource, out string? expected) ||
                !actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Il pacchetto {resource} è danneggiato o non corrisponde al manifesto.");
            }
        }
    }

    public bool HasResource(string resource)
    {
        using Stream? stream = OpenResource(resource);
        return stream is not null;
    }

    public void ExtractResource(string resource, string destinationPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        using Stream source = Open(resource);
        using FileStream destination = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(destination);
    }

    /// <summary>
    /// Extracts every entry under the destination; an entry whose path leaves it is refused.
    /// </summary>
    public void ExtractZipResource(string resource, string destinationDirectory)
    {
        string root = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        using Stream stream = Open(resource);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        Directory.CreateDirectory(root);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Il pacchetto contiene un percorso non valido: {entry.FullName}.");
            }

            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using Stream input = entry.Open();
            using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }

        log($"Pacchetto {resource} estratto ({archive.Entries.Count} voci).");
    }

    /// <summary>
    /// Never throws: a folder that can't be removed is left in place.
    /// </summary>
    public static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }

    private static Stream Open(string resource) => OpenResource(resource)
        ?? throw new InvalidDataException($"Il pacchetto non contiene {resource}. Installer di sviluppo senza payload.");
}
