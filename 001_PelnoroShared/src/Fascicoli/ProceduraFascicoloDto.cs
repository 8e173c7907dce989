namespace Pelnoro.Shared.Fascicoli;

/// <summary>Riepilogo di una Procedura visibile all'interno della scheda Fascicolo.</summary>
/// <param name="Oid">Identificativo persistente della Procedura.</param>
/// <param name="Tipo">Tipo tecnico restituito dal backend.</param>
/// <param name="TipoDescrizione">Descrizione visualizzata della Procedura.</param>
/// <param name="Riferimento">Riferimento scelto dall'utente.</param>
/// <param name="Stato">Stato attuale della Procedura.</param>
public sealed record ProceduraFascicoloDto(
    int Oid,
    string Tipo,
    string TipoDescrizione,
    string Riferimento,
    string Stato);
