/*
 * Adapts the user administration service to the UI contract for the desktop app. Every call first
 * checks the session through RequireAccess, which requires an admin user outside demo mode. It
 * then runs the service, passing the current user's Oid as the acting user. Write results pass
 * through Map and ErrorMessage into Italian UI messages, and any exception becomes one generic
 * database error.
 */
using Pelnoro.Application.Amministrazione;
using Pelnoro.Shared.Amministrazione;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;

namespace Pelnoro.Windows.Services;

public sealed class WindowsAdministrationUiService(
    UtenteAmministrazioneService service,
    DesktopAuthSession session
) : IAdministrationUiService
{
    /// <summary>
    /// Reports no MFA support here, yet ResetMfaAsync still forwards to the service.
    /// </summary>
    public bool SupportsMfa => false;

    public async Task<UiOperationResult<IReadOnlyList<UtenteAmministrazioneDto>>> SearchAsync(
        string? search,
        string? role,
        bool includeInactive,
        int limit = 100)
    {
        // Search skips ExecuteAsync because the service returns the list directly, not a
        // UtenteWriteResult.
        var denied = RequireAccess<IReadOnlyList<UtenteAmministrazioneDto>>();
        if (denied is not null)
            return denied;

        try
        {
            return UiOperationResult<IReadOnlyList<UtenteAmministrazioneDto>>.Ok(
                await service.SearchAsync(search, role, includeInactive, limit)
            );
        }
        catch (Exception)
        {
            return DatabaseError<IReadOnlyList<UtenteAmministrazioneDto>>();
        }
    }

    /// <summary>
    /// The null-forgiving CurrentUser is read only inside the lambda, which ExecuteAsync calls
    /// after RequireAccess has confirmed the user is present.
    /// </summary>
    public Task<UiOperationResult<PasswordTemporaneaUtenteResponse>> CreateAsync(
        SalvaUtenteAmministrazioneRequest request
    ) => ExecuteAsync(() => service.CreateAsync(request, session.CurrentUser!.Oid));

    public Task<UiOperationResult<UtenteAmministrazioneDto>> UpdateAsync(
        int oid,
        SalvaUtenteAmministrazioneRequest request
    ) => ExecuteAsync(() => service.UpdateAsync(oid, request, session.CurrentUser!.Oid));

    public Task<UiOperationResult<UtenteAmministrazioneDto>> SetActiveAsync(
        int oid,
        AggiornaStatoUtenteRequest request
    ) => ExecuteAsync(() => service.SetActiveAsync(oid, request, session.CurrentUser!.Oid));

    public Task<UiOperationResult<UtenteAmministrazioneDto>> UnlockAsync(
        int oid,
        OperazioneUtenteRequest request
    ) => ExecuteAsync(() => service.UnlockAsync(oid, request, session.CurrentUser!.Oid));

    public Task<UiOperationResult<PasswordTemporaneaUtenteResponse>> ResetPasswordAsync(
        int oid,
        OperazioneUtenteRequest request
    ) => ExecuteAsync(() => service.ResetPasswordAsync(oid, request, session.CurrentUser!.Oid));

    public Task<UiOperationResult<UtenteAmministrazioneDto>> ResetMfaAsync(
        int oid,
        OperazioneUtenteRequest request
    ) => ExecuteAsync(() => service.ResetMfaAsync(oid, request, session.CurrentUser!.Oid));

    /// <summary>
    /// Exception details are dropped: any failure, whatever its cause, reaches the UI as the
    /// database connection message.
    /// </summary>
    private async Task<UiOperationResult<T>> ExecuteAsync<T>(
        Func<Task<UtenteWriteResult<T>>> operation
    )
    {
        var denied = RequireAccess<T>();
        if (denied is not null)
            return denied;

        try
        {
            return Map(await operation());
        }
        catch (Exception)
        {
            return DatabaseError<T>();
        }
    }

    private UiOperationResult<T>? RequireAccess<T>()
    {
        // Checked before demo mode, so a non-admin in demo mode sees the administrators-only
        // message.
        if (!session.IsAdmin || session.CurrentUser is null)
            return UiOperationResult<T>.Failed("Questa funzione è riservata agli amministratori.");

        // Null means access is granted; callers return any non-null result as it is.
        return session.IsDemoMode
            ? UiOperationResult<T>.Failed("La gestione degli utenti non è disponibile in modalità demo.")
            : null;
    }

    /// <summary>
    /// Success also needs a non-null Value. A Success with a null Value and no detail falls to the
    /// default branch of ErrorMessage and yields "Operazione non completata.".
    /// </summary>
    private static UiOperationResult<T> Map<T>(UtenteWriteResult<T> result) =>
        result.Status == UtenteWriteStatus.Success && result.Value is not null
            ? UiOperationResult<T>.Ok(result.Value)
            : UiOperationResult<T>.Failed(ErrorMessage(result.Status, result.ErrorMessage));

    /// <summary>
    /// A non-blank detail from the service takes precedence over the status text. For example,
    /// Duplicate with a null or blank detail gives "Esiste già un utente con questo nome.", while
    /// any non-blank detail is returned unchanged.
    /// </summary>
    private static string ErrorMessage(UtenteWriteStatus status, string? detail) =>
        !string.IsNullOrWhiteSpace(detail)
            ? detail
            : status switch
            {
                UtenteWriteStatus.NotFound => "Utente non trovato.",
                UtenteWriteStatus.Duplicate => "Esiste già un utente con questo nome.",
                UtenteWriteStatus.ConcurrencyConflict => "L'utente è stato modificato da un'altra postazione. Ricarica e riprova.",
                UtenteWriteStatus.InvalidRole => "Il ruolo selezionato non è valido.",
                UtenteWriteStatus.LastAdmin => "Non è possibile rimuovere l'ultimo amministratore attivo.",
                UtenteWriteStatus.SelfDeactivate => "Non puoi disattivare il tuo account.",
                UtenteWriteStatus.SelfDemote => "Non puoi rimuovere il ruolo amministratore dal tuo account.",
                _ => "Operazione non completata."
            };

    /// <summary>
    /// The text points at the database connection, but this covers every exception caught by
    /// SearchAsync and ExecuteAsync.
    /// </summary>
    private static UiOperationResult<T> DatabaseError<T>() =>
        UiOperationResult<T>.Failed("Operazione non completata. Verifica la connessione al database.");
}
