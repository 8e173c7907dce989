using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Shared.Fascicoli;

/// <summary>
/// Dettaglio Fascicolo con Posizione, Procedure collegate e Affidi.
/// </summary>
public sealed class FascicoloDettaglioDto
{
    public int Oid { get; init; }
    /// <summary>
    /// Version of the Fascicolo itself, expected back in
    /// SalvaIdentificazioneFascicoloRequest.Versione; each Affido carries its own version.
    /// </summary>
    public int Versione { get; init; }
    public int PosizioneOid { get; init; }
    public string NumeroArchivio { get; init; } = string.Empty;
    /// <summary>
    /// Collections default to empty arrays, so a detail without subjects is never null here.
    /// </summary>
    public IReadOnlyList<SoggettoProceduraDto> Debitori { get; init; } = Array.Empty<SoggettoProceduraDto>();
    public IReadOnlyList<SoggettoProceduraDto> Creditori { get; init; } = Array.Empty<SoggettoProceduraDto>();
    public string Posizione { get; init; } = string.Empty;
    public IReadOnlyList<ProceduraFascicoloDto> Procedure { get; init; } = Array.Empty<ProceduraFascicoloDto>();
    /// <summary>Affidi della scheda, ciascuno con la propria versione.</summary>
    public IReadOnlyList<AffidoDto> Affidi { get; init; } = Array.Empty<AffidoDto>();
}
