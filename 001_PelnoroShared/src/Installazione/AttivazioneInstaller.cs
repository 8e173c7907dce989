/*
 * Data shapes for installer activation: a validated request opens a session, whose reply gives a
 * poll token, authorization URL and expiry. A status reply then carries the outcome and licence
 * check and grace periods in days.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Pelnoro.Shared.Installazione;

public sealed class CreaSessioneAttivazioneRequest
{
    /// <summary>
    /// Validation rejects identifiers shorter than 16 or longer than 96 characters.
    /// </summary>
    [Required, StringLength(96, MinimumLength = 16)]
    public string InstallationId { get; set; } = string.Empty;

    [Required, StringLength(100)]
    public string NomeComputer { get; set; } = string.Empty;

    [Required, StringLength(20)]
    public string Versione { get; set; } = string.Empty;
}

public sealed record SessioneBrowserResponse(
    string SessionId,
    string PollToken,
    string AuthorizationUrl,
    DateTimeOffset ScadeIl);

public sealed record StatoAttivazioneInstallerResponse(
    StatoAutorizzazioneInstaller Stato,
    string? InstallationToken,
    DateTime? LicenzaValidaAl,
    int CheckAfterDays,
    int OfflineGraceDays,
    string? Messaggio);
