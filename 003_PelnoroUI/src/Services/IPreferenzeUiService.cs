/*
 * Reads the user preferences and updates them either in general or for pratiche, each call
 * returning PreferenzeUtenteDto.
 */
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.UI.Services;

public interface IPreferenzeUiService
{
    Task<UiOperationResult<PreferenzeUtenteDto>> GetAsync();
    Task<UiOperationResult<PreferenzeUtenteDto>> UpdateAsync(AggiornaPreferenzeUtenteRequest request);
    Task<UiOperationResult<PreferenzeUtenteDto>> UpdatePracticesAsync(AggiornaPreferenzePraticheRequest request);
}
