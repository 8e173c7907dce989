using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Shared.Fascicoli;

/// <summary>
/// Candidato mostrato al Posizionista prima di riaprire un archivio già monitorato.
/// Carica solo le informazioni necessarie a riconoscere e selezionare il fascicolo.
/// </summary>
public sealed class FascicoloCorrispondenzaDto
{
    public int Oid { get; init; }
    public int PosizioneOid { get; init; }
    public string NumeroArchivio { get; init; } = string.Empty;
    /// <summary>
    /// Empty defaults let a candidate without subjects be listed and enumerated without null
    /// checks.
    /// </summary>
    public IReadOnlyList<SoggettoProceduraDto> Debitori { get; init; } = Array.Empty<SoggettoProceduraDto>();
    public IReadOnlyList<SoggettoProceduraDto> Creditori { get; init; } = Array.Empty<SoggettoProceduraDto>();
    public string Posizione { get; init; } = string.Empty;
    public bool NumeroArchivioEsatto { get; init; }
    public int Punteggio { get; init; }
}
