/*
 * Creates a fascicolo with its debtor and creditor links and its affido rows, all inside a
 * Firebird transaction that the caller supplies. CreateAsync runs every check first: the archive
 * number must be unique, ignoring case and surrounding spaces; the position and the subjects must
 * exist; and no affido code may repeat, ignoring case. Only after these checks pass does it draw
 * OIDs from sequences and insert rows, so a failure result never leaves a partial write. Every
 * helper runs on the given connection and transaction, cast to FbTransaction, which leaves commit
 * or rollback to the caller. ExistingFascicoloValidAsync separately checks whether a stored
 * fascicolo is complete.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Shared.Fascicoli;

namespace Pelnoro.Application.Fascicoli;

public static class FascicoloDataWriter
{
    public static async Task<FascicoloCreationResult> CreateAsync(
        FbConnection connection,
        DbTransaction transaction,
        CreaFascicoloRequest request,
        int oidUtente,
        CancellationToken cancellationToken)
    {
        // A new fascicolo has no row of its own to skip yet, so 0 is passed as the excluded OID.
        if (await NumeroArchivioExistsAsync(
                connection,
                transaction,
                request.NumeroArchivio,
                excludedFascicoloOid: 0,
                cancellationToken))
        {
            return FascicoloCreationResult.DuplicateNumeroArchivio();
        }

        // This also fails when the position OID is not positive or when either subject list is
        // empty, so a fascicolo cannot be created without at least one debtor and one creditor.
        if (!await ReferencesValidAsync(
                connection,
                transaction,
                request.PosizioneOid,
                request.DebitoriOid,
                request.CreditoriOid,
                cancellationToken))
        {
            return FascicoloCreationResult.InvalidReference();
        }

        // Each code is trimmed once, so the duplicate check and the inserts below use the same
        // text.
        var normalizedAffidi = request.Affidi
            .Select(item => new
            {
                IdAffido = item.IdAffido.Trim(),
                DataAffido = item.DataAffido!.Value
            })
            .ToArray();

        // For example, items "A1" and " a1 " trim to "A1" and "a1", which fall into one
        // case-insensitive group of two, so the result is DuplicateAffido.
        if (normalizedAffidi
            .GroupBy(item => item.IdAffido, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1))
        {
            return FascicoloCreationResult.DuplicateAffido();
        }

        var fascicoloOid = await GetNextOidAsync(
            connection,
            transaction,
            "SQ_FASCICOLO",
            cancellationToken);
        // A single UTC timestamp is shared by the fascicolo, subject and affido rows, so they all
        // record the same creation time.
        var now = DateTime.UtcNow;

        // The archive number is stored trimmed, which matches how NumeroArchivioExistsAsync
        // compares it, and a new row starts at VERSIONE 1.
        await ExecuteAsync(
            connection,
            transaction,
            """
            INSERT INTO FASCICOLO
                (OID, NUMERO_ARCHIVIO, POSIZIONE_OID, VERSIONE,
                 CREATO_IL, CREATO_DA_UTENTE_OID)
            VALUES
                (@OID, @NUMERO_ARCHIVIO, @POSIZIONE, 1,
                 @CREATO_IL, @CREATO_DA)
            """,
            cancellationToken,
            ("OID", fascicoloOid),
            ("NUMERO_ARCHIVIO", request.NumeroArchivio.Trim()),
            ("POSIZIONE", request.PosizioneOid),
            ("CREATO_IL", now),
            ("CREATO_DA", oidUtente));

        // The replace routine is reused here; for a freshly drawn OID its DELETE finds nothing, so
        // it only inserts.
        await ReplaceSubjectsAsync(
            connection,
            transaction,
            fascicoloOid,
            request.DebitoriOid,
            request.CreditoriOid,
            oidUtente,
            now,
            cancellationToken);

        foreach (var affido in normalizedAffidi)
        {
            await InsertAffidoAsync(
                connection,
                transaction,
                fascicoloOid,
                affido.IdAffido,
                affido.DataAffido,
                oidUtente,
                now,
                cancellationToken);
        }

        return FascicoloCreationResult.Succeeded(fascicoloOid);
    }

    /// <summary>
    /// This returns true only when the row exists, has an archive number and a position, and has at
    /// least one DEBITORE link, one CREDITORE link and one AFFIDO row; a missing row counts 0 and
    /// gives false.
    /// </summary>
    public static async Task<bool> ExistingFascicoloValidAsync(
        FbConnection connection,
        DbTransaction transaction,
        int fascicoloOid,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            """
            SELECT COUNT(*)
            FROM FASCICOLO F
            WHERE F.OID = @FASCICOLO
              AND F.NUMERO_ARCHIVIO IS NOT NULL
              AND F.POSIZIONE_OID IS NOT NULL
              AND EXISTS (
                  SELECT 1 FROM FASCICOLO_SOGGETTO FS
                  WHERE FS.FASCICOLO_OID = F.OID AND FS.RUOLO = 'DEBITORE')
              AND EXISTS (
                  SELECT 1 FROM FASCICOLO_SOGGETTO FS
                  WHERE FS.FASCICOLO_OID = F.OID AND FS.RUOLO = 'CREDITORE')
              AND EXISTS (
                  SELECT 1 FROM AFFIDO A
                  WHERE A.FASCICOLO_OID = F.OID)
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        };
        command.Parameters.AddWithValue("FASCICOLO", fascicoloOid);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value) == 1;
    }

    /// <summary>
    /// A positive count means a clash. Callers can pass the OID of a fascicolo being edited so that
    /// its own number is skipped.
    /// </summary>
    public static async Task<bool> NumeroArchivioExistsAsync(
        FbConnection connection,
        DbTransaction transaction,
        string numeroArchivio,
        int excludedFascicoloOid,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            """
            SELECT COUNT(*)
            FROM FASCICOLO
            WHERE UPPER(TRIM(NUMERO_ARCHIVIO)) = UPPER(TRIM(@NUMERO))
              AND OID <> @OID_ESCLUSO
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        };
        // Both sides are trimmed and upper-cased, so " pr-7 " matches a stored "PR-7".
        command.Parameters.AddWithValue("NUMERO", numeroArchivio.Trim());
        command.Parameters.AddWithValue("OID_ESCLUSO", excludedFascicoloOid);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value) > 0;
    }

    public static async Task<bool> ReferencesValidAsync(
        FbConnection connection,
        DbTransaction transaction,
        int posizioneOid,
        IReadOnlyCollection<int> debitoriOid,
        IReadOnlyCollection<int> creditoriOid,
        CancellationToken cancellationToken)
    {
        if (posizioneOid <= 0 || debitoriOid.Count == 0 || creditoriOid.Count == 0)
        {
            return false;
        }

        // The position must be found exactly once; an OID with no match gives 0 and the method
        // stops there.
        await using (var command = new FbCommand(
            "SELECT COUNT(*) FROM POSIZIONE WHERE OID = @OID",
            connection)
        {
            Transaction = transaction as FbTransaction
        })
        {
            command.Parameters.AddWithValue("OID", posizioneOid);
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) != 1)
            {
                return false;
            }
        }

        // Distinct makes an OID that appears in both lists get one lookup. Each subject costs its
        // own query, and the first one missing returns false.
        foreach (var oid in debitoriOid.Concat(creditoriOid).Distinct())
        {
            await using var command = new FbCommand(
                "SELECT COUNT(*) FROM SOGGETTO WHERE OID = @OID",
                connection)
            {
                Transaction = transaction as FbTransaction
            };
            command.Parameters.AddWithValue("OID", oid);
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) != 1)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// All existing links of the fascicolo are deleted and then rebuilt. Duplicates are removed
    /// within each role, but not across roles, so one subject listed as both debtor and creditor
    /// gets two rows. Debtors are inserted first, then creditors, each row with its own OID from
    /// SQ_FASCICOLO_SOGGETTO.
    /// </summary>
    public static async Task ReplaceSubjectsAsync(
        FbConnection connection,
        DbTransaction transaction,
        int fascicoloOid,
        IEnumerable<int> debitoriOid,
        IEnumerable<int> creditoriOid,
        int oidUtente,
        DateTime now,
        CancellationToken cancellationToken)
    {
        await ExecuteAsync(
            connection,
            transaction,
            "DELETE FROM FASCICOLO_SOGGETTO WHERE FASCICOLO_OID = @FASCICOLO",
            cancellationToken,
            ("FASCICOLO", fascicoloOid));

        foreach (var item in debitoriOid.Distinct().Select(oid => (oid, Role: "DEBITORE"))
            .Concat(creditoriOid.Distinct().Select(oid => (oid, Role: "CREDITORE"))))
        {
            var oid = await GetNextOidAsync(
                connection,
                transaction,
                "SQ_FASCICOLO_SOGGETTO",
                cancellationToken);
            await ExecuteAsync(
                connection,
                transaction,
                """
                INSERT INTO FASCICOLO_SOGGETTO
                    (OID, FASCICOLO_OID, SOGGETTO_OID, RUOLO,
                     CREATO_IL, CREATO_DA_UTENTE_OID)
                VALUES
                    (@OID, @FASCICOLO, @SOGGETTO, @RUOLO,
                     @CREATO_IL, @CREATO_DA)
                """,
                cancellationToken,
                ("OID", oid),
                ("FASCICOLO", fascicoloOid),
                ("SOGGETTO", item.oid),
                ("RUOLO", item.Role),
                ("CREATO_IL", now),
                ("CREATO_DA", oidUtente));
        }
    }

    /// <summary>
    /// Inserts one Affido of the file, with its OID from SQ_AFFIDO. The caller gives the code
    /// already trimmed and the creation time stamp.
    /// </summary>
    internal static async Task InsertAffidoAsync(
        FbConnection connection,
        DbTransaction transaction,
        int fascicoloOid,
        string idAffido,
        DateOnly dataAffido,
        int oidUtente,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var affidoOid = await GetNextOidAsync(
            connection,
            transaction,
            "SQ_AFFIDO",
            cancellationToken);
        // The DateOnly value is sent as a DateTime at midnight.
        await ExecuteAsync(
            connection,
            transaction,
            """
            INSERT INTO AFFIDO
                (OID, FASCICOLO_OID, ID_AFFIDO, DATA_AFFIDO, VERSIONE,
                 CREATO_IL, CREATO_DA_UTENTE_OID)
            VALUES
                (@OID, @FASCICOLO, @ID_AFFIDO, @DATA_AFFIDO, 1,
                 @CREATO_IL, @CREATO_DA)
            """,
            cancellationToken,
            ("OID", affidoOid),
            ("FASCICOLO", fascicoloOid),
            ("ID_AFFIDO", idAffido),
            ("DATA_AFFIDO", dataAffido.ToDateTime(TimeOnly.MinValue)),
            ("CREATO_IL", now),
            ("CREATO_DA", oidUtente));
    }

    internal static async Task<int> GetNextOidAsync(
        FbConnection connection,
        DbTransaction transaction,
        string sequence,
        CancellationToken cancellationToken)
    {
        // A sequence name cannot be a parameter, so it is interpolated. Only fixed names written
        // in the fascicoli classes reach it.
        await using var command = new FbCommand(
            $"SELECT NEXT VALUE FOR {sequence} FROM RDB$DATABASE",
            connection)
        {
            Transaction = transaction as FbTransaction
        };
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // Convert.ToInt32 throws OverflowException if the sequence value exceeds the int range.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Parameter names are given without the @ used in the SQL text. The method returns the
    /// affected row count, which the callers here ignore.
    /// </summary>
    internal static async Task<int> ExecuteAsync(
        FbConnection connection,
        DbTransaction transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = new FbCommand(sql, connection)
        {
            Transaction = transaction as FbTransaction
        };
        foreach (var parameter in parameters)
        {
            // A null value is mapped to DBNull.Value so that it is sent as SQL NULL.
            command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
