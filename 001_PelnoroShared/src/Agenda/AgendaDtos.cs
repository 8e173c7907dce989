/*
 * Declares agenda deadline filter and sort choices, plus fixed numeric import limits.
 */
namespace Pelnoro.Shared.Agenda;

public enum AgendaFiltroTermine
{
    Tutti,
    EntroSetteGiorni,
    Superati,
    Oggi,
    Imminenti,
    Regolari,
    Intervallo
}

public enum AgendaOrdinamento
{
    Termine,
    Posizione,
    Oggetto,
    Responsabile,
    Stato
}

public static class AgendaImportLimiti
{
    /// <summary>
    /// 5 * 1024 * 1024 is 5,242,880 bytes; the request cap below is 16,777,216.
    /// </summary>
    public const int MaxFileBytes = 5 * 1024 * 1024;
    public const int MaxRequestBytes = 16 * 1024 * 1024;
    public const int MaxRighe = 5000;
}
