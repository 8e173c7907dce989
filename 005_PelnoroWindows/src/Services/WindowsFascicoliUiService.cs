/*
 * Sits between the UI and the Fascicolo repository, turning each repository call into a
 * UiOperationResult that carries either a FascicoloDettaglioDto or an Italian message for the
 * user. Reads go straight to the repository. Every write first checks the session's write
 * permission, then validates the request locally, and only then calls the repository through
 * WriteAsync. WriteAsync maps the repository's status codes to messages and turns any exception
 * into a generic database error, so the UI never sees a thrown exception from these methods.
 */
using System.Linq;
using Pelnoro.Application.Fascicoli;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;

namespace Pelnoro.Windows.Services;

public sealed class WindowsFascicoliUiService(
    FascicoloRepository repository,
    DesktopAuthSession session
) : IFascicoliUiService
{
    /// <summary>
    /// A null result from the repository becomes the same "no longer exists" failure that Map uses
    /// for NotFound.
    /// </summary>
    public async Task<UiOperationResult<FascicoloDettaglioDto>> GetAsync(int oid)
    {
        try
        {
            var fascicolo = await repository.GetAsync(oid);
            return fascicolo is null
                ? UiOperationResult<FascicoloDettaglioDto>.Failed("Il Fascicolo non esiste più.")
                : UiOperationResult<FascicoloDettaglioDto>.Ok(fascicolo);
        }
        catch (Exception)
        {
            return DatabaseError();
        }
    }

    public async Task<UiOperationResult<IReadOnlyList<FascicoloCorrispondenzaDto>>> FindMatchesAsync(
        string? numeroArchivio,
        int posizioneOid,
        IEnumerable<int> debitoriOid,
        IEnumerable<int> creditoriOid,
        int esclusoOid = 0)
    {
        try
        {
            // Duplicate ids are removed before the query, so debitoriOid {3, 3, 5} is sent as [3,
            // 5].
            var matches = await repository.FindMatchesAsync(
                numeroArchivio,
                posizioneOid,
                debitoriOid.Distinct().ToArray(),
                creditoriOid.Distinct().ToArray(),
                esclusoOid
            );
            return UiOperationResult<IReadOnlyList<FascicoloCorrispondenzaDto>>.Ok(matches);
        }
        catch (Exception)
        {
            // Unlike the other methods, a failed search gets its own message rather than
            // DatabaseError.
            return UiOperationResult<IReadOnlyList<FascicoloCorrispondenzaDto>>.Failed(
                "Impossibile cercare i Fascicoli corrispondenti.");
        }
    }

    public async Task<UiOperationResult<FascicoloDettaglioDto>> UpdateIdentificationAsync(
        int fascicoloOid,
        SalvaIdentificazioneFascicoloRequest request)
    {
        // A non-null result from RequireWriteAccess is the failure to return, so permission is
        // checked before the request is validated.
        if (RequireWriteAccess() is { } accessError) return accessError;
        // The 80-character limit applies to the trimmed value, so "  A1  " counts as 2 characters,
        // while a blank or whitespace-only value is rejected outright.
        if (string.IsNullOrWhiteSpace(request.NumeroArchivio) ||
            request.NumeroArchivio.Trim().Length > 80 ||
            request.DebitoriOid.Count == 0 ||
            request.CreditoriOid.Count == 0 ||
            request.PosizioneOid <= 0 ||
            request.Versione <= 0)
        {
            return UiOperationResult<FascicoloDettaglioDto>.Failed(
                "Completa numero archivio, debitori, creditori e posizione.");
        }

        // The null-forgiving access on CurrentUser relies on RequireWriteAccess having already
        // returned null, which happens only when CurrentUser is set.
        return await WriteAsync(() => repository.UpdateIdentificationAsync(
            fascicoloOid, request, session.CurrentUser!.Oid));
    }

    public async Task<UiOperationResult<FascicoloDettaglioDto>> CreateAffidoAsync(
        int fascicoloOid,
        SalvaAffidoRequest request)
    {
        if (RequireWriteAccess() is { } accessError) return accessError;
        // Version is not required here, which differs from UpdateAffidoAsync.
        if (ValidateAffido(request) is { } error) return error;
        return await WriteAsync(() => repository.CreateAffidoAsync(
            fascicoloOid, request, session.CurrentUser!.Oid));
    }

    public async Task<UiOperationResult<FascicoloDettaglioDto>> UpdateAffidoAsync(
        int fascicoloOid,
        int affidoOid,
        SalvaAffidoRequest request)
    {
        if (RequireWriteAccess() is { } accessError) return accessError;
        if (ValidateAffido(request, requireVersion: true) is { } error) return error;
        return await WriteAsync(() => repository.UpdateAffidoAsync(
            fascicoloOid, affidoOid, request, session.CurrentUser!.Oid));
    }

    public async Task<UiOperationResult<FascicoloDettaglioDto>> DeleteAffidoAsync(
        int fascicoloOid,
        int affidoOid,
        EliminaAffidoRequest request)
    {
        if (RequireWriteAccess() is { } accessError) return accessError;
        // Delete checks only the version, with no ValidateAffido call, because
        // EliminaAffidoRequest carries no ID or date to check.
        if (request.Versione <= 0)
        {
            return UiOperationResult<FascicoloDettaglioDto>.Failed(
                "Versione dell'Affido non valida.");
        }

        return await WriteAsync(() => repository.DeleteAffidoAsync(
            fascicoloOid, affidoOid, request.Versione, session.CurrentUser!.Oid));
    }

    /// <summary>
    /// The generic type matches what the write methods return, so they can pass the failure
    /// straight back to the caller.
    /// </summary>
    private UiOperationResult<FascicoloDettaglioDto>? RequireWriteAccess()
    {
        return session.CanWriteData && session.CurrentUser is not null
            ? null
            : UiOperationResult<FascicoloDettaglioDto>.Failed(
                "L'utente non può modificare i dati.");
    }

    private static UiOperationResult<FascicoloDettaglioDto>? ValidateAffido(
        SalvaAffidoRequest request,
        bool requireVersion = false)
    {
        // Checks run in a fixed order and only the first failure is reported. With a blank ID and
        // a missing date, only the ID message appears.
        if (string.IsNullOrWhiteSpace(request.IdAffido))
            return UiOperationResult<FascicoloDettaglioDto>.Failed("L'ID Affido è obbligatorio.");
        if (request.IdAffido.Trim().Length > 80)
        {
            return UiOperationResult<FascicoloDettaglioDto>.Failed(
                "L'ID Affido non può superare 80 caratteri.");
        }
        if (!request.DataAffido.HasValue)
        {
            return UiOperationResult<FascicoloDettaglioDto>.Failed(
                "La data dell'Affido è obbligatoria.");
        }
        // Only updates pass requireVersion, so a create with Versione 0 passes this step.
        if (requireVersion && request.Versione <= 0)
        {
            return UiOperationResult<FascicoloDettaglioDto>.Failed(
                "Versione dell'Affido non valida.");
        }
        return null;
    }

    private static async Task<UiOperationResult<FascicoloDettaglioDto>> WriteAsync(
        Func<Task<FascicoloWriteResult>> operation)
    {
        try
        {
            // Awaiting inside the try means exceptions thrown asynchronously by the repository are
            // also caught here.
            return Map(await operation());
        }
        catch (Exception)
        {
            return DatabaseError();
        }
    }

    private static UiOperationResult<FascicoloDettaglioDto> Map(FascicoloWriteResult result)
    {
        // A Success status with a null Value matches no named case and falls through to the
        // generic "Operazione non completata." message. The same happens for any status that is
        // not listed.
        return result.Status switch
        {
            FascicoloWriteStatus.Success when result.Value is not null =>
                UiOperationResult<FascicoloDettaglioDto>.Ok(result.Value),
            FascicoloWriteStatus.NotFound =>
                UiOperationResult<FascicoloDettaglioDto>.Failed("Il Fascicolo non esiste più."),
            FascicoloWriteStatus.DuplicateAffido =>
                UiOperationResult<FascicoloDettaglioDto>.Failed(
                    "Esiste già un Affido con lo stesso ID in questo Fascicolo."),
            FascicoloWriteStatus.DuplicateNumeroArchivio =>
                UiOperationResult<FascicoloDettaglioDto>.Failed(
                    "Esiste già un Fascicolo con lo stesso numero archivio."),
            FascicoloWriteStatus.InvalidReference =>
                UiOperationResult<FascicoloDettaglioDto>.Failed(
                    "Verifica debitori, creditori e posizione."),
            FascicoloWriteStatus.ConcurrencyConflict =>
                UiOperationResult<FascicoloDettaglioDto>.Failed(
                    "L'Affido è stato modificato da un altro utente. Ricarica e riprova."),
            FascicoloWriteStatus.LastAffido =>
                UiOperationResult<FascicoloDettaglioDto>.Failed(
                    "Il Fascicolo deve contenere almeno un Affido."),
            _ => UiOperationResult<FascicoloDettaglioDto>.Failed("Operazione non completata.")
        };
    }

    /// <summary>
    /// Shared by GetAsync and WriteAsync for any exception, whatever caused it.
    /// </summary>
    private static UiOperationResult<FascicoloDettaglioDto> DatabaseError() =>
        UiOperationResult<FascicoloDettaglioDto>.Failed(
            "Operazione non completata. Verifica la connessione al database.");
}
