namespace Pelnoro.Shared.Fascicoli;

/// <summary>Affido gestito inline nel Fascicolo.</summary>
public sealed record AffidoDto(
    int Oid,
    int FascicoloOid,
    string IdAffido,
    DateOnly DataAffido,
    int Versione);
