using Pelnoro.Application.Ricorsi;
using Pelnoro.Shared.Ricorsi;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;

namespace Pelnoro.Windows.Services;

/// <summary>
/// Adapts RicorsoRepository to the UI: reads and writes return a UiOperationResult with an Italian
/// message, and a ricorso is created only by a user who may write.
/// </summary>
public sealed class WindowsRicorsiUiService(
    RicorsoRepository repository,
    DesktopAuthSession session
) : IRicorsiUiService
{
    public async Task<UiOperationResult<IReadOnlyList<RicorsoElencoDto>>> SearchAsync(int limit = 200)
    {
        try
        {
            return UiOperationResult<IReadOnlyList<RicorsoElencoDto>>.Ok(
                await repository.SearchAsync(limit, CancellationToken.None));
        }
        catch (Exception)
        {
            return UiOperationResult<IReadOnlyList<RicorsoElencoDto>>.Failed(
                "Impossibile leggere i ricorsi. Verifica la connessione al database.");
        }
    }

    public async Task<UiOperationResult<RicorsoDettaglioDto>> GetAsync(int oid)
    {
        try
        {
            var ricorso = await repository.GetAsync(oid, CancellationToken.None);
            return ricorso is null
                ? UiOperationResult<RicorsoDettaglioDto>.Failed("Il ricorso non esiste più.")
                : UiOperationResult<RicorsoDettaglioDto>.Ok(ricorso);
        }
        catch (Exception)
        {
            return DatabaseError();
        }
    }

    public async Task<UiOperationResult<RicorsoDettaglioDto>> CreateAsync(CreaRicorsoRequest request)
    {
        if (!session.CanWriteData || session.CurrentUser is null)
        {
            return UiOperationResult<RicorsoDettaglioDto>.Failed("L'utente non può modificare i dati.");
        }

        try
        {
            return Map(await repository.CreateAsync(request, session.CurrentUser.Oid, CancellationToken.None));
        }
        catch (Exception)
        {
            return DatabaseError();
        }
    }

    private static UiOperationResult<RicorsoDettaglioDto> Map(RicorsoCreateResult result) => result.Status switch
    {
        RicorsoCreateStatus.Success when result.Value is not null => UiOperationResult<RicorsoDettaglioDto>.Ok(result.Value),
        RicorsoCreateStatus.DuplicateAffido => UiOperationResult<RicorsoDettaglioDto>.Failed("Gli ID Affido devono essere univoci all'interno del Fascicolo."),
        RicorsoCreateStatus.DuplicateNumeroArchivio => UiOperationResult<RicorsoDettaglioDto>.Failed("Esiste già un Fascicolo con lo stesso numero archivio."),
        RicorsoCreateStatus.DuplicateRicorso => UiOperationResult<RicorsoDettaglioDto>.Failed("Esiste già un ricorso per questo Fascicolo."),
        RicorsoCreateStatus.InvalidReference => UiOperationResult<RicorsoDettaglioDto>.Failed("Il Fascicolo deve avere identificazione completa e almeno un Affido."),
        _ => UiOperationResult<RicorsoDettaglioDto>.Failed("Operazione non completata.")
    };

    private static UiOperationResult<RicorsoDettaglioDto> DatabaseError() =>
        UiOperationResult<RicorsoDettaglioDto>.Failed("Operazione non completata. Verifica la connessione al database.");
}
