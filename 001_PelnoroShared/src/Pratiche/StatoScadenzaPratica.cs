/*
 * String codes for a deadline's status.
 */
namespace Pelnoro.Shared.Pratiche;

public static class StatoScadenzaPratica
{
    /// <summary>
    /// The stored value ENTRO_7_GIORNI differs from the member name, so compare against this
    /// constant, not the name.
    /// </summary>
    public const string EntroSetteGiorni = "ENTRO_7_GIORNI";
    public const string Nessuna = "NESSUNA";
    public const string Regolare = "REGOLARE";
    public const string Imminente = "IMMINENTE";
    public const string Oggi = "OGGI";
    public const string Scaduta = "SCADUTA";
}
