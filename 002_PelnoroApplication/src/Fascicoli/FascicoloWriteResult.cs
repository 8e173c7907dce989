/*
 * Pairs a FascicoloWriteStatus with the file detail through one factory per status: only Succeeded
 * carries a value, the others leave Value null, so callers check Status before reading Value.
 */
using Pelnoro.Shared.Fascicoli;

namespace Pelnoro.Application.Fascicoli;

public sealed record FascicoloWriteResult(
    FascicoloWriteStatus Status,
    FascicoloDettaglioDto? Value)
{
    /// <summary>
    /// The only factory that sets Value; it does not test the argument for null.
    /// </summary>
    public static FascicoloWriteResult Succeeded(FascicoloDettaglioDto value) => new(FascicoloWriteStatus.Success, value);
    public static FascicoloWriteResult NotFound() => new(FascicoloWriteStatus.NotFound, null);
    public static FascicoloWriteResult DuplicateAffido() => new(FascicoloWriteStatus.DuplicateAffido, null);
    public static FascicoloWriteResult DuplicateNumeroArchivio() => new(FascicoloWriteStatus.DuplicateNumeroArchivio, null);
    public static FascicoloWriteResult InvalidReference() => new(FascicoloWriteStatus.InvalidReference, null);
    public static FascicoloWriteResult ConcurrencyConflict() => new(FascicoloWriteStatus.ConcurrencyConflict, null);
    public static FascicoloWriteResult LastAffido() => new(FascicoloWriteStatus.LastAffido, null);
}
