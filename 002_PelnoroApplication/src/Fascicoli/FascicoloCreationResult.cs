/*
 * Pairs a creation status with the new fascicolo's oid; the factory methods set the status, and
 * every non-success result carries oid 0.
 */
namespace Pelnoro.Application.Fascicoli;

public sealed record FascicoloCreationResult(
    FascicoloCreationStatus Status,
    int FascicoloOid)
{
    /// <summary>
    /// Only this factory keeps a caller-supplied oid.
    /// </summary>
    public static FascicoloCreationResult Succeeded(int oid) =>
        new(FascicoloCreationStatus.Success, oid);

    public static FascicoloCreationResult DuplicateNumeroArchivio() =>
        new(FascicoloCreationStatus.DuplicateNumeroArchivio, 0);

    public static FascicoloCreationResult DuplicateAffido() =>
        new(FascicoloCreationStatus.DuplicateAffido, 0);

    public static FascicoloCreationResult InvalidReference() =>
        new(FascicoloCreationStatus.InvalidReference, 0);
}
