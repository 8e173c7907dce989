/*
 * Bundles calculation errors, phase code and timeline; valid when Errors is empty.
 */
namespace Pelnoro.Application.Pratiche;

public sealed record PraticaCalculationResult(
    IReadOnlyList<string> Errors,
    string PhaseCode,
    PraticaTimeline Timeline)
{
    public bool IsValid => Errors.Count == 0;
}
