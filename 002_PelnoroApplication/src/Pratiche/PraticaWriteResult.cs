/*
 * Carries the outcome of a write on a pratica as a status plus an optional detail DTO. Factory
 * methods build each outcome.
 */
using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Application.Pratiche;

public sealed record PraticaWriteResult(
    PraticaWriteStatus Status,
    PraticaDettaglioDto? Value)
{
    public static PraticaWriteResult Succeeded(PraticaDettaglioDto value) => new(PraticaWriteStatus.Success, value);
    /// <summary>
    /// Each non-success factory pairs its status with a null Value, so callers must check Status
    /// before reading Value.
    /// </summary>
    public static PraticaWriteResult NotFound() => new(PraticaWriteStatus.NotFound, null);
    public static PraticaWriteResult Duplicate() => new(PraticaWriteStatus.Duplicate, null);
    public static PraticaWriteResult DuplicateAffido() => new(PraticaWriteStatus.DuplicateAffido, null);
    public static PraticaWriteResult ConcurrencyConflict() => new(PraticaWriteStatus.ConcurrencyConflict, null);
    public static PraticaWriteResult InvalidReference() => new(PraticaWriteStatus.InvalidReference, null);
}
