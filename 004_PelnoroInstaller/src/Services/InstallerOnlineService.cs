/*
 * Each flow posts a JSON body to open a session and sends the returned authorization address to
 * the browser. It then polls the session's stato endpoint with the PollToken as a bearer token
 * until the state is no longer InAttesa. The migration flow then streams the backup to a new
 * folder and checks its byte count and SHA-256 before returning the path. Every request goes
 * through one static HttpClient, and SendAsync turns a non-success status or a null JSON body into
 * an exception, so callers get either a result or a throw.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelnoro.Shared.Installazione;

namespace Pelnoro.Installer.Services;

/// <summary>
/// Browser flows with the Pelnoro portal (licence activation) and the cloud WebApp (migration
/// backup). The installer opens the session, the user confirms in the browser and the installer
/// polls with the session's PollToken until a final state. The addresses are
/// InstallerConstants.PortalBaseUrl and CloudAppBaseUrl unless the PELNORO_PORTAL_URL and
/// PELNORO_CLOUD_APP_URL environment variables name others.
/// </summary>
internal sealed class InstallerOnlineService
{
    public const string PortalUrlVariable = "PELNORO_PORTAL_URL";
    public const string CloudAppUrlVariable = "PELNORO_CLOUD_APP_URL";
    private const string ActivationSessionsPath = "/api/installer/attivazioni";
    private const string MigrationSessionsPath = "/api/installer/migrazioni";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Web defaults write property names in camelCase and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// It is shared by every instance and both flows, and the 60-second timeout applies to each
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly Uri portalBaseUrl;
    private readonly Uri cloudAppBaseUrl;
    private readonly Action<Uri> openBrowser;

    /// <summary>
    /// The launcher opens the address through the shell and disposes the returned process handle at
    /// once; the null-conditional is there because Process.Start may return null.
    /// </summary>
    public InstallerOnlineService()
        : this(
            ReadBaseUrl(PortalUrlVariable, InstallerConstants.PortalBaseUrl),
            ReadBaseUrl(CloudAppUrlVariable, InstallerConstants.CloudAppBaseUrl),
            url => Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose())
    {
    }

    internal InstallerOnlineService(Uri portalBaseUrl, Uri cloudAppBaseUrl, Action<Uri> openBrowser)
    {
        this.portalBaseUrl = portalBaseUrl;
        this.cloudAppBaseUrl = cloudAppBaseUrl;
        this.openBrowser = openBrowser;
    }

    /// <summary>
    /// Only an Autorizzata state carrying a token is an activation; every other final state throws
    /// with the portal's message.
    /// </summary>
    public async Task<OnlineLicenseActivation> ActivateLicenseAsync(
        string installationId,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        progress.Report("Apertura della sessione di attivazione…");
        var session = await PostAsync<SessioneBrowserResponse>(
            new Uri(portalBaseUrl, ActivationSessionsPath),
            new CreaSessioneAttivazioneRequest
            {
                InstallationId = installationId,
                NomeComputer = Environment.MachineName,
                Versione = InstallerConstants.InstallerVersion
            },
            cancellationToken);
        // This throws before any polling if the address isn't http or https, so no session is
        // waited on unless the user was sent to the browser.
        OpenAuthorization(session, progress, "Accedi al portale Pelnoro nel browser e conferma l'attivazione…");
        // The session id is escaped into the path, and the PollToken from the same response
        // authenticates each poll.
        var state = await PollAsync<StatoAttivazioneInstallerResponse>(
            new Uri(portalBaseUrl, $"{ActivationSessionsPath}/{Uri.EscapeDataString(session.SessionId)}/stato"),
            session,
            response => response.Stato,
            cancellationToken);
        // Autorizzata alone isn't enough: a blank token is refused too, which is why the
        // null-forgiving use below holds.
        if (state.Stato != StatoAutorizzazioneInstaller.Autorizzata ||
            string.IsNullOrWhiteSpace(state.InstallationToken))
        {
            // The portal's own message takes precedence; otherwise FinalStateMessage words
            // Rifiutata or Scaduta, and any other state reads as not completed.
            throw new InvalidOperationException(state.Messaggio ?? FinalStateMessage(state.Stato, "L'attivazione"));
        }

        progress.Report("Attivazione confermata.");
        return new OnlineLicenseActivation(installationId, state.InstallationToken!, state.LicenzaValidaAl);
    }

    /// <summary>
    /// Downloads the authorised backup into its own folder under %TEMP%\PelnoroInstaller and keeps
    /// it only if its size and SHA-256 match what the WebApp declared.
    /// </summary>
    public async Task<DownloadedMigrationBackup> DownloadCloudBackupAsync(
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        progress.Report("Apertura della sessione di migrazione…");
        var session = await PostAsync<SessioneBrowserResponse>(
            new Uri(cloudAppBaseUrl, MigrationSessionsPath),
            new CreaSessioneMigrazioneRequest
            {
                NomeComputer = Environment.MachineName,
                Versione = InstallerConstants.InstallerVersion
            },
            cancellationToken);
        OpenAuthorization(session, progress, "Autorizza la migrazione nella WebApp Pelnoro…");
        var state = await PollAsync<StatoMigrazioneInstallerResponse>(
            new Uri(cloudAppBaseUrl, $"{MigrationSessionsPath}/{Uri.EscapeDataString(session.SessionId)}/stato"),
            session,
            response => response.Stato,
            cancellationToken);
        // Every declared field is checked before downloading: a URL, a positive size, and a hash
        // of exactly 64 hex digits, which is SHA-256 in hex. Failing any of them takes the same
        // path as a refused state.
        if (state.Stato != StatoAutorizzazioneInstaller.Autorizzata ||
            string.IsNullOrWhiteSpace(state.DownloadUrl) ||
            state.DimensioneBytes is not > 0 ||
            state.HashSha256 is not { Length: 64 } ||
            !state.HashSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException(state.Messaggio ?? FinalStateMessage(state.Stato, "La migrazione"));
        }

        progress.Report("Download del backup in corso…");
        // A new GUID per download (N format, 32 hex digits) keeps repeated runs from sharing a
        // file, which CreateNew in DownloadAsync would refuse.
        var directory = Path.Combine(Path.GetTempPath(), "PelnoroInstaller", $"Migrazione-{Guid.NewGuid():N}");
        var path = Path.Combine(directory, "pelnoro-cloud.fbk");
        Directory.CreateDirectory(directory);
        try
        {
            // DownloadUrl is resolved against the WebApp base: a path starting with a slash
            // replaces the base's path on the same host, and an absolute URL is used as given.
            var sha256 = await DownloadAsync(
                new Uri(cloudAppBaseUrl, state.DownloadUrl),
                path,
                state.DimensioneBytes.Value,
                cancellationToken);
            // DownloadAsync returns lowercase hex, so the case-insensitive comparison also accepts
            // a hash declared in uppercase.
            if (!sha256.Equals(state.HashSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Il backup scaricato non corrisponde a quello autorizzato nella WebApp. Riprova.");
            }

            progress.Report("Backup scaricato e verificato.");
            return new DownloadedMigrationBackup(path, sha256, state.NomeFile);
        }
        catch
        {
            // A partial or rejected download never stays on disk.
            PayloadService.TryDeleteDirectory(directory);
            throw;
        }
    }

    private void OpenAuthorization(SessioneBrowserResponse session, IProgress<string> progress, string message)
    {
        // Only a web address from the portal is handed to the shell.
        if (!Uri.TryCreate(session.AuthorizationUrl, UriKind.Absolute, out var url) ||
            (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidDataException("Il portale ha indicato un indirizzo di autorizzazione non valido.");
        }

        openBrowser(url);
        progress.Report(message);
    }

    /// <summary>
    /// Returns the first response whose state, read through the selector, isn't InAttesa. A final
    /// state is returned even after the deadline, because the expiry check only runs for a pending
    /// response.
    /// </summary>
    private static async Task<T> PollAsync<T>(
        Uri uri,
        SessioneBrowserResponse session,
        Func<T, StatoAutorizzazioneInstaller> state,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            // A new message is built each round because an HttpRequestMessage can't be sent twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.PollToken);
            var response = await SendAsync<T>(request, cancellationToken);
            if (state(response) != StatoAutorizzazioneInstaller.InAttesa)
            {
                return response;
            }

            // With the three-second PollInterval, a session expiring 60 seconds out is polled
            // about 20 times before this throws.
            if (DateTimeOffset.UtcNow > session.ScadeIl)
            {
                throw new InvalidOperationException("La sessione nel browser è scaduta. Riprova.");
            }

            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    private static async Task<T> PostAsync<T>(Uri uri, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json")
        };
        return await SendAsync<T>(request, cancellationToken);
    }

    private static async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await Http.SendAsync(request, cancellationToken);
        // Any non-2xx status, such as 404 or 500, becomes this error carrying only the numeric
        // code; the response body isn't read.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Il portale Pelnoro ha risposto con l'errore {(int)response.StatusCode}. Riprova più tardi.");
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("Risposta del portale Pelnoro non valida.");
    }

    /// <summary>
    /// Writes the response to a new file while hashing it, and stops as soon as it grows past the
    /// declared size. Returns the SHA-256 in lowercase hex.
    /// </summary>
    private static async Task<string> DownloadAsync(
        Uri uri,
        string path,
        long expectedBytes,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // instead of buffered in memory.
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var source = await response.Content.ReadAsStreamAsync();
        using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var sha256 = SHA256.Create();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            total += read;
            // A chunk that pushes the total past the declared size is neither hashed nor written.
            // With 100 bytes declared and reads of 80 and 40, the total of 120 stops the loop and
            // the check below throws.
            if (total > expectedBytes)
            {
                break;
            }

            sha256.TransformBlock(buffer, 0, read, null, 0);
            await target.WriteAsync(buffer, 0, read, cancellationToken);
        }

        // This also catches a body that ends short, for example 90 of 100 bytes.
        if (total != expectedBytes)
        {
            throw new InvalidDataException(
                "La dimensione del backup scaricato non corrisponde a quella dichiarata dalla WebApp. Riprova.");
        }

        // An empty final block completes the hash, so Hash holds the 32-byte digest.
        sha256.TransformFinalBlock(buffer, 0, 0);
        // BitConverter gives pairs like AB-CD; dropping the dashes and lowering the case yields 64
        // lowercase hex digits.
        return BitConverter.ToString(sha256.Hash!).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static string FinalStateMessage(StatoAutorizzazioneInstaller state, string operation) => state switch
    {
        StatoAutorizzazioneInstaller.Rifiutata => $"{operation} è stata rifiutata.",
        StatoAutorizzazioneInstaller.Scaduta => $"{operation} è scaduta. Riprova.",
        _ => $"{operation} non è stata completata."
    };

    /// <summary>
    /// An unset or empty variable falls back to the default, while a value that isn't an absolute
    /// URI makes the Uri constructor throw and the service fails to construct.
    /// </summary>
    private static Uri ReadBaseUrl(string variable, string defaultValue) =>
        new(Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value : defaultValue);
}
