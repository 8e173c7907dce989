/*
 * Declares UI operations on pratiche. It covers paged search with PraticheSearchOptions and saving
 * the grid selection typed by those same options. It also offers summary, phase and position
 * lookups filtered by an optional tipoProcedura, Excel export, and loading, creating, updating,
 * archiving or deleting a pratica by oid.
 */
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Shared.Pratiche;

namespace Pelnoro.UI.Services;

public interface IPraticheUiService
{
    Task<UiOperationResult<PratichePageDto>> SearchAsync(PraticheSearchOptions options);
    Task<UiOperationResult<bool>> AggiornaSelezioneAsync(
        Pelnoro.Shared.Preferenze.AggiornaSelezioneGrigliaRequest<PraticheSearchOptions> richiesta);
    Task<UiOperationResult<PraticheRiepilogoDto>> GetSummaryAsync(string? tipoProcedura);
    Task<UiOperationResult<IReadOnlyList<FasePraticaDto>>> GetPhasesAsync(string? tipoProcedura);
    Task<UiOperationResult<IReadOnlyList<PosizioneDto>>> GetPositionsAsync(string? tipoProcedura);
    /// <summary>
    /// Unlike the agenda export, this export takes no search request.
    /// </summary>
    Task<UiOperationResult<bool>> ExportExcelAsync();
    Task<UiOperationResult<PraticaDettaglioDto>> GetAsync(int oid);
    Task<UiOperationResult<PraticaDettaglioDto>> CreateAsync(SalvaPraticaRequest request);
    Task<UiOperationResult<PraticaDettaglioDto>> UpdateAsync(int oid, SalvaPraticaRequest request);
    Task<UiOperationResult<PraticaDettaglioDto>> SetArchivedAsync(int oid, AggiornaArchiviazionePraticaRequest request);
    Task<UiOperationResult<PraticaDettaglioDto>> SetDeletedAsync(int oid, AggiornaEliminazionePraticaRequest request);
}
