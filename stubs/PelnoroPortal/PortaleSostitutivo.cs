// STAND-IN, not the product's server. The vendor's portal (InstallerConstants.PortalBaseUrl) and
// cloud WebApp (CloudAppBaseUrl) can't be had here, so this small loopback server answers the
// contracts of 001_PelnoroShared/src/Installazione for the installer and the app:
// - licence activation: sessions are created and then ALWAYS refused (no licence, no token, ever);
// - cloud migration: a session that the browser page authorises serves the backup file given with
//   --backup <file>, described by its real size and SHA-256;
// - Windows release: the manifest (WindowsRelease.ManifestPath) describes the file given with
//   --package <file> under the version given with --version, and the package path serves it.
// Run: dotnet run --project stubs/PelnoroPortal -- [--urls http://127.0.0.1:5080] [--backup f]
//      [--package f --version x.y.z]; point the installer (PELNORO_PORTAL_URL,
//      PELNORO_CLOUD_APP_URL) and the app (appsettings.json "PortalBaseUrl") at it.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using Pelnoro.Shared.Installazione;

namespace Pelnoro.Stubs.Portal;

public static class PortaleSostitutivo
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Loopback only, whatever address is asked for.
        var url = new Uri(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        builder.WebHost.UseUrls($"http://127.0.0.1:{url.Port}");
        var app = builder.Build();
        var backup = builder.Configuration["backup"];
        var package = builder.Configuration["package"];
        var version = builder.Configuration["version"];
        var attivazioni = new ConcurrentDictionary<string, Sessione>();
        var migrazioni = new ConcurrentDictionary<string, Sessione>();

        app.MapPost("/api/installer/attivazioni", (CreaSessioneAttivazioneRequest body, HttpRequest request) =>
            Valida(body) ?? Results.Ok(Apri(attivazioni, request, "attivazione", body.NomeComputer, body.Versione)));
        app.MapGet("/attivazione/{id}", (string id) => attivazioni.ContainsKey(id)
            ? Results.Text("Portale sostitutivo Pelnoro: le attivazioni non vengono autorizzate.")
            : Results.NotFound());
        app.MapGet("/api/installer/attivazioni/{id}/stato", (string id, HttpRequest request) =>
            Trova(attivazioni, id, request, out _) ?? Results.Ok(new StatoAttivazioneInstallerResponse(
                StatoAutorizzazioneInstaller.Rifiutata, null, null, 0, 0,
                "Attivazione rifiutata: questo portale sostitutivo non rilascia licenze.")));

        app.MapPost("/api/installer/migrazioni", (CreaSessioneMigrazioneRequest body, HttpRequest request) =>
            Valida(body) ?? Results.Ok(Apri(migrazioni, request, "migrazione", body.NomeComputer, body.Versione)));
        app.MapGet("/migrazione/{id}", (string id) => migrazioni.TryGetValue(id, out var sessione)
            ? Results.Ok(new DettaglioSessioneMigrazioneResponse(
                sessione.NomeComputer, sessione.Versione, sessione.ScadeIl, StatoDi(sessione)))
            : Results.NotFound());
        app.MapPost("/migrazione/{id}/autorizza", (string id) =>
        {
            if (!migrazioni.TryGetValue(id, out var sessione)) return Results.NotFound();
            lock (sessione)
            {
                if (StatoDi(sessione) != StatoAutorizzazioneInstaller.InAttesa)
                    return Results.Ok(new AutorizzaMigrazioneResponse(false));
                if (backup is null || !File.Exists(backup))
                {
                    sessione.Stato = StatoAutorizzazioneInstaller.Fallita;
                    return Results.Ok(new AutorizzaMigrazioneResponse(false));
                }
                // The backup is described as it is at the moment of the authorisation.
                sessione.BackupId = Guid.NewGuid();
                sessione.DimensioneBytes = new FileInfo(backup).Length;
                sessione.HashSha256 = HashFile(backup);
                sessione.Stato = StatoAutorizzazioneInstaller.Autorizzata;
                return Results.Ok(new AutorizzaMigrazioneResponse(true));
            }
        });
        app.MapGet("/api/installer/migrazioni/{id}/stato", (string id, HttpRequest request) =>
        {
            if (Trova(migrazioni, id, request, out var sessione) is { } errore) return errore;
            var stato = StatoDi(sessione!);
            return Results.Ok(stato == StatoAutorizzazioneInstaller.Autorizzata
                ? new StatoMigrazioneInstallerResponse(stato, sessione!.BackupId,
                    $"/downloads/migrazioni/{sessione.BackupId:N}", Path.GetFileName(backup),
                    sessione.DimensioneBytes, sessione.HashSha256, null)
                : new StatoMigrazioneInstallerResponse(stato, null, null, null, null, null,
                    stato == StatoAutorizzazioneInstaller.InAttesa ? null : "Migrazione non autorizzata."));
        });
        app.MapGet("/downloads/migrazioni/{backupId:guid}", (Guid backupId) =>
            migrazioni.Values.Any(s => s.BackupId == backupId && StatoDi(s) == StatoAutorizzazioneInstaller.Autorizzata)
                ? Results.File(backup!, "application/octet-stream")
                : Results.NotFound());

        app.MapGet(WindowsRelease.ManifestPath, () => package is null || !File.Exists(package)
            ? Results.NotFound()
            : Results.Json(new { version, sha256 = HashFile(package), size = new FileInfo(package).Length }));
        app.MapGet("/downloads/windows/{versione}/" + WindowsRelease.InstallerName, (string versione) =>
            package is not null && versione == version && File.Exists(package)
                ? Results.File(package, "application/octet-stream")
                : Results.NotFound());
        return app;
    }

    private static IResult? Valida(object body)
    {
        var errori = new List<ValidationResult>();
        return Validator.TryValidateObject(body, new ValidationContext(body), errori, true)
            ? null
            : Results.ValidationProblem(errori.ToDictionary(
                e => e.MemberNames.FirstOrDefault() ?? string.Empty,
                e => new[] { e.ErrorMessage ?? string.Empty }));
    }

    private static SessioneBrowserResponse Apri(
        ConcurrentDictionary<string, Sessione> sessioni, HttpRequest request, string pagina, string nomeComputer, string versione)
    {
        var sessione = new Sessione(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            nomeComputer, versione, DateTimeOffset.UtcNow.AddMinutes(15));
        sessioni[sessione.Id] = sessione;
        return new SessioneBrowserResponse(sessione.Id, sessione.PollToken,
            $"{request.Scheme}://{request.Host}/{pagina}/{sessione.Id}", sessione.ScadeIl);
    }

    /// <summary>The installer polls with "Authorization: Bearer {PollToken}".</summary>
    private static IResult? Trova(
        ConcurrentDictionary<string, Sessione> sessioni, string id, HttpRequest request, out Sessione? sessione)
    {
        if (!sessioni.TryGetValue(id, out sessione)) return Results.NotFound();
        return request.Headers.Authorization.ToString() == "Bearer " + sessione.PollToken ? null : Results.Unauthorized();
    }

    private static StatoAutorizzazioneInstaller StatoDi(Sessione sessione) =>
        sessione.Stato == StatoAutorizzazioneInstaller.InAttesa && DateTimeOffset.UtcNow > sessione.ScadeIl
            ? StatoAutorizzazioneInstaller.Scaduta
            : sessione.Stato;

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private sealed record Sessione(string Id, string PollToken, string NomeComputer, string Versione, DateTimeOffset ScadeIl)
    {
        public StatoAutorizzazioneInstaller Stato { get; set; }
        public Guid? BackupId { get; set; }
        public long? DimensioneBytes { get; set; }
        public string? HashSha256 { get; set; }
    }
}
