/*
 * Recourse request and read models: creation takes a fascicolo Oid and an optional new fascicolo;
 * list rows add affidi counts.
 */
namespace Pelnoro.Shared.Ricorsi;

public sealed class CreaRicorsoRequest
{
    public int FascicoloOid { get; set; }
    public Pelnoro.Shared.Fascicoli.CreaFascicoloRequest? NuovoFascicolo { get; set; }
}

public sealed record RicorsoDettaglioDto(int Oid, int FascicoloOid, int Versione, DateTime CreatoIl);

public sealed record RicorsoElencoDto(int Oid, int FascicoloOid, DateTime CreatoIl, int NumeroAffidi);
