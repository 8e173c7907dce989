/*
 * Declares the asynchronous agenda operations the UI depends on, each wrapped in a
 * UiOperationResult. Paged search and Excel export share one AgendaRicercaRequest. The other calls
 * save deadlines, colours, avvocati and grid selections, archive deadlines, or read and import
 * clients from a file.
 */
using Pelnoro.Shared.Agenda;

namespace Pelnoro.UI.Services;

public interface IAgendaUiService
{
    Task<UiOperationResult<AgendaPaginaDto>> CercaAsync(AgendaRicercaRequest richiesta);
    Task<UiOperationResult<bool>> EsportaExcelAsync(AgendaRicercaRequest richiesta);
    Task<UiOperationResult<AgendaColori>> SalvaColoriAsync(AgendaColori colori);
    /// <summary>
    /// The grid selection request is generic over the same AgendaRicercaRequest that searching
    /// uses.
    /// </summary>
    Task<UiOperationResult<bool>> AggiornaSelezioneAsync(
        Pelnoro.Shared.Preferenze.AggiornaSelezioneGrigliaRequest<AgendaRicercaRequest> richiesta);
    Task<UiOperationResult<ScadenzaAgendaDto>> SalvaScadenzaAsync(SalvaScadenzaAgendaRequest request);
    Task<UiOperationResult<ScadenzaAgendaDto>> ArchiviaAsync(ArchiviaScadenzaAgendaRequest request);
    Task<UiOperationResult<IReadOnlyList<AvvocatoAgendaDto>>> AvvocatiAsync();
    Task<UiOperationResult<AvvocatoAgendaDto>> SalvaAvvocatoAsync(SalvaAvvocatoAgendaRequest request);
    Task<UiOperationResult<IReadOnlyList<AgendaClienteImportDto>>> LeggiClientiAsync(AgendaFileRequest request);
    Task<UiOperationResult<AgendaEsitoImportDto>> ImportaAsync(AgendaImportRequest request, bool conferma);
}
