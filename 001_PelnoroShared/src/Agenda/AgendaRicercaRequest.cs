using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Shared.Agenda;

/// <summary>
/// Criteri di ricerca della griglia agenda, inclusa pagina richiesta.
/// </summary>
public sealed record AgendaRicercaRequest
{
    /// <summary>
    /// Emesso quando la data «Da» è successiva ad «A».
    /// </summary>
    public const string ErroreIntervalloTermine =
        "La data «Da» deve essere precedente o uguale alla data «A».";

    public string? Cerca { get; init; }

    public int PosizioneOid { get; init; }

    public int ResponsabileOid { get; init; }

    public string? Stato { get; init; }

    /// <summary>
    /// Posizioni dei contratti di fornitura; supera il singolo valore di
    /// <see cref="PosizioneOid"/> quando è presente.
    /// </summary>
    public int[] PosizioniOid { get; init; } = [];

    /// <summary>
    /// Responsabili dei contratti di fornitura; supera il singolo valore di
    /// <see cref="ResponsabileOid"/> quando è presente.
    /// </summary>
    public int[] ResponsabiliOid { get; init; } = [];

    public string[] Stati { get; init; } = [];

    /// <summary>
    /// Filtro sul termine del contratto applicato alla ricerca.
    /// </summary>
    public AgendaFiltroTermine Termine { get; init; }

    /// <summary>
    /// Estremo iniziale usato con <see cref="AgendaFiltroTermine.Intervallo"/>.
    /// </summary>
    public DateOnly? TermineDa { get; init; }

    /// <summary>
    /// Estremo finale usato con <see cref="AgendaFiltroTermine.Intervallo"/>.
    /// </summary>
    public DateOnly? TermineA { get; init; }

    /// <summary>
    /// Defaults to true, so a request that leaves it unset includes active rows.
    /// </summary>
    public bool Attive { get; init; } = true;

    public bool Archiviate { get; init; }

    public string? Ordinamento { get; init; }

    public int Offset { get; init; }

    /// <summary>
    /// Limita il risultato alle righe selezionate.
    /// </summary>
    public bool SoloSelezionate { get; init; }

    /// <returns>
    /// Posizioni effettive della ricerca.
    /// </returns>
    public int[] LeggiPosizioni()
    {
        return FiltriGriglia.LeggiOid(
            PosizioniOid,
            PosizioneOid,
            ammettiDaAssegnare: false);
    }

    /// <returns>
    /// Responsabili effettivi della ricerca.
    /// </returns>
    public int[] LeggiResponsabili()
    {
        // Managers pass true for ammettiDaAssegnare, while positions pass false.
        return FiltriGriglia.LeggiOid(
            ResponsabiliOid,
            ResponsabileOid,
            ammettiDaAssegnare: true);
    }

    /// <returns>
    /// Stati effettivi, rimuovendo duplicati e voci vuote. Se l'array è vuoto o
    /// assente, vale lo stato singolo normalizzato.
    /// </returns>
    public string[] LeggiStati()
    {
        // A null or empty Stati array falls back to the single Stato, so an array with only blank
        // entries can still yield an empty result.
        if (Stati is not { Length: > 0 })
        {
            var statoSingolo = AgendaStati.Normalizza(Stato);
            return statoSingolo is    null
                 ? []
                 : [statoSingolo];
        }

        // Each entry is normalized before Distinct, so values that normalize to the same state
        // count once, and entries that normalize to null are dropped by OfType.
        return Stati.Select(AgendaStati.Normalizza)
                    .OfType<string>()
                    .Distinct()
                    .ToArray();
    }

    /// <summary>
    /// <c>true</c> se il filtro è un intervallo con la data «Da» successiva ad
    /// «A»; <c>false</c> in ogni altro caso, anche quando un estremo è assente.
    /// </summary>
    public bool IntervalloTermineInvertito()
    {
        // Equal dates are not inverted, for example from 9 March to 9 March gives false. Any
        // filter other than Intervallo also gives false, whatever dates are set.
        return Termine == AgendaFiltroTermine.Intervallo
            && TermineDa is { } da
            && TermineA is { } a
            && da > a;
    }
}
