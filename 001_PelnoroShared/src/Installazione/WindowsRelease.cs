using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelnoro.Shared.Installazione;

/// <summary>Manifesto pubblico dell'ultimo pacchetto Windows distribuibile.</summary>
/// <param name="Version">Versione applicativa dichiarata dal manifesto.</param>
/// <param name="Sha256">Hash atteso del pacchetto.</param>
/// <param name="Size">Dimensione attesa del pacchetto in byte.</param>
public sealed record WindowsRelease(string Version, string Sha256, long Size)
{
    public const string ManifestPath = "/downloads/windows-release.json";
    public const string InstallerName = "PelnoroSetup.exe";
    public const int MaximumManifestBytes = 8 * 1024;

    /// <summary>
    /// Web defaults match camelCase names; unknown members throw instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>Percorso relativo del pacchetto per la versione dichiarata.</summary>
    public string GetPackagePath() => $"/downloads/windows/{Version}/{InstallerName}";

    /// <summary>Legge e convalida il manifesto prima di renderlo visibile ai client.</summary>
    public static WindowsRelease Read(ReadOnlySpan<byte> document)
    {
        // 8192 bytes, checked before parsing so larger documents never reach the deserializer.
        if (document.Length > MaximumManifestBytes)
        {
            throw new InvalidDataException("Manifesto Windows troppo grande.");
        }

        // A JSON null literal deserializes to null, hence the fallback; malformed JSON still
        // throws JsonException.
        var manifest = JsonSerializer.Deserialize<WindowsRelease>(document, JsonOptions)
            ?? throw new InvalidDataException("Manifesto Windows non valido.");
        manifest.Validate();
        return manifest;
    }

    /// <summary>Normalizza la revisione affinché 11.7 e 11.7.0 rappresentino la stessa release.</summary>
    public static Version NormalizeVersion(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build));

    private void Validate()
    {
        if (!System.Version.TryParse(Version, out var parsed) || Version != NormalizeVersion(parsed).ToString()
            || Sha256 is not { Length: 64 } || !Sha256.All(Uri.IsHexDigit)
            || Size is <= 0 or > 1073741824)
        {
            throw new InvalidDataException("Dati del rilascio Windows non validi.");
        }
    }
}
