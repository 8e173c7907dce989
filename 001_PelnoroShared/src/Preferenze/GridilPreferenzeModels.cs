namespace Pelnoro.Shared.Preferenze;

public enum GridSortDirection
{
    None,
    Ascending,
    Descending
}

public enum OperazioneSelezioneGriglia
{
    /// <summary>
    /// Numbering starts at 1, so default(0) matches no defined operation.
    /// </summary>
    ImpostaRiga = 1,
    SelezionaRisultati = 2,
    DeselezionaTutto = 3
}
