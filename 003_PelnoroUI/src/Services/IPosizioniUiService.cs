/*
 * Follows the debitori service shape for posizioni: search with an inactive filter and a default
 * limit of 50, plus create, update and active-state changes by oid.
 */
using Pelnoro.Shared.Anagrafiche;

namespace Pelnoro.UI.Services;

public interface IPosizioniUiService
{
    Task<UiOperationResult<IReadOnlyList<PosizioneDto>>> SearchAsync(string? search, bool includeInactive, int limit = 50);
    Task<UiOperationResult<PosizioneDto>> CreateAsync(SalvaPosizioneRequest request);
    Task<UiOperationResult<PosizioneDto>> UpdateAsync(int oid, SalvaPosizioneRequest request);
    Task<UiOperationResult<PosizioneDto>> SetActiveAsync(int oid, AggiornaStatoAnagraficaRequest request);
}
