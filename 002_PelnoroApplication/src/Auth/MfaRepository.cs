/*
 * Stores and consumes one-time MFA challenges for users in a Firebird database, and keeps the
 * user's MFA state, failure counters, lockout time and recovery codes in step with them. Each
 * public method opens its own connection and, for writes, one transaction. State changes are
 * guarded UPDATEs whose affected-row count decides whether the method goes on. Returning early
 * before CommitAsync leaves the transaction uncommitted, so its earlier updates are rolled back
 * when it is disposed. A challenge counts as open while USATO_IL is NULL, and completing,
 * exhausting or replacing it stamps that column.
 */
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;
using System.Data.Common;

namespace Pelnoro.Application.Auth;

public sealed class MfaRepository
{
	/// <summary>
	/// These values are written to TIPO. The completion queries compare against the literals 'S'
	/// and 'V', so they must match these constants.
	/// </summary>
	public const string SetupChallenge = "S";
	public const string VerificationChallenge = "V";
	/// <summary>
	/// Shared by the challenge and user failure counters, and by the guards that refuse to complete
	/// an exhausted challenge.
	/// </summary>
	public const int MaxFailedAttempts = 5;

	private readonly IFirebirdConnectionFactory connectionFactory;

	public MfaRepository(IFirebirdConnectionFactory connectionFactory)
	{
		this.connectionFactory = connectionFactory;
	}

	/// <summary>
	/// Closes all of the user's open challenges before inserting the new one, in the same
	/// transaction. After commit, the new challenge is the user's only open one.
	/// </summary>
	public async Task CreateChallengeAsync(
		int userOid, string tokenHash, string type, string? protectedSecret,
		DateTime expiresAt, DateTime now, CancellationToken cancellationToken)
	{
		await using var connection = this.connectionFactory.Create();
		await connection.OpenAsync(cancellationToken);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

		await ExpireOpenChallengesAsync(
			connection, transaction, userOid, now, cancellationToken);
		await InsertChallengeAsync(
			connection, transaction, userOid, tokenHash, type, protectedSecret,
			expiresAt, now, cancellationToken);

		await transaction.CommitAsync(cancellationToken);
	}

	public async Task<MfaChallengeRecord?> GetChallengeAsync(
		string tokenHash, CancellationToken cancellationToken)
	{
		await using var connection = this.connectionFactory.Create();
		await connection.OpenAsync(cancellationToken);

		// The reader below reads columns by ordinal, so their order here must match the record
		// constructor arguments. PASSWORD_SCADE_IL is read without a null check.
		const string sql = @"
SELECT C.OID, C.UTENTE_OID, C.TIPO, C.SEGRETO_CIFRATO,
       C.TENTATIVI_FALLITI, C.SCADE_IL, C.USATO_IL,
       U.NOME_UTENTE, U.MFA_SECRET_CIFRATO, U.MFA_ATTIVA,
       U.MFA_ULTIMO_STEP, U.ATTIVO, U.PASSWORD_SCADE_IL
FROM MFA_CHALLENGE C
JOIN UTENTE U ON U.OID = C.UTENTE_OID
WHERE C.HASH_TOKEN = @HASH_TOKEN";

		await using var command = new FbCommand(sql, connection);
		command.Parameters.AddWithValue("HASH_TOKEN", tokenHash);

		await using var reader = await command.ExecuteReaderAsync(cancellationToken);

		// An unknown token hash yields null rather than an exception.
		if (!await reader.ReadAsync(cancellationToken))
			return null;

		return new MfaChallengeRecord(
			reader.GetInt32(0),
			reader.GetInt32(1),
			reader.GetString(2).Trim(),
			ReadNullableString(reader, 3),
			reader.GetInt32(4),
			reader.GetDateTime(5),
			reader.IsDBNull(6) ? null : reader.GetDateTime(6),
			reader.GetString(7).Trim(),
			ReadNullableString(reader, 8),
			BoolFromDb(reader.GetString(9)),
			reader.IsDBNull(10) ? null : reader.GetInt64(10),
			BoolFromDb(reader.GetString(11)),
			reader.GetDateTime(12));
	}

	public async Task RegisterFailedAttemptAsync(
		int challengeOid, int userOid, DateTime now, DateTime lockedUntil,
		CancellationToken cancellationToken)
	{
		await using var connection = this.connectionFactory.Create();
		await connection.OpenAsync(cancellationToken);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

		// The USATO_IL IS NULL guard stops counting once a challenge is closed. Example: with 4
		// stored failures this attempt makes 5, which reaches MaxFailedAttempts, so USATO_IL is
		// stamped and the challenge can no longer be completed.
		var challengeRows = await ExecuteAsync(
			connection, transaction,
			@"UPDATE MFA_CHALLENGE
SET TENTATIVI_FALLITI = TENTATIVI_FALLITI + 1,
    USATO_IL = CASE
        WHEN TENTATIVI_FALLITI + 1 >= @MAX_TENTATIVI THEN @USATO_IL
        ELSE USATO_IL
    END
WHERE OID = @OID
  AND USATO_IL IS NULL",
			cancellationToken,
			("MAX_TENTATIVI", MaxFailedAttempts),
			("USATO_IL", now),
			("OID", challengeOid));

		// When no open challenge matched, the user counter is left alone and nothing is committed.
		// The user is locked until lockedUntil once their own counter reaches 5, using the same
		// CASE pattern.
		if (challengeRows == 1)
		{
			await ExecuteAsync(
				connection, transaction,
				@"UPDATE UTENTE
SET TENTATIVI_FALLITI = TENTATIVI_FALLITI + 1,
    BLOCCATO_FINO_AL = CASE
        WHEN TENTATIVI_FALLITI + 1 >= @MAX_TENTATIVI THEN @BLOCCATO_FINO_AL
        ELSE BLOCCATO_FINO_AL
    END,
    AGGIORNATO_IL = @AGGIORNATO_IL
WHERE OID = @OID",
				cancellationToken,
				("MAX_TENTATIVI", MaxFailedAttempts),
				("BLOCCATO_FINO_AL", lockedUntil),
				("AGGIORNATO_IL", now),
				("OID", userOid));

			await transaction.CommitAsync(cancellationToken);
		}
	}

	/// <summary>
	/// Consumes a verification challenge and records the accepted step on the user. It returns
	/// false, with nothing committed, if the challenge is missing, used, expired or exhausted, or
	/// if the user update is refused.
	/// </summary>
	public async Task<bool> CompleteVerificationAsync(
		int challengeOid, int userOid, long matchedStep, DateTime now,
		CancellationToken cancellationToken)
	{
		await using var connection = this.connectionFactory.Create();
		await connection.OpenAsync(cancellationToken);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

		var challengeRows = await ExecuteAsync(connection, transaction,
			@"UPDATE MFA_CHALLENGE
SET USATO_IL = @USATO_IL
WHERE OID = @OID
  AND TIPO = 'V'
  AND USATO_IL IS NULL
  AND SCADE_IL > @USATO_IL
  AND TENTATIVI_FALLITI < @MAX_TENTATIVI",
			cancellationToken,
			("USATO_IL", now),
			("OID", challengeOid),
			("MAX_TENTATIVI", MaxFailedAttempts));

		if (challengeRows != 1)
			return false;

		// Only an active user with MFA on, and a step greater than the last stored one, is
		// accepted. This means the same step cannot complete twice. Success resets the failure
		// counter and sets the lock time to DateTime.MinValue.
		var userRows = await ExecuteAsync(connection, transaction,
			@"UPDATE UTENTE
SET MFA_ULTIMO_STEP = @MFA_ULTIMO_STEP,
    TENTATIVI_FALLITI = 0,
    BLOCCATO_FINO_AL = @BLOCCATO_FINO_AL,
    ULTIMO_ACCESSO_IL = @ULTIMO_ACCESSO_IL,
    AGGIORNATO_IL = @AGGIORNATO_IL
WHERE OID = @OID
  AND ATTIVO = '1'
  AND MFA_ATTIVA = '1'
  AND (MFA_ULTIMO_STEP IS NULL OR MFA_ULTIMO_STEP < @MFA_ULTIMO_STEP)",
			cancellationToken,
			("MFA_ULTIMO_STEP", matchedStep),
			("BLOCCATO_FINO_AL", DateTime.MinValue),
			("ULTIMO_ACCESSO_IL", now),
			("AGGIORNATO_IL", now),
			("OID", userOid));

		// Returning here rolls back the challenge consumption above, so a refused step leaves the
		// challenge open.
		if (userRows != 1)
			return false;

		await transaction.CommitAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Consumes a setup challenge, turns MFA on with the given secret and step, and replaces the
	/// user's recovery codes. It requires that MFA is currently off.
	/// </summary>
	public async Task<bool> CompleteSetupAsync(
		int challengeOid, int userOid, string protectedSecret, long matchedStep,
		IReadOnlyList<string> recoveryCodeHashes, DateTime now,
		CancellationToken cancellationToken)
	{
		await using var connection = this.connectionFactory.Create();
		await connection.OpenAsync(cancellationToken);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

		var challengeRows = await ExecuteAsync(connection, transaction,
			@"UPDATE MFA_CHALLENGE
SET USATO_IL = @USATO_IL
WHERE OID = @OID
  AND TIPO = 'S'
  AND USATO_IL IS NULL
  AND SCADE_IL > @USATO_IL
  AND TENTATIVI_FALLITI < @MAX_TENTATIVI",
			cancellationToken,
			("USATO_IL", now),
			("OID", challengeOid),
			("MAX_TENTATIVI", MaxFailedAttempts));

		if (challengeRows != 1)
			return false;

		var userRows = await ExecuteAsync(connection, transaction,
			@"UPDATE UTENTE
SET MFA_SECRET_CIFRATO = @MFA_SECRET_CIFRATO,
    MFA_ATTIVA = '1',
    MFA_ATTIVATA_IL = @MFA_ATTIVATA_IL,
    MFA_ULTIMO_STEP = @MFA_ULTIMO_STEP,
    TENTATIVI_FALLITI = 0,
    BLOCCATO_FINO_AL = @BLOCCATO_FINO_AL,
    ULTIMO_ACCESSO_IL = @ULTIMO_ACCESSO_IL,
    AGGIORNATO_IL = @AGGIORNATO_IL
WHERE OID = @OID
  AND ATTIVO = '1'
  AND MFA_ATTIVA = '0'",
			cancellationToken,
			("MFA_SECRET_CIFRATO", protectedSecret),
			("MFA_ATTIVATA_IL", now),
			("MFA_ULTIMO_STEP", matchedStep),
			("BLOCCATO_FINO_AL", DateTime.MinValue),
			("ULTIMO_ACCESSO_IL", now),
			("AGGIORNATO_IL", now),
			("OID", userOid));

		if (userRows != 1)
			return false;

		// Old codes are deleted before the new hashes are inserted. An empty recoveryCodeHashes
		// list leaves the user with no recovery codes.
		await ExecuteAsync(connection, transaction,
			"DELETE FROM MFA_CODICE_RECUPERO WHERE UTENTE_OID = @UTENTE_OID",
			cancellationToken,
			("UTENTE_OID", userOid));

		foreach (var codeHash in recoveryCodeHashes)
		{
			// Each code gets its own sequence value, drawn inside the same transaction.
			var recoveryOid = await GetNextOidAsync(
				connection, transaction, "SQ_MFA_CODICE_RECUPERO", cancellationToken);

			await ExecuteAsync(connection, transaction,
				@"INSERT INTO MFA_CODICE_RECUPERO
    (OID, UTENTE_OID, HASH_CODICE, CREATO_IL, USATO_IL)
VALUES
    (@OID, @UTENTE_OID, @HASH_CODICE, @CREATO_IL, NULL)",
				cancellationToken,
				("OID", recoveryOid),
				("UTENTE_OID", userOid),
				("HASH_CODICE", codeHash),
				("CREATO_IL", now));
		}

		await transaction.CommitAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Trades an open verification challenge plus one unused recovery code for a fresh setup
	/// challenge. MFA on the user is reset, so the setup flow can enrol a new secret.
	/// </summary>
	public async Task<bool> BeginRecoverySetupAsync(
		int verificationChallengeOid, int userOid, string recoveryCodeHash, string newTokenHash,
		string newProtectedSecret, DateTime expiresAt, DateTime now,
		CancellationToken cancellationToken)
	{
		await using var connection = this.connectionFactory.Create();
		await connection.OpenAsync(cancellationToken);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

		var verificationRows = await ExecuteAsync(connection, transaction,
			@"UPDATE MFA_CHALLENGE
SET USATO_IL = @USATO_IL
WHERE OID = @OID
  AND TIPO = 'V'
  AND USATO_IL IS NULL
  AND SCADE_IL > @USATO_IL
  AND TENTATIVI_FALLITI < @MAX_TENTATIVI",
			cancellationToken,
			("USATO_IL", now),
			("OID", verificationChallengeOid),
			("MAX_TENTATIVI", MaxFailedAttempts));

		if (verificationRows != 1)
			return false;

		// The code must belong to this user and still be unused. Anything other than exactly one
		// match returns false and rolls back the verification challenge consumption.
		var recoveryRows = await ExecuteAsync(connection, transaction,
			@"UPDATE MFA_CODICE_RECUPERO
SET USATO_IL = @USATO_IL
WHERE UTENTE_OID = @UTENTE_OID
  AND HASH_CODICE = @HASH_CODICE
  AND USATO_IL IS NULL",
			cancellationToken,
			("USATO_IL", now),
			("UTENTE_OID", userOid),
			("HASH_CODICE", recoveryCodeHash));

		if (recoveryRows != 1)
			return false;

		// Runs after the matching code is stamped, and marks every other remaining code of the
		// user as used too.
		await ExecuteAsync(connection, transaction,
			@"UPDATE MFA_CODICE_RECUPERO
SET USATO_IL = @USATO_IL
WHERE UTENTE_OID = @UTENTE_OID
  AND USATO_IL IS NULL",
			cancellationToken,
			("USATO_IL", now),
			("UTENTE_OID", userOid));

		// Sets MFA_ATTIVA to '0', which is the precondition CompleteSetupAsync checks before
		// accepting the new setup challenge.
		await ExecuteAsync(connection, transaction,
			@"UPDATE UTENTE
SET MFA_SECRET_CIFRATO = NULL,
    MFA_ATTIVA = '0',
    MFA_ATTIVATA_IL = NULL,
    MFA_ULTIMO_STEP = NULL,
    AGGIORNATO_IL = @AGGIORNATO_IL
WHERE OID = @OID",
			cancellationToken,
			("AGGIORNATO_IL", now),
			("OID", userOid));

		await ExecuteAsync(connection, transaction,
			@"UPDATE TOKEN_REFRESH
SET REVOCATO_IL = @REVOCATO_IL
WHERE UTENTE_OID = @UTENTE_OID
  AND REVOCATO_IL < CREATO_IL",
			cancellationToken,
			("REVOCATO_IL", now),
			("UTENTE_OID", userOid));

		// Expiring before inserting matters: in the reverse order the new setup challenge would be
		// closed immediately.
		await ExpireOpenChallengesAsync(
			connection, transaction, userOid, now, cancellationToken);
		await InsertChallengeAsync(
			connection, transaction, userOid, newTokenHash, SetupChallenge,
			newProtectedSecret, expiresAt, now, cancellationToken);

		await transaction.CommitAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Stamps every open challenge of the user with now, whatever its type.
	/// </summary>
	private static async Task ExpireOpenChallengesAsync(
		FbConnection connection, DbTransaction transaction, int userOid,
		DateTime now, CancellationToken cancellationToken)
	{
		await ExecuteAsync(connection, transaction,
			@"UPDATE MFA_CHALLENGE
SET USATO_IL = @USATO_IL
WHERE UTENTE_OID = @UTENTE_OID
  AND USATO_IL IS NULL",
			cancellationToken,
			("USATO_IL", now),
			("UTENTE_OID", userOid));
	}

	/// <summary>
	/// The new row starts with zero failures and no USATO_IL, so it passes the completion guards
	/// until it expires.
	/// </summary>
	private static async Task InsertChallengeAsync(
		FbConnection connection, DbTransaction transaction, int userOid, string tokenHash,
		string type, string? protectedSecret, DateTime expiresAt, DateTime now,
		CancellationToken cancellationToken)
	{
		var oid = await GetNextOidAsync(
			connection, transaction, "SQ_MFA_CHALLENGE", cancellationToken);

		await ExecuteAsync(connection, transaction,
			@"INSERT INTO MFA_CHALLENGE
    (OID, UTENTE_OID, HASH_TOKEN, TIPO, SEGRETO_CIFRATO,
     TENTATIVI_FALLITI, SCADE_IL, USATO_IL, CREATO_IL)
VALUES
    (@OID, @UTENTE_OID, @HASH_TOKEN, @TIPO, @SEGRETO_CIFRATO,
     0, @SCADE_IL, NULL, @CREATO_IL)",
			cancellationToken,
			("OID", oid),
			("UTENTE_OID", userOid),
			("HASH_TOKEN", tokenHash),
			("TIPO", type),
			("SEGRETO_CIFRATO", protectedSecret),
			("SCADE_IL", expiresAt),
			("CREATO_IL", now));
	}

	/// <summary>
	/// The sequence name is concatenated into the SQL text, and callers pass only fixed names.
	/// Convert.ToInt32 throws OverflowException if the sequence value exceeds the int range.
	/// </summary>
	private static async Task<int> GetNextOidAsync(
		FbConnection connection, DbTransaction transaction,
		string sequence, CancellationToken cancellationToken)
	{
		await using var command = new FbCommand(
			"SELECT NEXT VALUE FOR " + sequence + " FROM RDB$DATABASE", connection);
		command.Transaction = transaction as FbTransaction;

		var value = await command.ExecuteScalarAsync(cancellationToken);

		return Convert.ToInt32(value);
	}

	/// <summary>
	/// Returns the affected-row count, which callers use to tell whether a guarded UPDATE matched.
	/// Null parameter values are sent as DBNull.Value.
	/// </summary>
	private static async Task<int> ExecuteAsync(
		FbConnection connection, DbTransaction transaction, string sql,
		CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
	{
		await using var command = new FbCommand(sql, connection);
		command.Transaction = transaction as FbTransaction;

		foreach (var parameter in parameters)
			command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);

		return await command.ExecuteNonQueryAsync(cancellationToken);
	}

	/// <summary>
	/// Non-null values are trimmed like the other string columns read above.
	/// </summary>
	private static string? ReadNullableString(FbDataReader reader, int ordinal)
	{
		return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal).Trim();
	}

	/// <summary>
	/// Only the exact string "1" is true. Any other value, including "0" or "1" with padding, is
	/// false.
	/// </summary>
	private static bool BoolFromDb(string value) => value == "1";
}
