/*
 * Runs DesktopAuthenticationService, with real password and token hashers, over an AuthRepository
 * on a FirebirdDatabase that the three tests share through IClassFixture, so each test creates its
 * own user name. Utente inserts a user straight into the tables with a hashed known password, one
 * OPERATIVO role and a chosen expiry. Colonna reads one raw column back to check the counters and
 * dates the service writes. The tests cover sign-in failure counting and lockout, the forced
 * change of an expired password, and remembered sessions.
 */
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Auth;
using Pelnoro.Shared.Auth;

namespace Pelnoro.Tests.Application;

public sealed class DesktopAuthenticationServiceTests : IClassFixture<FirebirdDatabase>
{
    /// <summary>
    /// The starting password for every test user; the service accepts it for sign-in.
    /// </summary>
    private const string Password = "Segreta!1";
    private readonly FirebirdDatabase database;
    private readonly DesktopAuthenticationService service;

    public DesktopAuthenticationServiceTests(FirebirdDatabase database)
    {
        this.database = database;
        service = new DesktopAuthenticationService(new AuthRepository(new TestConnectionFactory(database)), new PasswordHasher(), new TokenHasher());
    }

    private int Utente(string nome, DateTime scade)
    {
        using var connection = database.Open();
        // EXECUTE BLOCK draws the Oid from SQ_UTENTE and inserts the user and its role. SUSPEND
        // then returns the Oid as one row, so ExecuteScalar can read it.
        using var command = new FbCommand(
            """
            EXECUTE BLOCK (NOME VARCHAR(80) = @NOME, HASH VARCHAR(200) = @HASH, SCADE TIMESTAMP = @SCADE) RETURNS (OID INTEGER) AS
            BEGIN
              OID = NEXT VALUE FOR SQ_UTENTE;
              INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, NOME, COGNOME, PASSWORD_SCADE_IL) VALUES (:OID, :NOME, :HASH, 'Mario', 'Rossi', :SCADE);
              INSERT INTO UTENTE_RUOLO (UTENTE_OID, RUOLO) VALUES (:OID, 'OPERATIVO');
              SUSPEND;
            END
            """, connection);
        command.Parameters.AddWithValue("NOME", nome);
        // Hashed with the same PasswordHasher type the service is built with, so Password signs
        // in.
        command.Parameters.AddWithValue("HASH", new PasswordHasher().Hash(Password));
        command.Parameters.AddWithValue("SCADE", scade);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private object? Colonna(int oid, string colonna)
    {
        using var connection = database.Open();
        using var command = new FbCommand($"SELECT {colonna} FROM UTENTE WHERE OID = {oid}", connection);
        return command.ExecuteScalar();
    }

    private Task<DesktopAuthenticationResult> Login(string nome, string password) =>
        service.LoginAsync(new LoginRequest { NomeUtente = nome, Password = password });

    [Fact]
    public async Task Sign_in_counts_failures_locks_at_five_and_a_success_resets_the_count()
    {
        var oid = Utente("mrossi", DateTime.UtcNow.AddYears(1));
        // Four wrong passwords stay below the lock, and each one adds one to TENTATIVI_FALLITI.
        for (var tentativo = 0; tentativo < 4; tentativo++) Assert.False((await Login("mrossi", "Sbagliata!1")).Success);
        Assert.Equal(4, Colonna(oid, "TENTATIVI_FALLITI"));

        // The user name matches after trimming and regardless of case.
        var riuscito = await Login(" MROSSI ", Password);

        Assert.Equal((true, LoginNextStep.Authenticated), (riuscito.Success, riuscito.NextStep));
        Assert.Equal(new[] { AppRoles.Operativo }, riuscito.User!.Ruoli);
        // A success resets the failure count and records ULTIMO_ACCESSO_IL.
        Assert.Equal(0, Colonna(oid, "TENTATIVI_FALLITI"));
        Assert.NotNull(Colonna(oid, "ULTIMO_ACCESSO_IL"));
        // One failure followed by a success shows the reset: counting starts again from zero.
        Assert.False((await Login("mrossi", "Sbagliata!1")).Success);
        Assert.True((await Login("mrossi", Password)).Success);
        // Five failures in a row lock the account. The right password is then refused with the
        // generic invalid-credentials message.
        for (var tentativo = 0; tentativo < 5; tentativo++) await Login("mrossi", "Sbagliata!1");
        Assert.Equal("Credenziali non valide.", (await Login("mrossi", Password)).ErrorMessage);
        // An unknown user fails and is still logged in LOG_ACCESSO with UTENTE_OID 0. The expected
        // count of 1 relies on no other test here using that name.
        Assert.False((await Login("nessuno", Password)).Success);
        using var connection = database.Open();
        using var log = new FbCommand("SELECT COUNT(*) FROM LOG_ACCESSO WHERE NOME_UTENTE = 'nessuno' AND UTENTE_OID = 0 AND SUCCESSO = '0'", connection);
        Assert.Equal(1, Convert.ToInt32(log.ExecuteScalar()));
    }

    [Fact]
    public async Task An_expired_password_must_be_changed_before_signing_in()
    {
        // The expiry is set one day in the past.
        var oid = Utente("scaduto", DateTime.UtcNow.AddDays(-1));

        var login = await Login("scaduto", Password);

        // The password check succeeds, but the result carries only UserOid and asks for a change
        // instead of returning a signed-in User.
        Assert.Equal((true, LoginNextStep.PasswordChangeRequired, oid), (login.Success, login.NextStep, login.UserOid));
        Assert.Null(login.User);
        // Three refusals come from different checks: a confirmation that does not match, a weak
        // value, and reuse of the current password.
        Assert.Equal("Le nuove password non coincidono.", (await service.ChangeExpiredPasswordAsync(oid, "Nuova!123", "Nuova!124")).ErrorMessage);
        Assert.False((await service.ChangeExpiredPasswordAsync(oid, "corta", "corta")).Success);
        Assert.Equal("La nuova password deve essere diversa da quella precedente.", (await service.ChangeExpiredPasswordAsync(oid, Password, Password)).ErrorMessage);
        // A valid change signs the user in directly.
        var cambio = await service.ChangeExpiredPasswordAsync(oid, "Nuova!123", "Nuova!123");
        Assert.Equal(LoginNextStep.Authenticated, cambio.NextStep);
        Assert.Equal(oid, cambio.User!.Oid);
        Assert.Equal(LoginNextStep.Authenticated, (await Login("scaduto", "Nuova!123")).NextStep);
        // The expired-password path is closed once the password is valid again.
        Assert.False((await service.ChangeExpiredPasswordAsync(oid, "Altra!1234", "Altra!1234")).Success);
    }

    [Fact]
    public async Task Remembered_sessions_restore_until_revoked_or_the_password_changes()
    {
        var oid = Utente("ricordato", DateTime.UtcNow.AddYears(1));
        // The token comes with an expiry more than 29 days ahead, and restoring it yields the same
        // user.
        var (token, scade) = await service.CreateRememberedSessionAsync(oid, "PC-STUDIO");
        Assert.True(scade > DateTime.UtcNow.AddDays(29));
        Assert.Equal(oid, (await service.RestoreRememberedSessionAsync(token))!.Oid);
        // Once the token is revoked, restoring it returns null.
        await service.RevokeRememberedSessionAsync(token);
        Assert.Null(await service.RestoreRememberedSessionAsync(token));

        // A second session, kept to show that a password change ends it.
        var (secondo, _) = await service.CreateRememberedSessionAsync(oid, "PC-STUDIO");
        // ChangePasswordAsync checks the current password first.
        Assert.Equal("La password attuale non è corretta.", (await service.ChangePasswordAsync(oid, "Sbagliata!1", "Nuova!123", "Nuova!123")).ErrorMessage);
        Assert.True((await service.ChangePasswordAsync(oid, Password, "Nuova!123", "Nuova!123")).Success);

        // After the change, the earlier session no longer restores and the old password no longer
        // signs in.
        Assert.Null(await service.RestoreRememberedSessionAsync(secondo));
        Assert.False((await Login("ricordato", Password)).Success);
        // The change also sets PASSWORD_SCADE_IL to later than two years minus one day from now.
        Assert.True((DateTime)Colonna(oid, "PASSWORD_SCADE_IL")! > DateTime.UtcNow.AddYears(2).AddDays(-1));
    }
}
