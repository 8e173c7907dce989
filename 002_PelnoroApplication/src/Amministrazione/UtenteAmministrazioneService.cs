using System.Security.Cryptography;
using Pelnoro.Shared.Amministrazione;
using Pelnoro.Shared.Auth;

namespace Pelnoro.Application.Amministrazione;

/// <summary>
/// User administration rules over UtenteAmministrazioneRepository: input and role checks, unique
/// names, version checks, and the guards that keep an active administrator (no self-deactivation,
/// no self-demotion, never the last active admin). New and reset passwords are generated here and
/// are already expired, so the user must change them at the next sign-in.
/// </summary>
public sealed class UtenteAmministrazioneService
{
    private const int TemporaryPasswordLength = 12;
    private const string Maiuscole = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Minuscole = "abcdefghijkmnpqrstuvwxyz";
    private const string Cifre = "23456789";
    private const string Speciali = "!#$%&*+-=?@";

    private static readonly IReadOnlySet<string> Ruoli = new HashSet<string>(StringComparer.Ordinal)
    {
        AppRoles.Admin,
        AppRoles.Operativo,
        AppRoles.SolaLettura
    };

    private readonly UtenteAmministrazioneRepository repository;
    private readonly PasswordHasher passwordHasher;

    public UtenteAmministrazioneService(UtenteAmministrazioneRepository repository, PasswordHasher passwordHasher)
    {
        this.repository = repository;
        this.passwordHasher = passwordHasher;
    }

    public Task<IReadOnlyList<UtenteAmministrazioneDto>> SearchAsync(string? search, string? role, bool includeInactive, int limit) =>
        repository.SearchAsync(search, role, includeInactive, limit, CancellationToken.None);

    public async Task<UtenteWriteResult<PasswordTemporaneaUtenteResponse>> CreateAsync(
        SalvaUtenteAmministrazioneRequest request,
        int actorOid)
    {
        var refused = await CheckRequestAsync<PasswordTemporaneaUtenteResponse>(request, 0);
        if (refused is not null)
        {
            return refused;
        }

        var password = GenerateTemporaryPassword();
        var oid = await repository.InsertAsync(
            request, passwordHasher.Hash(password), DateTime.UtcNow, actorOid, CancellationToken.None);
        var user = await repository.GetAsync(oid, CancellationToken.None);
        return user is null
            ? UtenteWriteResult<PasswordTemporaneaUtenteResponse>.Failed(UtenteWriteStatus.NotFound)
            : UtenteWriteResult<PasswordTemporaneaUtenteResponse>.Succeeded(new PasswordTemporaneaUtenteResponse(user, password));
    }

    public async Task<UtenteWriteResult<UtenteAmministrazioneDto>> UpdateAsync(
        int oid,
        SalvaUtenteAmministrazioneRequest request,
        int actorOid)
    {
        var refused = await CheckRequestAsync<UtenteAmministrazioneDto>(request, oid);
        if (refused is not null)
        {
            return refused;
        }

        var current = await repository.GetAsync(oid, CancellationToken.None);
        if (current is null)
        {
            return UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.NotFound);
        }

        if (current.Ruolo == AppRoles.Admin && request.Ruolo.Trim() != AppRoles.Admin)
        {
            if (oid == actorOid)
            {
                return UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.SelfDemote);
            }

            if (current.Attivo && await repository.CountOtherActiveAdminsAsync(oid, CancellationToken.None) == 0)
            {
                return UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.LastAdmin);
            }
        }

        return await WriteAsync(oid, repository.UpdateAsync(oid, request, actorOid, CancellationToken.None));
    }

    public async Task<UtenteWriteResult<UtenteAmministrazioneDto>> SetActiveAsync(
        int oid,
        AggiornaStatoUtenteRequest request,
        int actorOid)
    {
        if (!request.Attivo)
        {
            if (oid == actorOid)
            {
                return UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.SelfDeactivate);
            }

            var current = await repository.GetAsync(oid, CancellationToken.None);
            if (current is null)
            {
                return UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.NotFound);
            }

            if (current.Attivo && current.Ruolo == AppRoles.Admin &&
                await repository.CountOtherActiveAdminsAsync(oid, CancellationToken.None) == 0)
            {
                return UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.LastAdmin);
            }
        }

        return await WriteAsync(oid, repository.SetActiveAsync(oid, request.Attivo, request.Versione, actorOid, CancellationToken.None));
    }

    public Task<UtenteWriteResult<UtenteAmministrazioneDto>> UnlockAsync(int oid, OperazioneUtenteRequest request, int actorOid) =>
        WriteAsync(oid, repository.UnlockAsync(oid, request.Versione, actorOid, CancellationToken.None));

    public async Task<UtenteWriteResult<PasswordTemporaneaUtenteResponse>> ResetPasswordAsync(
        int oid,
        OperazioneUtenteRequest request,
        int actorOid)
    {
        var password = GenerateTemporaryPassword();
        var result = await WriteAsync(oid, repository.ResetPasswordAsync(
            oid, passwordHasher.Hash(password), DateTime.UtcNow, request.Versione, actorOid, CancellationToken.None));
        return result.Value is null
            ? UtenteWriteResult<PasswordTemporaneaUtenteResponse>.Failed(result.Status)
            : UtenteWriteResult<PasswordTemporaneaUtenteResponse>.Succeeded(new PasswordTemporaneaUtenteResponse(result.Value, password));
    }

    public Task<UtenteWriteResult<UtenteAmministrazioneDto>> ResetMfaAsync(int oid, OperazioneUtenteRequest request, int actorOid) =>
        WriteAsync(oid, repository.ResetMfaAsync(oid, request.Versione, actorOid, CancellationToken.None));

    /// <summary>
    /// Checks the fields, the role and the unique name, in that order; null means the request
    /// passes. excludedOid is the edited user, or 0 on creation.
    /// </summary>
    private async Task<UtenteWriteResult<T>?> CheckRequestAsync<T>(SalvaUtenteAmministrazioneRequest request, int excludedOid)
    {
        var error = Validate(request);
        if (error is not null)
        {
            return UtenteWriteResult<T>.Failed(UtenteWriteStatus.ValidationError, error);
        }

        if (!Ruoli.Contains(request.Ruolo.Trim()))
        {
            return UtenteWriteResult<T>.Failed(UtenteWriteStatus.InvalidRole);
        }

        return await repository.NomeUtenteExistsAsync(request.NomeUtente, excludedOid, CancellationToken.None)
            ? UtenteWriteResult<T>.Failed(UtenteWriteStatus.Duplicate)
            : null;
    }

    /// <summary>
    /// The limits are the column sizes of UTENTE.
    /// </summary>
    private static string? Validate(SalvaUtenteAmministrazioneRequest request)
    {
        var nomeUtente = request.NomeUtente?.Trim() ?? string.Empty;
        if (nomeUtente.Length == 0)
            return "Il nome utente è obbligatorio.";
        if (nomeUtente.Length > 80)
            return "Il nome utente non può superare 80 caratteri.";
        if (new[] { request.Nome, request.Cognome, request.Alias }.Any(value => value?.Trim().Length > 100))
            return "Nome, cognome e alias non possono superare 100 caratteri.";
        var email = request.Email?.Trim() ?? string.Empty;
        if (email.Length > 254 || email.Length > 0 && !email.Contains('@', StringComparison.Ordinal))
            return "L'indirizzo email non è valido.";
        return null;
    }

    /// <summary>
    /// A write that matched no row is told apart by re-reading: a missing user is NotFound,
    /// otherwise the version was stale.
    /// </summary>
    private async Task<UtenteWriteResult<UtenteAmministrazioneDto>> WriteAsync(int oid, Task<bool> write)
    {
        var written = await write;
        var user = await repository.GetAsync(oid, CancellationToken.None);
        if (user is null)
        {
            return UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.NotFound);
        }

        return written
            ? UtenteWriteResult<UtenteAmministrazioneDto>.Succeeded(user)
            : UtenteWriteResult<UtenteAmministrazioneDto>.Failed(UtenteWriteStatus.ConcurrencyConflict);
    }

    /// <summary>
    /// One character of each kind PasswordPolicy asks for, the rest from all of them, shuffled;
    /// look-alike characters (I, l, O, 0, 1) are left out.
    /// </summary>
    private static string GenerateTemporaryPassword()
    {
        var all = Maiuscole + Minuscole + Cifre + Speciali;
        var characters = new[] { Maiuscole, Minuscole, Cifre, Speciali }
            .Select(set => set[RandomNumberGenerator.GetInt32(set.Length)])
            .Concat(Enumerable.Range(0, TemporaryPasswordLength - 4).Select(_ => all[RandomNumberGenerator.GetInt32(all.Length)]))
            .ToArray();
        RandomNumberGenerator.Shuffle(characters.AsSpan());
        return new string(characters);
    }
}
