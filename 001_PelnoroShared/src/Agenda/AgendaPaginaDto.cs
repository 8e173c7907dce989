/*
 * Record for one page of agenda deadlines, with summary and filter options.
 */
namespace Pelnoro.Shared.Agenda;

public sealed record AgendaPaginaDto(
    IReadOnlyList<ScadenzaAgendaDto> Scadenze,
    bool Altre,
    DateOnly Oggi,
    AgendaRiepilogoGrigliaDto Riepilogo,
    AgendaFiltriGrigliaDto Opzioni)
{
    /// <summary>
    /// Outside the constructor, so it is set only by an initializer or a with-expression.
    /// </summary>
    public AgendaColori Colori { get; init; }
}
