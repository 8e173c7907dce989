namespace Pelnoro.Shared.Agenda;

/// <summary>
/// Opzione disponibile per il filtro Posizione o Responsabile.
/// </summary>
public sealed record AgendaOpzioneFiltroDto(int Oid, string Nome);

/// <summary>
/// Insiemi selezionabili della griglia.
/// </summary>
public sealed record AgendaFiltriGrigliaDto(
    IReadOnlyList<AgendaOpzioneFiltroDto> Posizioni,
    IReadOnlyList<AgendaOpzioneFiltroDto> Responsabili);

/// <summary>
/// Conteggi delle schede della griglia agenda.
/// </summary>
public sealed record AgendaRiepilogoGrigliaDto(
    int Attive,
    int Imminenti,
    int Superate,
    int Archiviate);
