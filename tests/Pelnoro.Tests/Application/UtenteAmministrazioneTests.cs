/*
 * Drives user administration and desktop sign-in against one shared test database. Users made by
 * UtenteAmministrazioneService sign in through DesktopAuthenticationService, and both services are
 * built on the same connection factory, so each sees the other's writes. Every write carries the
 * version it was read at: a matching version succeeds and raises it by one, while a stale one
 * gives ConcurrencyConflict. The tests also cover the rules that keep one active admin, the
 * failed-attempt lock with unlock and password reset, and revoking remembered sessions.
 */
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Amministrazione;
using Pelnoro.Application.Auth;
using Pelnoro.Shared.Amministrazione;
using Pelnoro.Shared.Auth;

namespace Pelnoro.Tests.Application;

public sealed class UtenteAmministrazioneTests : IClassFixture<FirebirdDatabase>
{
    private readonly FirebirdDatabase database;
    private readonly UtenteAmministrazioneService service;
    private readonly DesktopAuthenticationService authentication;

    public UtenteAmministrazioneTests(FirebirdDatabase database)
    {
        this.database = database;
        // One factory feeds both services, so they share the one database.
        var factory = new TestConnectionFactory(database);
        service = new UtenteAmministrazioneService(new UtenteAmministrazioneRepository(factory), new PasswordHasher());
        authentication = new DesktopAuthenticationService(new AuthRepository(factory), new PasswordHasher(), new TokenHasher());
    }

    [Fact]
    public async Task A_new_user_signs_in_with_the_temporary_password_and_must_change_it()
    {
        // The last argument is the acting user's Oid; 0 is passed where no user is acting.
        var created = await service.CreateAsync(Richiesta("mrossi", AppRoles.Operativo), 0);

        Assert.Equal(UtenteWriteStatus.Success, created.Status);
        var (utente, password) = (created.Value!.Utente, created.Value.PasswordTemporanea);
        // The generated temporary password passes the same policy that user passwords are checked
        // against.
        Assert.Empty(PasswordPolicy.Validate(password));
        // A new user starts active, must change the password and is at version 1.
        Assert.Equal(("mrossi", AppRoles.Operativo, true, true, 1), (utente.NomeUtente, utente.Ruolo, utente.Attivo, utente.CambioPasswordRichiesto, utente.Versione));

        // The uppercase "MROSSI" still signs in, so user names are matched without regard to case.
        var login = await authentication.LoginAsync(new LoginRequest { NomeUtente = "MROSSI", Password = password });
        Assert.Equal(LoginNextStep.PasswordChangeRequired, login.NextStep);
        // The new password is passed twice, once as its confirmation; after this the login is
        // complete and carries the user's role.
        var changed = await authentication.ChangeExpiredPasswordAsync(utente.Oid, "Nuova#Password1", "Nuova#Password1");
        Assert.Equal(LoginNextStep.Authenticated, changed.NextStep);
        Assert.Equal([AppRoles.Operativo], changed.User!.Ruoli);
        // The partial name "mross" finds the user, and the change-password flag is now cleared.
        Assert.False(Assert.Single(await service.SearchAsync("mross", AppRoles.Operativo, false, 100)).CambioPasswordRichiesto);
    }

    [Fact]
    public async Task Writes_refuse_bad_input_duplicates_stale_versions_and_losing_the_last_admin()
    {
        var admin = (await service.CreateAsync(Richiesta("admin.rules", AppRoles.Admin), 0)).Value!.Utente;
        var operatore = (await service.CreateAsync(Richiesta("op.rules", AppRoles.Operativo), admin.Oid)).Value!.Utente;

        // " OP.RULES " is a duplicate of "op.rules", so the name is trimmed and compared without
        // regard to case before the uniqueness check.
        Assert.Equal(UtenteWriteStatus.Duplicate, (await service.CreateAsync(Richiesta(" OP.RULES ", AppRoles.Operativo), admin.Oid)).Status);
        Assert.Equal(UtenteWriteStatus.InvalidRole, (await service.CreateAsync(Richiesta("x.rules", "SUPERUSER"), admin.Oid)).Status);
        var invalid = await service.CreateAsync(Richiesta(" ", AppRoles.Operativo), admin.Oid);
        Assert.Equal((UtenteWriteStatus.ValidationError, "Il nome utente è obbligatorio."), (invalid.Status, invalid.ErrorMessage));
        // An update that takes another user's name is refused as a duplicate, just as a create is.
        Assert.Equal(UtenteWriteStatus.Duplicate, (await service.UpdateAsync(operatore.Oid, Richiesta("admin.rules", AppRoles.Operativo, 1), admin.Oid)).Status);

        // Version 1 matches the stored row, so the update succeeds and the row moves to version 2.
        var updated = await service.UpdateAsync(operatore.Oid, Richiesta("op.rules2", AppRoles.SolaLettura, 1), admin.Oid);
        Assert.Equal((UtenteWriteStatus.Success, "op.rules2", AppRoles.SolaLettura, 2), (updated.Status, updated.Value!.NomeUtente, updated.Value.Ruolo, updated.Value.Versione));
        // Sending version 1 again is now stale and gives ConcurrencyConflict.
        Assert.Equal(UtenteWriteStatus.ConcurrencyConflict, (await service.UpdateAsync(operatore.Oid, Richiesta("op.rules3", AppRoles.Operativo, 1), admin.Oid)).Status);
        Assert.Equal(UtenteWriteStatus.NotFound, (await service.UnlockAsync(99999, new OperazioneUtenteRequest { Versione = 1 }, admin.Oid)).Status);

        // The only active admin can neither leave nor be removed.
        Assert.Equal(UtenteWriteStatus.SelfDeactivate, (await service.SetActiveAsync(admin.Oid, Stato(false, 1), admin.Oid)).Status);
        // The admin can't change their own role away from Admin.
        Assert.Equal(UtenteWriteStatus.SelfDemote, (await service.UpdateAsync(admin.Oid, Richiesta("admin.rules", AppRoles.Operativo, 1), admin.Oid)).Status);
        // Another user acting on the only active admin gets LastAdmin, both for deactivation here
        // and for demotion below.
        Assert.Equal(UtenteWriteStatus.LastAdmin, (await service.SetActiveAsync(admin.Oid, Stato(false, 1), operatore.Oid)).Status);
        Assert.Equal(UtenteWriteStatus.LastAdmin, (await service.UpdateAsync(admin.Oid, Richiesta("admin.rules", AppRoles.Operativo, 1), operatore.Oid)).Status);

        // Version 2 is the operator's version after the earlier rename.
        var deactivated = await service.SetActiveAsync(operatore.Oid, Stato(false, 2), admin.Oid);
        Assert.Equal((UtenteWriteStatus.Success, false), (deactivated.Status, deactivated.Value!.Attivo));
        // The third search argument includes inactive users: the deactivated operator shows only
        // when it is true.
        Assert.DoesNotContain(await service.SearchAsync("rules", null, false, 100), item => item.Oid == operatore.Oid);
        Assert.Contains(await service.SearchAsync("rules", null, true, 100), item => item.Oid == operatore.Oid);
    }

    [Fact]
    public async Task Unlock_clears_the_lock_and_a_password_reset_issues_a_new_temporary_password()
    {
        var created = (await service.CreateAsync(Richiesta("locked.user", AppRoles.Operativo), 0)).Value!;
        // Five wrong passwords in a row lock the account.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await authentication.LoginAsync(new LoginRequest { NomeUtente = "locked.user", Password = "sbagliata" });
        }

        var locked = Assert.Single(await service.SearchAsync("locked.user", null, false, 100));
        Assert.Equal(5, locked.TentativiFalliti);
        // The lock has an expiry time that is still in the future right after the fifth failure.
        Assert.True(locked.BloccatoFinoAl > DateTime.UtcNow);
        // While locked, even the right temporary password is refused.
        Assert.False((await authentication.LoginAsync(new LoginRequest { NomeUtente = "locked.user", Password = created.PasswordTemporanea })).Success);

        var unlocked = await service.UnlockAsync(locked.Oid, new OperazioneUtenteRequest { Versione = locked.Versione }, 0);
        // Unlock sets the failure count back to 0 and the lock time to DateTime.MinValue.
        Assert.Equal((0, DateTime.MinValue), (unlocked.Value!.TentativiFalliti, unlocked.Value.BloccatoFinoAl));

        // The reset is sent with the version the unlock returned, since the unlock raised it.
        var reset = await service.ResetPasswordAsync(locked.Oid, new OperazioneUtenteRequest { Versione = unlocked.Value.Versione }, 0);
        Assert.Equal(UtenteWriteStatus.Success, reset.Status);
        // The earlier temporary password stops working once a new one is issued.
        Assert.False((await authentication.LoginAsync(new LoginRequest { NomeUtente = "locked.user", Password = created.PasswordTemporanea })).Success);
        var login = await authentication.LoginAsync(new LoginRequest { NomeUtente = "locked.user", Password = reset.Value!.PasswordTemporanea });
        Assert.Equal(LoginNextStep.PasswordChangeRequired, login.NextStep);
        // The same pre-reset version now fails, which shows the reset raised the version too.
        Assert.Equal(UtenteWriteStatus.ConcurrencyConflict,
            (await service.ResetPasswordAsync(locked.Oid, new OperazioneUtenteRequest { Versione = unlocked.Value.Versione }, 0)).Status);
    }

    [Fact]
    public async Task Deactivation_and_mfa_reset_revoke_remembered_sessions()
    {
        var created = (await service.CreateAsync(Richiesta("session.user", AppRoles.Operativo), 0)).Value!;
        var oid = created.Utente.Oid;
        await authentication.ChangeExpiredPasswordAsync(oid, "Nuova#Password1", "Nuova#Password1");
        // MFA is switched on by writing the user's columns directly, so the search reports MFA as
        // configured.
        using (var connection = database.Open())
        using (var command = new FbCommand("UPDATE UTENTE SET MFA_ATTIVA = '1', MFA_SECRET_CIFRATO = 'x' WHERE OID = @OID", connection))
        {
            command.Parameters.AddWithValue("OID", oid);
            command.ExecuteNonQuery();
        }

        // The token from CreateRememberedSessionAsync can restore the session until it is revoked.
        var (token, _) = await authentication.CreateRememberedSessionAsync(oid, "PC");
        var user = Assert.Single(await service.SearchAsync("session.user", null, false, 100));
        Assert.True(user.MfaConfigurata);
        var reset = await service.ResetMfaAsync(oid, new OperazioneUtenteRequest { Versione = user.Versione }, 0);
        Assert.False(reset.Value!.MfaConfigurata);
        // After the MFA reset the old token no longer restores a session.
        Assert.Null(await authentication.RestoreRememberedSessionAsync(token));

        // Reactivated at once, so only the revocation keeps the old token from signing in.
        (token, _) = await authentication.CreateRememberedSessionAsync(oid, "PC");
        // Each state change is sent with the version returned by the previous one.
        var deactivated = await service.SetActiveAsync(oid, Stato(false, reset.Value.Versione), 0);
        await service.SetActiveAsync(oid, Stato(true, deactivated.Value!.Versione), 0);
        Assert.Null(await authentication.RestoreRememberedSessionAsync(token));
    }

    /// <summary>
    /// Versione defaults to 0 for creates; updates pass the version they read.
    /// </summary>
    private static SalvaUtenteAmministrazioneRequest Richiesta(string nome, string ruolo, int versione = 0) =>
        new() { NomeUtente = nome, Nome = "Mario", Cognome = "Rossi", Email = "m@example.com", Ruolo = ruolo, ModalitaDemo = false, Versione = versione };

    /// <summary>
    /// Builds the active-state request with the version the caller last read.
    /// </summary>
    private static AggiornaStatoUtenteRequest Stato(bool attivo, int versione) => new() { Attivo = attivo, Versione = versione };
}
