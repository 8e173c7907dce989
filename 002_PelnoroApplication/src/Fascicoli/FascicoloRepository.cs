/*
 * Case-file storage on the domain Firebird database. Reads go through GetAsync, which builds the
 * detail from GetIdentificationAsync (header and subjects), the file's Affidi and
 * GetProcedureAsync. FindMatchesAsync reuses the identification reader to score candidate files.
 * Each write opens one connection and transaction and runs its checks and its statement inside it.
 * A guarded update or delete that affects no rows becomes a conflict or not-found result, and a
 * successful write ends in CommitAndReadAsync. A write that returns early disposes its transaction
 * without committing, so nothing it did is kept.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Application.Fascicoli;

/// <summary>
/// Reads a case file (fascicolo) with its subjects, position, Affidi and procedures, and writes its
/// identification and Affidi. Each write runs in its own transaction, checks the version it was
/// given and answers with the file re-read in that transaction.
/// </summary>
public sealed class FascicoloRepository
{
    /// <summary>
    /// Applied after sorting, so the ten best-ranked candidates are the ones returned.
    /// </summary>
    private const int MaxMatches = 10;

    private readonly IDomainFirebirdConnectionFactory _connectionFactory;

    public FascicoloRepository(IDomainFirebirdConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Plain read without a transaction; returns null when the file does not exist.
    /// </summary>
    public async Task<FascicoloDettaglioDto?> GetAsync(int oid)
    {
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync();
        return await GetAsync(connection, null, oid, CancellationToken.None);
    }

    /// <summary>
    /// Files that look like the one being entered: an equal archive number (case and surrounding
    /// blanks ignored) always matches; otherwise a file must share at least one debtor and one
    /// creditor. Exact archive numbers come first, then the highest score.
    /// </summary>
    public async Task<IReadOnlyList<FascicoloCorrispondenzaDto>> FindMatchesAsync(
        string? numeroArchivio,
        int posizioneOid,
        int[] debitori,
        int[] creditori,
        int esclusoOid)
    {
        // A null archive number counts as empty. With no number, a match needs at least one shared
        // debtor and one shared creditor, so an empty side means nothing can match and no query
        // runs.
        var numero = numeroArchivio?.Trim() ?? string.Empty;
        if (numero.Length == 0 && (debitori.Length == 0 || creditori.Length == 0))
        {
            return [];
        }

        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync();

        // Candidates: the archive-number match plus every file linked to one of the debtors.
        var candidates = new HashSet<int>();
        // The stored number is trimmed and upper-cased in SQL, and the parameter is already
        // trimmed here, so ' ab12 ' finds 'AB12'. esclusoOid keeps the file being edited out of
        // its own results.
        if (numero.Length > 0)
        {
            await using var command = new FbCommand(
                """
                SELECT OID FROM FASCICOLO
                WHERE UPPER(TRIM(NUMERO_ARCHIVIO)) = UPPER(@NUMERO) AND OID <> @ESCLUSO
                """,
                connection);
            command.Parameters.AddWithValue("NUMERO", numero);
            command.Parameters.AddWithValue("ESCLUSO", esclusoOid);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                candidates.Add(reader.GetInt32(0));
            }
        }

        // Distinct avoids querying the same debtor twice, and the HashSet merges files reached
        // through several debtors or through both routes. Only debtors seed candidates, because a
        // non-exact match must share a debtor anyway; creditors are checked afterwards.
        foreach (var debitore in debitori.Distinct())
        {
            await using var command = new FbCommand(
                """
                SELECT FASCICOLO_OID FROM FASCICOLO_SOGGETTO
                WHERE SOGGETTO_OID = @SOGGETTO AND RUOLO = 'DEBITORE' AND FASCICOLO_OID <> @ESCLUSO
                """,
                connection);
            command.Parameters.AddWithValue("SOGGETTO", debitore);
            command.Parameters.AddWithValue("ESCLUSO", esclusoOid);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                candidates.Add(reader.GetInt32(0));
            }
        }

        var matches = new List<FascicoloCorrispondenzaDto>();
        foreach (var oid in candidates)
        {
            // Each candidate is re-read on the same connection, with one query for the header and
            // one for the subjects. A file that vanished after the candidate query comes back null
            // and is skipped.
            var fascicolo = await GetIdentificationAsync(connection, null, oid, CancellationToken.None);
            if (fascicolo is null)
            {
                continue;
            }

            var esatto = numero.Length > 0 &&
                string.Equals(fascicolo.NumeroArchivio, numero, StringComparison.OrdinalIgnoreCase);
            var debitoriComuni = fascicolo.Debitori.Count(item => debitori.Contains(item.Oid));
            var creditoriComuni = fascicolo.Creditori.Count(item => creditori.Contains(item.Oid));
            // A candidate reached only through a debtor is dropped unless it also shares a
            // creditor. An exact archive number is kept whatever the subjects are.
            if (!esatto && (debitoriComuni == 0 || creditoriComuni == 0))
            {
                continue;
            }

            // Score example: an exact number with two shared debtors, one shared creditor and the
            // same position gives 100 + 10 × 3 + 5 = 135. A non-exact file sharing one debtor and
            // one creditor in another position gives 20. A posizioneOid of 0 never earns the
            // position bonus.
            matches.Add(new FascicoloCorrispondenzaDto
            {
                Oid = oid,
                PosizioneOid = fascicolo.PosizioneOid,
                NumeroArchivio = fascicolo.NumeroArchivio,
                Debitori = fascicolo.Debitori,
                Creditori = fascicolo.Creditori,
                Posizione = fascicolo.Posizione,
                NumeroArchivioEsatto = esatto,
                Punteggio = (esatto ? 100 : 0)
                    + 10 * (debitoriComuni + creditoriComuni)
                    + (posizioneOid > 0 && fascicolo.PosizioneOid == posizioneOid ? 5 : 0)
            });
        }

        // Exact matches sort first whatever their score, then the highest score, then the lowest
        // OID, so ties come out in a repeatable order.
        return matches
            .OrderByDescending(item => item.NumeroArchivioEsatto)
            .ThenByDescending(item => item.Punteggio)
            .ThenBy(item => item.Oid)
            .Take(MaxMatches)
            .ToList();
    }

    public async Task<FascicoloWriteResult> UpdateIdentificationAsync(
        int oid,
        SalvaIdentificazioneFascicoloRequest request,
        int oidUtente)
    {
        // The OID written to the audit columns is whatever the factory resolves from the caller's
        // value.
        oidUtente = _connectionFactory.ResolveAuditUserOid(oidUtente);
        var cancellationToken = CancellationToken.None;
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // The duplicate-number and reference checks run inside the write transaction, before
        // anything is changed, with the file's own OID passed along with the number.
        if (await FascicoloDataWriter.NumeroArchivioExistsAsync(
                connection, transaction, request.NumeroArchivio, oid, cancellationToken))
        {
            return FascicoloWriteResult.DuplicateNumeroArchivio();
        }

        if (!await FascicoloDataWriter.ReferencesValidAsync(
                connection, transaction, request.PosizioneOid, request.DebitoriOid, request.CreditoriOid, cancellationToken))
        {
            return FascicoloWriteResult.InvalidReference();
        }

        var now = DateTime.UtcNow;
        // Optimistic concurrency: the row changes only while VERSIONE still equals the version the
        // client read, and VERSIONE + 1 makes every other holder of that version fail. The archive
        // number is stored trimmed.
        var rows = await ExecuteAsync(
            connection,
            transaction,
            """
            UPDATE FASCICOLO
            SET NUMERO_ARCHIVIO = @NUMERO_ARCHIVIO,
                POSIZIONE_OID = @POSIZIONE,
                VERSIONE = VERSIONE + 1,
                AGGIORNATO_IL = @AGGIORNATO_IL,
                AGGIORNATO_DA_UTENTE_OID = @AGGIORNATO_DA
            WHERE OID = @OID
              AND VERSIONE = @VERSIONE
            """,
            ("NUMERO_ARCHIVIO", request.NumeroArchivio.Trim()),
            ("POSIZIONE", request.PosizioneOid),
            ("AGGIORNATO_IL", now),
            ("AGGIORNATO_DA", oidUtente),
            ("OID", oid),
            ("VERSIONE", request.Versione));
        // Zero rows means either the file is gone or its version has moved on. ExistsAsync, run in
        // the same transaction, tells the two apart.
        if (rows == 0)
        {
            return await ExistsAsync(connection, transaction, oid)
                ? FascicoloWriteResult.ConcurrencyConflict()
                : FascicoloWriteResult.NotFound();
        }

        // Subjects are replaced only after the header update matched, so a conflict leaves them
        // untouched. They share the transaction with the header and commit together.
        await FascicoloDataWriter.ReplaceSubjectsAsync(
            connection,
            transaction,
            oid,
            request.DebitoriOid,
            request.CreditoriOid,
            oidUtente,
            now,
            cancellationToken);

        return await CommitAndReadAsync(connection, transaction, oid);
    }

    /// <summary>
    /// No version is checked here, since there is no existing row. A new Affido only needs an
    /// existing file and a code not yet used in it, and excludedOid 0 is passed because there is no
    /// row to leave out of the duplicate check.
    /// </summary>
    public async Task<FascicoloWriteResult> CreateAffidoAsync(int fascicoloOid, SalvaAffidoRequest request, int oidUtente)
    {
        oidUtente = _connectionFactory.ResolveAuditUserOid(oidUtente);
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        if (!await ExistsAsync(connection, transaction, fascicoloOid))
        {
            return FascicoloWriteResult.NotFound();
        }

        // The code is trimmed before both the duplicate check and the insert, so what is stored is
        // what was compared.
        var idAffido = request.IdAffido.Trim();
        if (await AffidoExistsAsync(connection, transaction, fascicoloOid, idAffido, excludedOid: 0))
        {
            return FascicoloWriteResult.DuplicateAffido();
        }

        await FascicoloDataWriter.InsertAffidoAsync(
            connection,
            transaction,
            fascicoloOid,
            idAffido,
            request.DataAffido!.Value,
            oidUtente,
            DateTime.UtcNow,
            CancellationToken.None);

        return await CommitAndReadAsync(connection, transaction, fascicoloOid);
    }

    public async Task<FascicoloWriteResult> UpdateAffidoAsync(
        int fascicoloOid,
        int affidoOid,
        SalvaAffidoRequest request,
        int oidUtente)
    {
        oidUtente = _connectionFactory.ResolveAuditUserOid(oidUtente);
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        // The duplicate check leaves out the Affido being edited, so saving it again with its own
        // code is allowed.
        var idAffido = request.IdAffido.Trim();
        if (await AffidoExistsAsync(connection, transaction, fascicoloOid, idAffido, affidoOid))
        {
            return FascicoloWriteResult.DuplicateAffido();
        }

        // FASCICOLO_OID in the WHERE clause prevents this file's path from changing another file's
        // Affido. The date is stored at midnight through TimeOnly.MinValue, and VERSIONE works as
        // in the identification update.
        var rows = await ExecuteAsync(
            connection,
            transaction,
            """
            UPDATE AFFIDO
            SET ID_AFFIDO = @ID_AFFIDO,
                DATA_AFFIDO = @DATA_AFFIDO,
                VERSIONE = VERSIONE + 1,
                AGGIORNATO_IL = @AGGIORNATO_IL,
                AGGIORNATO_DA_UTENTE_OID = @AGGIORNATO_DA
            WHERE OID = @OID
              AND FASCICOLO_OID = @FASCICOLO
              AND VERSIONE = @VERSIONE
            """,
            ("ID_AFFIDO", idAffido),
            ("DATA_AFFIDO", request.DataAffido!.Value.ToDateTime(TimeOnly.MinValue)),
            ("AGGIORNATO_IL", DateTime.UtcNow),
            ("AGGIORNATO_DA", oidUtente),
            ("OID", affidoOid),
            ("FASCICOLO", fascicoloOid),
            ("VERSIONE", request.Versione));
        // If the Affido still belongs to this file, zero rows means a stale version. Otherwise it
        // is missing or belongs to another file, and both cases are reported as NotFound.
        if (rows == 0)
        {
            return await AffidoBelongsAsync(connection, transaction, fascicoloOid, affidoOid)
                ? FascicoloWriteResult.ConcurrencyConflict()
                : FascicoloWriteResult.NotFound();
        }

        return await CommitAndReadAsync(connection, transaction, fascicoloOid);
    }

    /// <summary>
    /// A file keeps at least one Affido, so deleting its only one is refused.
    /// </summary>
    public async Task<FascicoloWriteResult> DeleteAffidoAsync(int fascicoloOid, int affidoOid, int versione, int oidUtente)
    {
        await using var connection = _connectionFactory.Create();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        // Ownership is checked first, so a wrong pair of OIDs reports NotFound before the count or
        // version are looked at.
        if (!await AffidoBelongsAsync(connection, transaction, fascicoloOid, affidoOid))
        {
            return FascicoloWriteResult.NotFound();
        }

        await using (var count = new FbCommand(
            "SELECT COUNT(*) FROM AFFIDO WHERE FASCICOLO_OID = @FASCICOLO",
            connection)
        {
            Transaction = transaction
        })
        {
            count.Parameters.AddWithValue("FASCICOLO", fascicoloOid);
            // The count includes the Affido being deleted. A file with 2 Affidi may drop to 1, but
            // with 1 the result is LastAffido and nothing is deleted.
            if (Convert.ToInt32(await count.ExecuteScalarAsync()) <= 1)
            {
                return FascicoloWriteResult.LastAffido();
            }
        }

        var rows = await ExecuteAsync(
            connection,
            transaction,
            "DELETE FROM AFFIDO WHERE OID = @OID AND FASCICOLO_OID = @FASCICOLO AND VERSIONE = @VERSIONE",
            ("OID", affidoOid),
            ("FASCICOLO", fascicoloOid),
            ("VERSIONE", versione));
        // Existence under this file was already confirmed in this transaction, so zero rows here
        // is read as a version mismatch.
        if (rows == 0)
        {
            return FascicoloWriteResult.ConcurrencyConflict();
        }

        return await CommitAndReadAsync(connection, transaction, fascicoloOid);
    }

    /// <summary>
    /// The file is read before committing, so the returned detail is what this transaction wrote.
    /// If the file is missing the method throws, and the transaction is then disposed without a
    /// commit.
    /// </summary>
    private static async Task<FascicoloWriteResult> CommitAndReadAsync(
        FbConnection connection,
        DbTransaction transaction,
        int fascicoloOid)
    {
        var detail = await GetAsync(connection, transaction, fascicoloOid, CancellationToken.None)
            ?? throw new InvalidOperationException("Fascicolo aggiornato non trovato.");
        await transaction.CommitAsync();
        return FascicoloWriteResult.Succeeded(detail);
    }

    /// <summary>
    /// Builds the full detail in three steps: identification, then Affidi ordered by date and then
    /// OID, then procedures. Returns null only when the file row is missing. The transaction may be
    /// null for plain reads, and the as-cast passes that null on to each command.
    /// </summary>
    private static async Task<FascicoloDettaglioDto?> GetAsync(
        FbConnection connection,
        DbTransaction? transaction,
        int oid,
        CancellationToken cancellationToken)
    {
        var identification = await GetIdentificationAsync(connection, transaction, oid, cancellationToken);
        if (identification is null)
        {
            return null;
        }

        var affidi = new List<AffidoDto>();
        await using (var command = new FbCommand(
            """
            SELECT OID, ID_AFFIDO, DATA_AFFIDO, VERSIONE
            FROM AFFIDO
            WHERE FASCICOLO_OID = @OID
            ORDER BY DATA_AFFIDO, OID
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        })
        {
            command.Parameters.AddWithValue("OID", oid);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // DATA_AFFIDO is read as a DateTime and cut to its date part; the owning file's
                // OID is filled in from the argument.
                affidi.Add(new AffidoDto(
                    reader.GetInt32(0),
                    oid,
                    reader.GetString(1).Trim(),
                    DateOnly.FromDateTime(reader.GetDateTime(2)),
                    reader.GetInt32(3)));
            }
        }

        return new FascicoloDettaglioDto
        {
            Oid = oid,
            Versione = identification.Versione,
            PosizioneOid = identification.PosizioneOid,
            NumeroArchivio = identification.NumeroArchivio,
            Debitori = identification.Debitori,
            Creditori = identification.Creditori,
            Posizione = identification.Posizione,
            Procedure = await GetProcedureAsync(connection, transaction, oid, identification.NumeroArchivio, cancellationToken),
            Affidi = affidi
        };
    }

    /// <summary>
    /// The file's header (version, archive number, position) and its debtors and creditors,
    /// without its Affidi and procedures; null when the file does not exist.
    /// </summary>
    private static async Task<Identification?> GetIdentificationAsync(
        FbConnection connection,
        DbTransaction? transaction,
        int oid,
        CancellationToken cancellationToken)
    {
        // The header goes into locals inside its own block, so its reader is disposed before the
        // subjects command runs on the same connection.
        int versione;
        int posizioneOid;
        string numeroArchivio;
        string posizione;
        await using (var command = new FbCommand(
            """
            SELECT F.VERSIONE, F.POSIZIONE_OID, F.NUMERO_ARCHIVIO, P.DESCRIZIONE
            FROM FASCICOLO F
            LEFT JOIN POSIZIONE P ON P.OID = F.POSIZIONE_OID
            WHERE F.OID = @OID
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        })
        {
            command.Parameters.AddWithValue("OID", oid);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                return null;
            }

            versione = reader.GetInt32(0);
            // A NULL position becomes 0, and a NULL archive number or position description becomes
            // an empty string. The LEFT JOIN also gives an empty description when the position row
            // does not exist.
            posizioneOid = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
            numeroArchivio = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();
            posizione = reader.IsDBNull(3) ? string.Empty : reader.GetString(3).Trim();
        }

        var debitori = new List<SoggettoProceduraDto>();
        var creditori = new List<SoggettoProceduraDto>();
        await using (var command = new FbCommand(
            """
            SELECT FS.RUOLO, S.OID, S.DENOMINAZIONE
            FROM FASCICOLO_SOGGETTO FS
            JOIN SOGGETTO S ON S.OID = FS.SOGGETTO_OID
            WHERE FS.FASCICOLO_OID = @OID
            ORDER BY FS.OID
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        })
        {
            command.Parameters.AddWithValue("OID", oid);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Rows whose trimmed role is exactly 'DEBITORE' go to debtors, and every other
                // role goes to creditors. Order within each list follows FASCICOLO_SOGGETTO.OID.
                var soggetto = new SoggettoProceduraDto(reader.GetInt32(1), reader.GetString(2).Trim());
                (reader.GetString(0).Trim() == "DEBITORE" ? debitori : creditori).Add(soggetto);
            }
        }

        return new Identification(versione, posizioneOid, numeroArchivio, posizione, debitori, creditori);
    }

    /// <summary>
    /// The procedures on the file: its cases that are not deleted, then its ricorso. The
    /// reference shown is the file's archive number.
    /// </summary>
    private static async Task<IReadOnlyList<ProceduraFascicoloDto>> GetProcedureAsync(
        FbConnection connection,
        DbTransaction? transaction,
        int oid,
        string numeroArchivio,
        CancellationToken cancellationToken)
    {
        // Cases come first, ordered by OID, and ricorsi are appended after all of them, so the
        // list is not in one global OID order.
        var procedure = new List<ProceduraFascicoloDto>();
        await using (var command = new FbCommand(
            """
            SELECT PR.OID, PR.TIPO_PROCEDURA, PR.ARCHIVIATA, FA.DESCRIZIONE
            FROM PRATICA PR
            LEFT JOIN FASE_PRATICA FA ON FA.OID = PR.FASE_OID
            WHERE PR.FASCICOLO_OID = @OID
              AND PR.ELIMINATA = '0'
            ORDER BY PR.OID
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        })
        {
            command.Parameters.AddWithValue("OID", oid);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var tipo = reader.GetString(1).Trim();
                // A case with ARCHIVIATA '1' shows as Archiviata. Otherwise it shows its phase
                // description, or an empty string when the case has no phase row.
                var stato = reader.GetString(2) == "1"
                    ? "Archiviata"
                    : reader.IsDBNull(3) ? string.Empty : reader.GetString(3).Trim();
                procedure.Add(new ProceduraFascicoloDto(reader.GetInt32(0), tipo, DescriviTipo(tipo), numeroArchivio, stato));
            }
        }

        // Each ricorso row is listed with the fixed decreto ingiuntivo type and the state
        // 'Attivo'; no column of RICORSO is read besides its OID.
        await using (var command = new FbCommand(
            "SELECT OID FROM RICORSO WHERE FASCICOLO_OID = @OID ORDER BY OID",
            connection)
        {
            Transaction = transaction as FbTransaction
        })
        {
            command.Parameters.AddWithValue("OID", oid);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                procedure.Add(new ProceduraFascicoloDto(
                    reader.GetInt32(0),
                    TipiProcedura.RicorsoDecretoIngiuntivo,
                    DescriviTipo(TipiProcedura.RicorsoDecretoIngiuntivo),
                    numeroArchivio,
                    "Attivo"));
            }
        }

        return procedure;
    }

    /// <summary>
    /// Type codes without a description here are shown as the code itself.
    /// </summary>
    private static string DescriviTipo(string tipo) => tipo switch
    {
        TipiProcedura.RicorsoDecretoIngiuntivo => "Ricorso per decreto ingiuntivo",
        TipiProcedura.Opposizione => "Opposizione",
        TipiProcedura.PignoramentoPressoTerzi => "Pignoramento presso terzi",
        TipiProcedura.PignoramentoMobiliare => "Pignoramento mobiliare",
        _ => tipo
    };

    /// <summary>
    /// Affido codes are unique within a file, ignoring case and surrounding blanks.
    /// </summary>
    private static async Task<bool> AffidoExistsAsync(
        FbConnection connection,
        DbTransaction transaction,
        int fascicoloOid,
        string idAffido,
        int excludedOid)
    {
        // The column is trimmed and upper-cased in SQL, and both callers trim the code first, so
        // 'a1 ' and 'A1' count as the same code. excludedOid lets an update skip its own row.
        await using var command = new FbCommand(
            """
            SELECT COUNT(*) FROM AFFIDO
            WHERE FASCICOLO_OID = @FASCICOLO
              AND UPPER(TRIM(ID_AFFIDO)) = UPPER(@ID_AFFIDO)
              AND OID <> @OID_ESCLUSO
            """,
            connection)
        {
            Transaction = transaction as FbTransaction
        };
        command.Parameters.AddWithValue("FASCICOLO", fascicoloOid);
        command.Parameters.AddWithValue("ID_AFFIDO", idAffido);
        command.Parameters.AddWithValue("OID_ESCLUSO", excludedOid);
        return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Counts instead of fetching the row. Returns true only when the Affido exists and belongs to
    /// the given file.
    /// </summary>
    private static async Task<bool> AffidoBelongsAsync(
        FbConnection connection,
        DbTransaction transaction,
        int fascicoloOid,
        int affidoOid)
    {
        await using var command = new FbCommand(
            "SELECT COUNT(*) FROM AFFIDO WHERE OID = @OID AND FASCICOLO_OID = @FASCICOLO",
            connection)
        {
            Transaction = transaction as FbTransaction
        };
        command.Parameters.AddWithValue("OID", affidoOid);
        command.Parameters.AddWithValue("FASCICOLO", fascicoloOid);
        return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Used only to tell a version conflict from a missing file after an update matched no rows.
    /// </summary>
    private static async Task<bool> ExistsAsync(FbConnection connection, DbTransaction transaction, int oid)
    {
        await using var command = new FbCommand("SELECT COUNT(*) FROM FASCICOLO WHERE OID = @OID", connection)
        {
            Transaction = transaction as FbTransaction
        };
        command.Parameters.AddWithValue("OID", oid);
        return Convert.ToInt32(await command.ExecuteScalarAsync()) > 0;
    }

    /// <summary>
    /// Forwards to FascicoloDataWriter with no cancellation. The count it returns is what the write
    /// methods test against zero.
    /// </summary>
    private static Task<int> ExecuteAsync(
        FbConnection connection,
        DbTransaction transaction,
        string sql,
        params (string Name, object? Value)[] parameters)
        => FascicoloDataWriter.ExecuteAsync(connection, transaction, sql, CancellationToken.None, parameters);

    /// <summary>
    /// The header and subjects of a file without its Affidi and procedures. FindMatchesAsync uses
    /// it to score candidates, and GetAsync builds it into the full detail.
    /// </summary>
    private sealed record Identification(
        int Versione,
        int PosizioneOid,
        string NumeroArchivio,
        string Posizione,
        IReadOnlyList<SoggettoProceduraDto> Debitori,
        IReadOnlyList<SoggettoProceduraDto> Creditori);
}
