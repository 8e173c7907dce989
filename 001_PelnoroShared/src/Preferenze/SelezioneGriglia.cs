namespace Pelnoro.Shared.Preferenze;

public enum OperazioneSelezioneGriglia
{
    /// <summary>
    /// Numbering starts at 1, so default(0) matches no defined operation.
    /// </summary>
    ImpostaRiga = 1,
    SelezionaRisultati = 2,
    DeselezionaTutto = 3
}

/// <summary>
/// Converte la conferma di un control di selezione multipla. <c>-1</c> è ammesso solo per
/// "Da assegnare" della griglia fascicoli, dove rappresenta il filtro aggregato null/vuoto.
/// </summary>
public static class FiltriGriglia
{
    /// <summary>
    /// A null or empty array falls back to precedente. Ids of 0 or less are dropped, except -1 when
    /// ammettiDaAssegnare is set. Example: ([3,3,0,-1], 0, true) gives [3,-1], and ([], 5) gives
    /// [5].
    /// </summary>
    public static int[] LeggiOid(int[]? multipli, int precedente, bool ammettiDaAssegnare = false)
        => (multipli is { Length: > 0 } ? multipli : [precedente])
           .Where(oid => oid > 0 || ammettiDaAssegnare && oid == -1)
           .Distinct()
           .ToArray();
}

/// <summary>
/// Aggiornamento unico della selezione griglia. Nel solo caso
/// <see cref="OperazioneSelezioneGriglia.SelezionaRisultati"/> il client invia anche i filtri effettivi;
/// l'API ricava il perimetro e il server aggiorna PreferenzeUtente atomicamente.
/// </summary>
/// <typeparam name="TFiltro">DTO dei filtri della griglia in guida.</typeparam>
public sealed record AggiornaSelezioneGrigliaRequest<TFiltro>(OperazioneSelezioneGriglia Operazione)
    where TFiltro : class
{
    public int Oid { get; init; }
    public string? TipoProcedura { get; init; }
    public bool Selezionata { get; init; }
    public TFiltro? Filtri { get; init; }
}
