namespace Pelnoro.Shared.Agenda;

/// <summary>
/// Risultato di un'importazione: riporta se le righe sono state importate, il
/// riepilogo e le righe ancora da verificare.
/// </summary>
/// <param name="Importato">
/// <c>true</c> quando le righe sono state importate.
/// </param>
public sealed record AgendaEsitoImportDto(
    bool Importato,
    AgendaRiepilogoImportDto Riepilogo,
    IReadOnlyList<AgendaRigaDaVerificareDto> RigheDaVerificare);
