/*
 * Defines the UI-facing operations for administering users: searching, creating, editing,
 * activating or deactivating, unlocking, and resetting passwords or MFA. Every call returns a
 * UiOperationResult. Creation and password reset return a PasswordTemporaneaUtenteResponse.
 */
using Pelnoro.Shared.Amministrazione;

namespace Pelnoro.UI.Services;

public interface IAdministrationUiService
{
    bool SupportsMfa { get; }
    /// <summary>
    /// When no limit is passed, it defaults to 100.
    /// </summary>
    Task<UiOperationResult<IReadOnlyList<UtenteAmministrazioneDto>>> SearchAsync(string? search, string? role, bool includeInactive, int limit = 100);
    Task<UiOperationResult<PasswordTemporaneaUtenteResponse>> CreateAsync(SalvaUtenteAmministrazioneRequest request);
    Task<UiOperationResult<UtenteAmministrazioneDto>> UpdateAsync(int oid, SalvaUtenteAmministrazioneRequest request);
    Task<UiOperationResult<UtenteAmministrazioneDto>> SetActiveAsync(int oid, AggiornaStatoUtenteRequest request);
    Task<UiOperationResult<UtenteAmministrazioneDto>> UnlockAsync(int oid, OperazioneUtenteRequest request);
    Task<UiOperationResult<PasswordTemporaneaUtenteResponse>> ResetPasswordAsync(int oid, OperazioneUtenteRequest request);
    Task<UiOperationResult<UtenteAmministrazioneDto>> ResetMfaAsync(int oid, OperazioneUtenteRequest request);
}
