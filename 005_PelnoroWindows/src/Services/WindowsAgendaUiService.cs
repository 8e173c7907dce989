/*
 * Exposes the Agenda use case to the renderer as UiOperationResult values rather than exceptions.
 * Each call reads the signed-in user from the desktop session, passes its Oid to AgendaService and
 * runs the work through EseguiAsync, which turns AgendaException and Firebird errors into failure
 * messages. Writing calls first pass through ScriviAsync, which also requires write permission.
 * The Excel export skips this chain and leaves error handling and the save dialog to
 * WindowsExcelExport.
 */
using Pelnoro.Application.Agenda;
using Pelnoro.Shared.Agenda;
using Pelnoro.Shared.Preferenze;
using Pelnoro.UI.Services;
using Microsoft.Extensions.Logging;

namespace Pelnoro.Windows.Services;

/// <summary>Adatta il use case Agenda ai risultati osservabili del renderer.</summary>
public sealed class WindowsAgendaUiService(
    AgendaService agenda,
    Auth.DesktopAuthSession session,
    Microsoft.Extensions.Logging.ILogger<WindowsAgendaUiService> logger) : IAgendaUiService
{
    /// <summary>
    /// Searching needs only a signed-in user, not write permission.
    /// </summary>
    public Task<UiOperationResult<AgendaPaginaDto>> CercaAsync(AgendaRicercaRequest richiesta) =>
        PerUtenteAsync(utente => agenda.CercaAsync(richiesta, utente, CancellationToken.None));

    public Task<UiOperationResult<bool>> EsportaExcelAsync(AgendaRicercaRequest richiesta)
    {
        // The user is checked here directly because the result comes from WindowsExcelExport,
        // which has its own error handling, rather than from EseguiAsync.
        var utente = session.CurrentUser;
        return utente is null
            ? Task.FromResult(UiOperationResult<bool>.Failed("Nessun utente autenticato."))
            : WindowsExcelExport.SalvaEApriAsync(
                "Esporta agenda",
                () => agenda.EsportaExcelAsync(richiesta, utente.Oid, CancellationToken.None));
    }

    public Task<UiOperationResult<AgendaColori>> SalvaColoriAsync(AgendaColori colori) =>
        ScriviAsync(_ => agenda.SalvaColoriAsync(colori, CancellationToken.None));

    public Task<UiOperationResult<bool>> AggiornaSelezioneAsync(AggiornaSelezioneGrigliaRequest<AgendaRicercaRequest> richiesta) =>
        PerUtenteAsync(async utente =>
        {
            // A false answer from the service is raised as an AgendaException, so EseguiAsync
            // returns it as an ordinary failure with this message.
            if (!await agenda.AggiornaSelezioneAsync(richiesta, utente, CancellationToken.None))
            {
                throw new AgendaException("Selezione scadenze non valida.", false);
            }

            return true;
        });

    public Task<UiOperationResult<ScadenzaAgendaDto>> SalvaScadenzaAsync(SalvaScadenzaAgendaRequest request) =>
        ScriviAsync(utente => agenda.SalvaScadenzaAsync(request, utente, CancellationToken.None));

    public Task<UiOperationResult<ScadenzaAgendaDto>> ArchiviaAsync(ArchiviaScadenzaAgendaRequest request) =>
        ScriviAsync(utente => agenda.ArchiviaAsync(request, utente, CancellationToken.None));

    public Task<UiOperationResult<IReadOnlyList<AvvocatoAgendaDto>>> AvvocatiAsync() =>
        EseguiAsync(() => agenda.AvvocatiAsync(CancellationToken.None));

    public Task<UiOperationResult<AvvocatoAgendaDto>> SalvaAvvocatoAsync(SalvaAvvocatoAgendaRequest request) =>
        ScriviAsync(utente => agenda.SalvaAvvocatoAsync(request, utente, CancellationToken.None));

    /// <summary>
    /// Reading clients from a file still goes through ScriviAsync, so a read-only profile gets the
    /// consultation-only failure. The synchronous read runs on the thread pool.
    /// </summary>
    public Task<UiOperationResult<IReadOnlyList<AgendaClienteImportDto>>> LeggiClientiAsync(AgendaFileRequest request) =>
        ScriviAsync(_ => Task.Run(() => agenda.LeggiClienti(request.File)));

    /// <summary>
    /// Task.Run with an async lambda unwraps to the inner task, so the import starts off the
    /// calling thread while its result and exceptions still reach EseguiAsync.
    /// </summary>
    public Task<UiOperationResult<AgendaEsitoImportDto>> ImportaAsync(AgendaImportRequest request, bool conferma) =>
        ScriviAsync(utente => Task.Run(() => agenda.ImportaAsync(request, conferma, utente, CancellationToken.None)));

    private Task<UiOperationResult<T>> ScriviAsync<T>(Func<int, Task<T>> operazione)
    {
        // Permission is checked before the user, so a read-only session gets this message even
        // when no user is set.
        if (!session.CanWriteData)
        {
            return Task.FromResult(UiOperationResult<T>.Failed("Il tuo profilo è abilitato alla sola consultazione."));
        }

        return PerUtenteAsync(operazione);
    }

    private Task<UiOperationResult<T>> PerUtenteAsync<T>(Func<int, Task<T>> operazione)
    {
        var utente = session.CurrentUser;
        return utente is null
            ? Task.FromResult(UiOperationResult<T>.Failed("Nessun utente autenticato."))
            : EseguiAsync(() => operazione(utente.Oid));
    }

    private async Task<UiOperationResult<T>> EseguiAsync<T>(Func<Task<T>> operazione)
    {
        try
        {
            // Exceptions of any type other than the two caught below propagate to the caller.
            return UiOperationResult<T>.Ok(await operazione());
        }
        catch (AgendaException exception)
        {
            return UiOperationResult<T>.Failed(exception.Message);
        }
        catch (FirebirdSql.Data.FirebirdClient.FbException exception)
        {
            // Only the Firebird error code is logged, not the exception message, and the user sees
            // a fixed text.
            logger.LogError("Operazione Agenda non completata. Codice Firebird {ErrorCode}.", exception.ErrorCode);
            return UiOperationResult<T>.Failed(
                "Operazione Agenda non riuscita. Verifica la connessione e la versione dello schema del database.");
        }
    }
}
