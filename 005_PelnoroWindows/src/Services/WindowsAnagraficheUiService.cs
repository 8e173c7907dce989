/*
 * Serves debtor and position pages by calling their repositories and wrapping every answer in a
 * UiOperationResult. Reads go through ReadAsync, which turns any exception into a connection
 * message. Writes obtain the user Oid from CurrentUserOid inside the repository call. As a result,
 * a missing user or a read-only profile throws inside WriteDebitoreAsync or WritePosizioneAsync
 * and comes back as a failure. Those helpers also translate each repository write status into its
 * own message.
 */
using Pelnoro.Application.Anagrafiche;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Services;

/// <summary>Adatta i repository condivisi al contratto osservabile delle pagine Blazor.</summary>
public sealed class WindowsAnagraficheUiService(
    DebitoreRepository debitori,
    PosizioneRepository posizioni,
    Auth.DesktopAuthSession session) : IAnagraficheUiService, IPosizioniUiService
{
    /// <summary>
    /// limit defaults to 50 when the page omits it, and a null search is passed on as is.
    /// </summary>
    public Task<UiOperationResult<IReadOnlyList<DebitoreDto>>> SearchAsync(string? search, bool includeInactive, int limit = 50) =>
        ReadAsync(() => debitori.SearchAsync(search, includeInactive, limit, CancellationToken.None));

    public Task<UiOperationResult<DebitoreDto>> CreateAsync(SalvaDebitoreRequest request) =>
        WriteDebitoreAsync(() => debitori.CreateAsync(request.Denominazione, CurrentUserOid(), CancellationToken.None));

    /// <summary>
    /// request.Versione goes to the repository with the change. Whatever status the repository
    /// answers, such as ConcurrencyConflict, is turned into a message by WriteDebitoreAsync.
    /// </summary>
    public Task<UiOperationResult<DebitoreDto>> UpdateAsync(int oid, SalvaDebitoreRequest request) =>
        WriteDebitoreAsync(() => debitori.UpdateAsync(oid, request.Denominazione, request.Versione, CurrentUserOid(), CancellationToken.None));

    public Task<UiOperationResult<DebitoreDto>> SetActiveAsync(int oid, AggiornaStatoAnagraficaRequest request) =>
        WriteDebitoreAsync(() => debitori.SetActiveAsync(oid, request.Attiva, request.Versione, CurrentUserOid(), CancellationToken.None));

    /// <summary>
    /// The debtor SearchAsync has the same parameter list, so the position members are implemented
    /// explicitly and can be reached only through an IPosizioniUiService reference.
    /// </summary>
    Task<UiOperationResult<IReadOnlyList<PosizioneDto>>> IPosizioniUiService.SearchAsync(string? search, bool includeInactive, int limit) =>
        ReadAsync(() => posizioni.SearchAsync(search, includeInactive, limit, CancellationToken.None));

    Task<UiOperationResult<PosizioneDto>> IPosizioniUiService.CreateAsync(SalvaPosizioneRequest request) =>
        WritePosizioneAsync(() => posizioni.CreateAsync(request.Descrizione, CurrentUserOid(), CancellationToken.None));

    Task<UiOperationResult<PosizioneDto>> IPosizioniUiService.UpdateAsync(int oid, SalvaPosizioneRequest request) =>
        WritePosizioneAsync(() => posizioni.UpdateAsync(oid, request.Descrizione, request.Versione, CurrentUserOid(), CancellationToken.None));

    Task<UiOperationResult<PosizioneDto>> IPosizioniUiService.SetActiveAsync(int oid, AggiornaStatoAnagraficaRequest request) =>
        WritePosizioneAsync(() => posizioni.SetActiveAsync(oid, request.Attiva, request.Versione, CurrentUserOid(), CancellationToken.None));

    /// <summary>
    /// This method is called inside each write lambda, so its UnauthorizedAccessException is raised
    /// within the write helper's try block. It comes back as a failure carrying this message rather
    /// than escaping to the page.
    /// </summary>
    private int CurrentUserOid()
    {
        // Both conditions produce the same error, so a read-only session and a session with no
        // user are refused alike.
        if (!session.CanWriteData || session.CurrentUser is null)
        {
            throw new UnauthorizedAccessException("L'utente non può modificare i dati.");
        }

        return session.CurrentUser.Oid;
    }

    private static async Task<UiOperationResult<T>> ReadAsync<T>(Func<Task<T>> operation)
    {
        try
        {
            return UiOperationResult<T>.Ok(await operation());
        }
        catch (Exception)
        {
            // Every exception type, not only database errors, ends up as this one message, and
            // nothing is logged.
            return UiOperationResult<T>.Failed("Impossibile leggere i dati. Verifica la connessione al database.");
        }
    }

    private static async Task<UiOperationResult<DebitoreDto>> WriteDebitoreAsync(
        Func<Task<AnagraficaWriteResult<DebitoreDto>>> operation)
    {
        try
        {
            var result = await operation();
            // A write counts as successful only when Value is non-null. Success with a null Value
            // falls to the default arm, as does any status not listed. For example, Duplicate on
            // create returns the same-name message and no DebitoreDto.
            return result.Status switch
            {
                AnagraficaWriteStatus.Success when result.Value is not null => UiOperationResult<DebitoreDto>.Ok(result.Value),
                AnagraficaWriteStatus.Duplicate => UiOperationResult<DebitoreDto>.Failed(
                    "Esiste già un soggetto con la stessa denominazione."),
                AnagraficaWriteStatus.ConcurrencyConflict => UiOperationResult<DebitoreDto>.Failed(
                    "Il soggetto è stato modificato da un altro utente. Ricarica i dati e riprova."),
                AnagraficaWriteStatus.NotFound => UiOperationResult<DebitoreDto>.Failed("Il soggetto non esiste più."),
                _ => UiOperationResult<DebitoreDto>.Failed("Operazione non completata.")
            };
        }
        catch (UnauthorizedAccessException exception)
        {
            // The permission text from CurrentUserOid reaches the page unchanged, while any other
            // exception gets the generic connection message below.
            return UiOperationResult<DebitoreDto>.Failed(exception.Message);
        }
        catch (Exception)
        {
            return UiOperationResult<DebitoreDto>.Failed("Operazione non completata. Verifica la connessione al database.");
        }
    }

    private static async Task<UiOperationResult<PosizioneDto>> WritePosizioneAsync(
        Func<Task<AnagraficaWriteResult<PosizioneDto>>> operation)
    {
        try
        {
            var result = await operation();
            // The mapping is the same as for debtors, with position wording. A null Value on
            // Success also yields the generic failure.
            return result.Status switch
            {
                AnagraficaWriteStatus.Success when result.Value is not null => UiOperationResult<PosizioneDto>.Ok(result.Value),
                AnagraficaWriteStatus.Duplicate => UiOperationResult<PosizioneDto>.Failed("Esiste già una posizione con la stessa descrizione."),
                AnagraficaWriteStatus.ConcurrencyConflict => UiOperationResult<PosizioneDto>.Failed(
                    "La posizione è stata modificata da un altro utente. Ricarica i dati e riprova."),
                AnagraficaWriteStatus.NotFound => UiOperationResult<PosizioneDto>.Failed("La posizione non esiste più."),
                _ => UiOperationResult<PosizioneDto>.Failed("Operazione non completata.")
            };
        }
        catch (UnauthorizedAccessException exception)
        {
            return UiOperationResult<PosizioneDto>.Failed(exception.Message);
        }
        catch (Exception)
        {
            return UiOperationResult<PosizioneDto>.Failed("Operazione non completata. Verifica la connessione al database.");
        }
    }
}
