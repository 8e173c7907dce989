/*
 * Lists ricorsi with a default limit of 200, loads one by oid as detail, and creates new ones.
 */
using Pelnoro.Shared.Ricorsi;

namespace Pelnoro.UI.Services;

public interface IRicorsiUiService
{
    Task<UiOperationResult<IReadOnlyList<RicorsoElencoDto>>> SearchAsync(int limit = 200);
    Task<UiOperationResult<RicorsoDettaglioDto>> GetAsync(int oid);
    Task<UiOperationResult<RicorsoDettaglioDto>> CreateAsync(CreaRicorsoRequest request);
}
