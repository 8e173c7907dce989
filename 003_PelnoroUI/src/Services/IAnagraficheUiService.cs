/*
 * Declares UI operations on debitori: a text search with an inactive filter and a default limit of
 * 50, plus create, update and active-state changes by oid.
 */
using Pelnoro.Shared.Anagrafiche;

namespace Pelnoro.UI.Services;

public interface IAnagraficheUiService
{
    Task<UiOperationResult<IReadOnlyList<DebitoreDto>>> SearchAsync(string? search, bool includeInactive, int limit = 50);
    Task<UiOperationResult<DebitoreDto>> CreateAsync(SalvaDebitoreRequest request);
    Task<UiOperationResult<DebitoreDto>> UpdateAsync(int oid, SalvaDebitoreRequest request);
    Task<UiOperationResult<DebitoreDto>> SetActiveAsync(int oid, AggiornaStatoAnagraficaRequest request);
}
