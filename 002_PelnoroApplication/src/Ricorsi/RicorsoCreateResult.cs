/*
 * Reports the outcome of creating a ricorso as a status plus a detail DTO, which the factories set
 * only on success.
 */
using Pelnoro.Shared.Ricorsi;

namespace Pelnoro.Application.Ricorsi;

/// <summary>
/// The constructor does not check that Status and Value match, so callers that build the record
/// directly can pair any status with any Value.
/// </summary>
public sealed record RicorsoCreateResult(RicorsoCreateStatus Status, RicorsoDettaglioDto? Value)
{
    public static RicorsoCreateResult Succeeded(RicorsoDettaglioDto value) => new(RicorsoCreateStatus.Success, value);
    /// <summary>
    /// Every failure factory leaves Value null.
    /// </summary>
    public static RicorsoCreateResult DuplicateAffido() => new(RicorsoCreateStatus.DuplicateAffido, null);
    public static RicorsoCreateResult DuplicateNumeroArchivio() => new(RicorsoCreateStatus.DuplicateNumeroArchivio, null);
    public static RicorsoCreateResult DuplicateRicorso() => new(RicorsoCreateStatus.DuplicateRicorso, null);
    public static RicorsoCreateResult InvalidReference() => new(RicorsoCreateStatus.InvalidReference, null);
}
