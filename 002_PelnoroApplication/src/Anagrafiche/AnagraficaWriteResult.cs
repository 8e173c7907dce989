/*
 * Immutable outcome of an anagrafica write: a status plus a value, where only Succeeded carries
 * one and the other factories leave Value at its default.
 */
namespace Pelnoro.Application.Anagrafiche;

public sealed record AnagraficaWriteResult<T>(AnagraficaWriteStatus Status, T? Value)
{
    public static AnagraficaWriteResult<T> Succeeded(T value) => new(AnagraficaWriteStatus.Success, value);

    public static AnagraficaWriteResult<T> NotFound() => new(AnagraficaWriteStatus.NotFound, default);

    public static AnagraficaWriteResult<T> Duplicate() => new(AnagraficaWriteStatus.Duplicate, default);

    public static AnagraficaWriteResult<T> ConcurrencyConflict() => new(AnagraficaWriteStatus.ConcurrencyConflict, default);
}
