/*
 * Declares UI operations on a fascicolo: loading its detail by oid, updating identification, and
 * adding, changing or deleting affidi. Each of these calls returns the full FascicoloDettaglioDto.
 */
using Pelnoro.Shared.Fascicoli;

namespace Pelnoro.UI.Services;

public interface IFascicoliUiService
{
    Task<UiOperationResult<FascicoloDettaglioDto>> GetAsync(int oid);
    /// <summary>
    /// Matches are looked up by numeroArchivio, posizione, debitori and creditori, and esclusoOid
    /// defaults to 0 when it is not passed.
    /// </summary>
    Task<UiOperationResult<IReadOnlyList<FascicoloCorrispondenzaDto>>> FindMatchesAsync(
        string numeroArchivio,
        int posizioneOid,
        IEnumerable<int> debitoriOid,
        IEnumerable<int> creditoriOid,
        int esclusoOid = 0);
    Task<UiOperationResult<FascicoloDettaglioDto>> UpdateIdentificationAsync(
        int fascicoloOid,
        SalvaIdentificazioneFascicoloRequest request);
    Task<UiOperationResult<FascicoloDettaglioDto>> CreateAffidoAsync(int fascicoloOid, SalvaAffidoRequest request);
    Task<UiOperationResult<FascicoloDettaglioDto>> UpdateAffidoAsync(int fascicoloOid, int affidoOid, SalvaAffidoRequest request);
    Task<UiOperationResult<FascicoloDettaglioDto>> DeleteAffidoAsync(int fascicoloOid, int affidoOid, EliminaAffidoRequest request);
}
