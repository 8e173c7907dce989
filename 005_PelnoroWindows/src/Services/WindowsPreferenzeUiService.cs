/*
 * Serves the signed-in user's preferences to the UI. Every read and write goes through
 * ExecuteAsync, which supplies the user's Oid from DesktopAuthSession and turns a missing user or
 * any exception into a failed UiOperationResult.
 */
using Pelnoro.Application.Preferenze;
using Pelnoro.Shared.Preferenze;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;

namespace Pelnoro.Windows.Services;

public sealed class WindowsPreferenzeUiService : IPreferenzeUiService
{
    private readonly PreferenzeUtenteRepository repository;
    private readonly DesktopAuthSession session;

    public WindowsPreferenzeUiService(
        PreferenzeUtenteRepository repository,
        DesktopAuthSession session)
    {
        this.repository = repository;
        this.session = session;
    }

    public Task<UiOperationResult<PreferenzeUtenteDto>> GetAsync()
        => ExecuteAsync(oid => repository.GetAsync(oid, CancellationToken.None));

    public Task<UiOperationResult<PreferenzeUtenteDto>> UpdateAsync(
        AggiornaPreferenzeUtenteRequest request)
    {
        // The theme code must be one of TemiPelnoro.Codici. This check runs before the session
        // check, so an invalid theme is reported even when no user is signed in.
        if (!TemiPelnoro.Codici.Contains(request.CodiceTema))
        {
            return Task.FromResult(
                UiOperationResult<PreferenzeUtenteDto>.Failed(
                    "Tema non valido."));
        }

        return ExecuteAsync(oid => repository.SaveAsync(
            oid, request.CodiceTema, CancellationToken.None));
    }

    /// <summary>
    /// Filters and ordering are passed through without local validation.
    /// </summary>
    public Task<UiOperationResult<PreferenzeUtenteDto>> UpdatePracticesAsync(
        AggiornaPreferenzePraticheRequest request)
        => ExecuteAsync(oid => repository.SavePracticesAsync(
            oid, request.FiltriPratiche, request.OrdinamentoPratiche,
            CancellationToken.None));

    private async Task<UiOperationResult<PreferenzeUtenteDto>> ExecuteAsync(
        Func<int, Task<PreferenzeUtenteDto>> operation)
    {
        if (session.CurrentUser is null)
        {
            return UiOperationResult<PreferenzeUtenteDto>.Failed(
                "Nessun utente autenticato.");
        }

        try
        {
            return UiOperationResult<PreferenzeUtenteDto>.Ok(
                await operation(session.CurrentUser.Oid));
        }
        catch (Exception)
        {
            // GetAsync failures also get this save message, even though they are reads.
            return UiOperationResult<PreferenzeUtenteDto>.Failed(
                "Impossibile salvare le preferenze dell'utente.");
        }
    }
}
