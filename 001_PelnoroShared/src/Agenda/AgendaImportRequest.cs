namespace Pelnoro.Shared.Agenda;

/// <summary>
/// Righe Excel decise nella finestra client e, quando richiesto, la scelta del cliente per i conflitti che altrimenti resterebbero da non applicare.
/// </summary>
/// <param name="File">Workbook temporaneo già caricato dal client.</param>
/// <param name="Clienti">Mapping cliente confermati dall'utente prima dell'applicazione.</param>
/// <param name="Decisioni">Decisioni dell'utente per le righe segnalate per verifica.</param>
public sealed record AgendaImportRequest(
    byte[] File,
    IReadOnlyList<string> Clienti,
    IReadOnlyList<AgendaDecisioneImportDto> Decisioni);
