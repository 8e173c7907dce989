/*
 * Holds the filter, paging and sort parameters for querying the pratiche list. The debtor,
 * position and phase filters each come both as a single Oid and as an Oid array.
 */
namespace Pelnoro.Shared.Pratiche;

public sealed class PraticheSearchOptions
{
    /// <summary>
    /// The null! initialiser only silences nullability warnings, so a caller that never sets this
    /// property leaves it null.
    /// </summary>
    public string TipoProcedura { get; set; } = null!;
    public string? Search { get; set; }
    public string Stati { get; set; } = "ATTIVA";
    public int DebitoreOid { get; set; }
    public int[] DebitoriOid { get; set; } = [];
    public int PosizioneOid { get; set; }
    public int[] PosizioniOid { get; set; } = [];
    public int FaseOid { get; set; }
    public int[] FasiOid { get; set; } = [];
    public string? StatoScadenza { get; set; }
    /// <summary>
    /// By default a page holds 50 rows starting at offset 0.
    /// </summary>
    public int PageSize { get; set; } = 50;
    public int Offset { get; set; }
    public string? Sort { get; set; }
    public bool SoloSelezionate { get; set; }
}
