/*
 * Runs MFA enrolment, sign-in verification and recovery end to end on the real schema. A user row
 * is inserted directly, and real TOTP codes are computed with OtpNet from the manual key that
 * setup returns. The MfaService is built from the repositories, a TokenHasher and a test protector
 * that stores secrets readably. The single test follows one user through setup, confirmation, a
 * rejected replay, a successful sign-in, recovery, and rejection of a second recovery code.
 */
using FirebirdSql.Data.FirebirdClient;
using OtpNet;
using Pelnoro.Application.Auth;
using Pelnoro.Shared.Auth;

namespace Pelnoro.Tests.Application;

public sealed class MfaServiceTests : IClassFixture<FirebirdDatabase>
{
    private readonly FirebirdDatabase database;
    private readonly AuthRepository authRepository;
    private readonly MfaService service;

    public MfaServiceTests(FirebirdDatabase database)
    {
        this.database = database;
        var factory = new TestConnectionFactory(database);
        authRepository = new AuthRepository(factory);
        // The 10 in the options matches the ten distinct recovery codes the test expects after
        // confirmation.
        service = new MfaService(new MfaRepository(factory), authRepository, new TestProtector(), new TokenHasher(), new MfaServiceOptions("Pelnoro", 10));
    }

    [Fact]
    public async Task Enrolment_verification_and_recovery_run_on_the_schema()
    {
        // Fixed OID for the test user. The password expiry is set a year ahead with DATEADD.
        const int oid = 501;
        using (var connection = database.Open())
        using (var command = new FbCommand(
            "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, PASSWORD_SCADE_IL) VALUES (@OID, 'mfa.user', 'x', DATEADD(1 YEAR TO CURRENT_TIMESTAMP))",
            connection))
        {
            command.Parameters.AddWithValue("OID", oid);
            command.ExecuteNonQuery();
        }

        var setup = await service.BeginSetupAsync((await authRepository.GetUtenteByOidAsync(oid, default))!, DateTime.UtcNow, default);
        Assert.StartsWith("data:image/png;base64,", setup.QrCodeDataUri);
        // The manual key is shown in spaced groups, so the spaces are stripped before Base32
        // decoding to get the same secret the service stored.
        var totp = new Totp(Base32Encoding.ToBytes(setup.ChiaveManuale.Replace(" ", "")));
        var code = totp.ComputeTotp(DateTime.UtcNow);

        // Picks a code guaranteed to differ from the valid one: if the current code happens to be
        // 000000, 111111 is sent instead. The failed attempt does not void the flow token, because
        // the next call reuses it and succeeds.
        Assert.False((await service.ConfirmSetupAsync(Richiesta(setup.TokenFlusso, "000000" == code ? "111111" : "000000"), DateTime.UtcNow, default)).Success);
        var confirmed = await service.ConfirmSetupAsync(Richiesta(setup.TokenFlusso, code), DateTime.UtcNow, default);
        Assert.True(confirmed.Success);
        Assert.Equal(10, confirmed.RecoveryCodes.Distinct().Count());
        // VerifyCurrentCodeAsync accepts the code just used for enrolment.
        Assert.True(await service.VerifyCurrentCodeAsync(oid, code, default));

        // The step used at enrolment is a replay; the next step signs in.
        var user = (await authRepository.GetUtenteByOidAsync(oid, default))!;
        var flow = await service.BeginVerificationAsync(user, DateTime.UtcNow, default);
        Assert.False((await service.VerifyAsync(Richiesta(flow, code), DateTime.UtcNow, default)).Success);
        // Adding 30 seconds gives the code of the next TOTP step, which has not been used yet.
        var verified = await service.VerifyAsync(Richiesta(flow, totp.ComputeTotp(DateTime.UtcNow.AddSeconds(30))), DateTime.UtcNow, default);
        Assert.Equal((true, oid, "mfa.user"), (verified.Success, verified.UserOid, verified.UserName));

        // A recovery code (any case, dashes optional) turns MFA off and opens a new enrolment; the
        // remaining codes are spent with it.
        flow = await service.BeginVerificationAsync(user, DateTime.UtcNow, default);
        // The recovery code is sent lowercased, so matching must ignore case.
        var recovery = await service.BeginRecoveryAsync(Richiesta(flow, confirmed.RecoveryCodes[0].ToLowerInvariant()), DateTime.UtcNow, default);
        Assert.True(recovery.Success);
        // Recovery restarts enrolment with a freshly generated key, not the old one.
        Assert.NotEqual(setup.ChiaveManuale, recovery.Setup!.ChiaveManuale);
        Assert.False((await authRepository.GetUtenteByOidAsync(oid, default))!.MfaAttiva);
        flow = await service.BeginVerificationAsync(user, DateTime.UtcNow, default);
        Assert.False((await service.BeginRecoveryAsync(Richiesta(flow, confirmed.RecoveryCodes[1]), DateTime.UtcNow, default)).Success);
    }

    private static MfaCodeRequest Richiesta(string token, string codice) => new() { TokenFlusso = token, Codice = codice };

    /// <summary>
    /// Keeps the secret readable as "oid:secret" and refuses to return it for a different user. For
    /// example, Protect("ABC", 501) gives "501:ABC", and Unprotect strips the 4-character prefix
    /// "501:" to return "ABC".
    /// </summary>
    private sealed class TestProtector : IMfaSecretProtector
    {
        public string Protect(string secret, int userOid) => $"{userOid}:{secret}";

        public string Unprotect(string protectedSecret, int userOid) =>
            protectedSecret.StartsWith($"{userOid}:", StringComparison.Ordinal)
                ? protectedSecret[(userOid.ToString().Length + 1)..]
                : throw new InvalidOperationException("Secret of another user.");
    }
}
