/*
 * Data shapes for installer migration: a validated request opens a session naming the computer and
 * version, and status replies may carry a backup id, download URL, file name, size and SHA-256
 * hash.
 */
using System.ComponentModel.DataAnnotations;

namespace Pelnoro.Shared.Installazione;

public sealed class CreaSessioneMigrazioneRequest
{
    [Required, StringLength(100)]
    public string NomeComputer { get; set; } = string.Empty;

    [Required, StringLength(20)]
    public string Versione { get; set; } = string.Empty;
}

public sealed record StatoMigrazioneInstallerResponse(
    StatoAutorizzazioneInstaller Stato,
    Guid? BackupId,
    string? DownloadUrl,
    string? NomeFile,
    long? DimensioneBytes,
    string? HashSha256,
    string? Messaggio);

public sealed record DettaglioSessioneMigrazioneResponse(
    string NomeComputer,
    string Versione,
    DateTimeOffset ScadeIl,
    StatoAutorizzazioneInstaller Stato);

public sealed record AutorizzaMigrazioneResponse(bool Autorizzata);
