/*
 * Runs TOTP multi-factor flows: enrolment, sign-in verification, a direct check of the current
 * code, and replacing the authenticator with a recovery code. Each flow starts by issuing a random
 * flow token, and only its hash is stored with a challenge of type "S" or "V" through
 * MfaRepository. Later calls present the token, and GetValidChallengeAsync loads and screens the
 * challenge before any code is checked. Secrets pass only through IMfaSecretProtector, bound to
 * the user's Oid, and are unprotected just before verification. Wrong codes count against the
 * challenge, and BeginRecoveryAsync ends by opening a new setup challenge that ConfirmSetupAsync
 * must then complete.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using OtpNet;
using Pelnoro.Shared.Auth;
using QRCoder;

namespace Pelnoro.Application.Auth;

public sealed class MfaService
{
    /// <summary>
    /// Lockout span added to the attempt time; the result is passed as the lockout end with each
    /// failed attempt.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Bytes of random TOTP key; 20 bytes give a 32-character Base32 secret with no padding.
    /// </summary>
    private const int SecretSize = 20;
    private const int RecoveryCodeCount = 10;
    /// <summary>
    /// Symbols per recovery code before grouping; normalized input must have exactly this many.
    /// </summary>
    private const int RecoveryCodeLength = 16;
    /// <summary>
    /// 32 symbols, omitting I, O, 0 and 1; every character of a recovery code is drawn from it.
    /// </summary>
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly MfaRepository repository;
    private readonly AuthRepository authRepository;
    private readonly IMfaSecretProtector secretProtector;
    private readonly TokenHasher tokenHasher;
    private readonly MfaServiceOptions mfaOptions;

    public MfaService(
        MfaRepository repository,
        AuthRepository authRepository,
        IMfaSecretProtector secretProtector,
        TokenHasher tokenHasher,
        MfaServiceOptions options)
    {
        this.repository = repository;
        this.authRepository = authRepository;
        this.secretProtector = secretProtector;
        this.tokenHasher = tokenHasher;
        mfaOptions = options;
    }

    /// <summary>
    /// Starts enrolment: the new secret is stored protected in the challenge row and returned in
    /// clear only inside the setup info, for the QR code and manual entry. The user's own record is
    /// not passed to the repository until ConfirmSetupAsync succeeds with this token.
    /// </summary>
    public async Task<MfaSetupInfo> BeginSetupAsync(
        UtenteRecord user,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var secret = Base32Encoding.ToString(RandomNumberGenerator.GetBytes(SecretSize));
        var token = CreateFlowToken();
        await repository.CreateChallengeAsync(
            user.Oid,
            tokenHasher.Hash(token),
            "S",
            secretProtector.Protect(secret, user.Oid),
            now.AddMinutes(mfaOptions.ChallengeMinutes),
            now,
            cancellationToken);
        return CreateSetupInfo(user.NomeUtente, token, secret);
    }

    /// <summary>
    /// Opens a sign-in challenge without a secret, because VerifyAsync reads the user's stored
    /// secret from the challenge record. The caller must hand the returned token to the client, as
    /// only its hash is kept.
    /// </summary>
    public async Task<string> BeginVerificationAsync(
        UtenteRecord user,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var token = CreateFlowToken();
        await repository.CreateChallengeAsync(
            user.Oid,
            tokenHasher.Hash(token),
            "V",
            null,
            now.AddMinutes(mfaOptions.ChallengeMinutes),
            now,
            cancellationToken);
        return token;
    }

    public async Task<MfaVerificationResult> VerifyAsync(
        MfaCodeRequest request,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var challenge = await GetValidChallengeAsync(request.TokenFlusso, "V", now, cancellationToken);
        // Rejects unless the user already has MFA on and a stored secret; an unknown, used,
        // expired or locked token has already become null here.
        if (challenge is null || !challenge.MfaAttiva || string.IsNullOrWhiteSpace(challenge.SegretoMfaCifrato))
        {
            return MfaVerificationResult.Failed();
        }

        var secret = secretProtector.Unprotect(challenge.SegretoMfaCifrato, challenge.OidUtente);
        // A code fails when it is not valid in the window or its time step is not newer than the
        // last accepted one, so the same code, or an older one, cannot be used twice. Both cases
        // count as a failed attempt.
        if (!TryVerifyTotp(secret, request.Codice, out var matchedStep) ||
            challenge.UltimoStepMfa.HasValue && matchedStep <= challenge.UltimoStepMfa.Value)
        {
            await RegisterFailedAttemptAsync(challenge, now, cancellationToken);
            return MfaVerificationResult.Failed();
        }

        // Records the accepted step for the next replay check. A false result from the repository
        // is reported as failure without counting an attempt.
        var completed = await repository.CompleteVerificationAsync(
            challenge.Oid,
            challenge.OidUtente,
            matchedStep,
            now,
            cancellationToken);
        return completed
            ? MfaVerificationResult.Succeeded(challenge.OidUtente, challenge.NomeUtente)
            : MfaVerificationResult.Failed();
    }

    /// <summary>
    /// Checks a code against the user's stored secret directly: no challenge, no attempt counting
    /// and no step comparison. Inactive users and users without MFA or a secret get false.
    /// </summary>
    public async Task<bool> VerifyCurrentCodeAsync(
        int userOid,
        string code,
        CancellationToken cancellationToken)
    {
        var user = await authRepository.GetUtenteByOidAsync(userOid, cancellationToken);
        if (user is null || !user.Attivo || !user.MfaAttiva || string.IsNullOrWhiteSpace(user.SegretoMfaCifrato))
        {
            return false;
        }

        var secret = secretProtector.Unprotect(user.SegretoMfaCifrato, user.Oid);
        return TryVerifyTotp(secret, code, out _);
    }

    public async Task<MfaSetupVerificationResult> ConfirmSetupAsync(
        MfaCodeRequest request,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var challenge = await GetValidChallengeAsync(request.TokenFlusso, "S", now, cancellationToken);
        // Setup requires MFA still off and a secret carried by the challenge.
        if (challenge is null || challenge.MfaAttiva || string.IsNullOrWhiteSpace(challenge.SegretoCifrato))
        {
            return MfaSetupVerificationResult.Failed();
        }

        var secret = secretProtector.Unprotect(challenge.SegretoCifrato, challenge.OidUtente);
        var codeIsValid = TryVerifyTotp(secret, request.Codice, out var matchedStep);
        if (!codeIsValid)
        {
            await RegisterFailedAttemptAsync(challenge, now, cancellationToken);
            return MfaSetupVerificationResult.Failed();
        }

        // Hashes the normalized form, the same form BeginRecoveryAsync hashes, so a user may later
        // type a code with or without hyphens and in any case.
        var recoveryCodes = GenerateRecoveryCodes();
        var recoveryHashes = recoveryCodes
            .Select(code => tokenHasher.Hash(NormalizeRecoveryCode(code)))
            .ToArray();
        // Persists the challenge's secret, the first accepted step and the recovery hashes in one
        // call; the plain codes are returned only on success, for one-time display.
        var completed = await repository.CompleteSetupAsync(
            challenge.Oid,
            challenge.OidUtente,
            challenge.SegretoCifrato,
            matchedStep,
            recoveryHashes,
            now,
            cancellationToken);

        return completed
            ? MfaSetupVerificationResult.Succeeded(challenge.OidUtente, challenge.NomeUtente, recoveryCodes)
            : MfaSetupVerificationResult.Failed();
    }

    /// <summary>
    /// Trades a recovery code for a fresh setup: the repository receives the verification
    /// challenge, the code hash, a new token hash and a new protected secret. The returned setup
    /// info must then be confirmed through ConfirmSetupAsync with the new token.
    /// </summary>
    public async Task<MfaRecoveryResult> BeginRecoveryAsync(
        MfaCodeRequest request,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var challenge = await GetValidChallengeAsync(request.TokenFlusso, "V", now, cancellationToken);
        var recoveryCode = NormalizeRecoveryCode(request.Codice);
        // A code that does not normalize to 16 characters fails before any repository call, yet
        // still counts as an attempt when the token was valid; for example "ABCD-EFGH-JKLM"
        // normalizes to 12 characters.
        if (challenge is null || recoveryCode.Length != RecoveryCodeLength)
        {
            if (challenge is not null)
            {
                await RegisterFailedAttemptAsync(challenge, now, cancellationToken);
            }

            return MfaRecoveryResult.Failed();
        }

        var secret = Base32Encoding.ToString(RandomNumberGenerator.GetBytes(SecretSize));
        var token = CreateFlowToken();
        var protectedSecret = secretProtector.Protect(secret, challenge.OidUtente);
        var completed = await repository.BeginRecoverySetupAsync(
            challenge.Oid,
            challenge.OidUtente,
            tokenHasher.Hash(recoveryCode),
            tokenHasher.Hash(token),
            protectedSecret,
            now.AddMinutes(mfaOptions.ChallengeMinutes),
            now,
            cancellationToken);
        // When the repository reports false, the attempt is counted against the verification
        // challenge.
        if (!completed)
        {
            await RegisterFailedAttemptAsync(challenge, now, cancellationToken);
            return MfaRecoveryResult.Failed();
        }

        return MfaRecoveryResult.Succeeded(CreateSetupInfo(challenge.NomeUtente, token, secret));
    }

    /// <summary>
    /// Returns the challenge only if its type matches and it is unused, unexpired and under
    /// MfaRepository.MaxFailedAttempts failures, with its user active and the password not yet
    /// expired; otherwise null. The token is hashed before lookup, the same way challenges are
    /// created.
    /// </summary>
    private async Task<MfaChallengeRecord?> GetValidChallengeAsync(
        string? flowToken,
        string expectedType,
        DateTime now,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(flowToken))
        {
            return null;
        }

        var challenge = await repository.GetChallengeAsync(tokenHasher.Hash(flowToken), cancellationToken);
        return challenge is not null &&
            challenge.Tipo == expectedType &&
            !challenge.UsatoAl.HasValue &&
            challenge.ScadeAl > now &&
            challenge.TentativiFalliti < MfaRepository.MaxFailedAttempts &&
            challenge.UtenteAttivo &&
            challenge.PasswordScadeAl > now
                ? challenge
                : null;
    }

    /// <summary>
    /// Passes the attempt time and the lockout end, now plus 15 minutes, for both the challenge and
    /// its user.
    /// </summary>
    private Task RegisterFailedAttemptAsync(
        MfaChallengeRecord challenge,
        DateTime now,
        CancellationToken cancellationToken)
    {
        return repository.RegisterFailedAttemptAsync(
            challenge.Oid,
            challenge.OidUtente,
            now,
            now.Add(LockoutDuration),
            cancellationToken);
    }

    private MfaSetupInfo CreateSetupInfo(string userName, string token, string secret)
    {
        // Builds the otpauth URI; its algorithm, digit count and period match the Totp settings in
        // TryVerifyTotp, so the authenticator app and the server compute the same codes.
        var label = $"{mfaOptions.Issuer}:{userName}";
        var uri =
            $"otpauth://totp/{Uri.EscapeDataString(label)}" +
            $"?secret={Uri.EscapeDataString(secret)}" +
            $"&issuer={Uri.EscapeDataString(mfaOptions.Issuer)}" +
            "&algorithm=SHA1&digits=6&period=30";
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
        using var png = new PngByteQRCode(data);
        // 8 pixels per module; the PNG is returned inline as a data URI.
        var bytes = png.GetGraphic(8);
        var imageSource = "data:image/png;base64," + Convert.ToBase64String(bytes);
        return new MfaSetupInfo(token, imageSource, GroupSecret(secret));
    }

    private static bool TryVerifyTotp(string secret, string code, out long matchedStep)
    {
        matchedStep = 0;
        // Keeps only ASCII digits, so "123 456" is accepted as 123456; anything not giving exactly
        // six digits fails before the secret is decoded.
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length != 6)
        {
            return false;
        }

        var totp = new Totp(
            Base32Encoding.ToBytes(secret),
            totpSize: 6,
            mode: OtpHashMode.Sha1);
        // Window (1, 1) accepts the current 30-second step plus one before and one after;
        // matchedStep receives the step that matched.
        return totp.VerifyTotp(digits, out matchedStep, new VerificationWindow(1, 1));
    }

    private static IReadOnlyList<string> GenerateRecoveryCodes()
    {
        var codes = new List<string>(RecoveryCodeCount);
        for (var index = 0; index < RecoveryCodeCount; index++)
        {
            var characters = new char[RecoveryCodeLength];
            for (var position = 0; position < characters.Length; position++)
            {
                characters[position] = RecoveryAlphabet[RandomNumberGenerator.GetInt32(RecoveryAlphabet.Length)];
            }

            // Splits the 16 characters into four groups of four joined by hyphens, e.g.
            // ABCD-EFGH-JKLM-NPQR.
            var groups = Enumerable.Range(0, 4)
                .Select(group => new string(characters, group * 4, 4));
            codes.Add(string.Join('-', groups));
        }

        return codes;
    }

    /// <summary>
    /// Drops everything but ASCII letters and digits and upper-cases the rest, so "abcd-efgh
    /// jklm-npqr" becomes ABCDEFGHJKLMNPQR.
    /// </summary>
    private static string NormalizeRecoveryCode(string code)
    {
        return new string(code
            .Where(char.IsAsciiLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// 48 random bytes encode to a 64-character URL-safe token.
    /// </summary>
    private static string CreateFlowToken() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(48));

    /// <summary>
    /// Groups of four separated by spaces, with a shorter last group: a 32-character secret gives 8
    /// groups, a 10-character one gives groups of 4, 4 and 2.
    /// </summary>
    private static string GroupSecret(string secret) =>
        string.Join(' ', Enumerable.Range(0, (secret.Length + 3) / 4)
            .Select(index => secret.Substring(index * 4, Math.Min(4, secret.Length - index * 4))));
}
