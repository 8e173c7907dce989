using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Pelnoro.Shared.Installazione;
using Pelnoro.Windows.Configuration;

namespace Pelnoro.Windows.Services;

/// <summary>
/// Reads the Windows release manifest from the Pelnoro portal, downloads a newer PelnoroSetup.exe
/// into the per-user installer cache, checks its size and SHA-256 and starts it with --update. The
/// portal's address is "PortalBaseUrl" in appsettings.json, by default the vendor's portal.
/// </summary>
public sealed class WindowsUpdateService
{
    public const string PortalBaseUrlSetting = "PortalBaseUrl";
    private const string DefaultPortalBaseUrl = "https://www.vendor-portal.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Uri portalBaseUrl;
    private readonly string cacheDirectory;

    public WindowsUpdateService()
        : this(
            ReadPortalBaseUrl(),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Pelnoro",
                "Installer"))
    {
    }

    /// <param name="portalBaseUrl">Address of the portal that publishes the manifest.</param>
    /// <param name="cacheDirectory">Folder that receives one subfolder per downloaded version.</param>
    public WindowsUpdateService(Uri portalBaseUrl, string cacheDirectory)
    {
        this.portalBaseUrl = portalBaseUrl;
        this.cacheDirectory = cacheDirectory;
    }

    public static Version CurrentVersion => WindowsRelease.NormalizeVersion(
        typeof(WindowsUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>
    /// The manifest's release when it is newer than the running app; null when the app is up to
    /// date, the portal is unreachable or the manifest is not valid.
    /// </summary>
    public async Task<WindowsRelease?> FindNewerReleaseAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await Http.GetAsync(
                new Uri(portalBaseUrl, WindowsRelease.ManifestPath),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            // One byte past the limit is enough for Read to reject an oversized manifest.
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var document = new byte[WindowsRelease.MaximumManifestBytes + 1];
            int length = 0, read;
            while (length < document.Length &&
                   (read = await stream.ReadAsync(document.AsMemory(length), cancellationToken)) > 0)
            {
                length += read;
            }

            var release = WindowsRelease.Read(document.AsSpan(0, length));
            return Version.Parse(release.Version) > CurrentVersion ? release : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
            or JsonException or InvalidDataException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the release's package and returns its path only if it matches the manifest;
    /// otherwise throws InvalidDataException and keeps nothing.
    /// </summary>
    public async Task<string> DownloadAsync(WindowsRelease release, CancellationToken cancellationToken = default)
    {
        var directory = Path.Combine(cacheDirectory, release.Version);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, WindowsRelease.InstallerName);
        // The package keeps its final name only once it is verified, so an unchecked file is
        // never started.
        var partialPath = path + ".download";
        try
        {
            string sha256;
            long total = 0;
            using (var response = await Http.GetAsync(
                       new Uri(portalBaseUrl, release.GetPackagePath()),
                       HttpCompletionOption.ResponseHeadersRead,
                       cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                int read;
                while (total <= release.Size &&
                       (read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }

                sha256 = Convert.ToHexString(hash.GetHashAndReset());
            }

            if (total != release.Size || !sha256.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Il pacchetto di aggiornamento scaricato non corrisponde al rilascio pubblicato.");
            }

            File.Move(partialPath, path, overwrite: true);
            return path;
        }
        catch
        {
            File.Delete(partialPath);
            throw;
        }
    }

    /// <summary>
    /// Starts the verified setup in update mode and closes Pelnoro, which the setup needs closed
    /// before it replaces the files.
    /// </summary>
    public void StartUpdate(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath, "--update") { UseShellExecute = true })?.Dispose();
        var application = System.Windows.Application.Current;
        application?.Dispatcher.InvokeAsync(application.Shutdown);
    }

    private static Uri ReadPortalBaseUrl()
    {
        try
        {
            using var settings = JsonDocument.Parse(
                File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, WindowsSettingsStore.DefaultsFileName)),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (settings.RootElement.ValueKind == JsonValueKind.Object &&
                settings.RootElement.TryGetProperty(PortalBaseUrlSetting, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                Uri.TryCreate(value.GetString(), UriKind.Absolute, out var url))
            {
                return url;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
        }

        return new Uri(DefaultPortalBaseUrl);
    }
}
