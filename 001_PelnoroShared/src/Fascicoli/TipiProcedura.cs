/*
 * String codes for procedure types, written in upper-case snake case.
 */
namespace Pelnoro.Shared.Fascicoli;

public static class TipiProcedura
{
    /// <summary>
    /// As const values, they are compiled into callers, so changing one means rebuilding them too.
    /// </summary>
    public const string RicorsoDecretoIngiuntivo = "RICORSO_DECRETO_INGIUNTIVO";
    public const string Opposizione = "OPPOSIZIONE";
    public const string PignoramentoPressoTerzi = "PIGNORAMENTO_PRESSO_TERZI";
    public const string PignoramentoMobiliare = "PIGNORAMENTO_MOBILIARE";
}
