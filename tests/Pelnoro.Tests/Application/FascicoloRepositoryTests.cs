/*
 * Integration tests that call FascicoloRepository against a Firebird test database and check its
 * status codes and returned data for identification updates, affido edits and duplicate matching.
 * Each test first writes its own rows through Seed, either as raw inserts or as a full fascicolo
 * created by FascicoloDataWriter in a committed transaction. The tests then call the repository,
 * which opens its own connections through TestConnectionFactory on the same database. The class
 * fixture gives every test in the class one shared database, so each test uses its own archive
 * numbers and names to keep its rows apart from the others.
 */
using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Fascicoli;
using Pelnoro.Shared.Fascicoli;

namespace Pelnoro.Tests.Application;

public sealed class FascicoloRepositoryTests : IClassFixture<FirebirdDatabase>
{
    private readonly FirebirdDatabase database;
    private readonly FascicoloRepository repository;

    public FascicoloRepositoryTests(FirebirdDatabase database)
    {
        this.database = database;
        // The repository reads through the same FirebirdDatabase that Seed writes to, so seeded
        // rows must be committed before the repository can see them.
        repository = new FascicoloRepository(new TestConnectionFactory(database));
    }

    [Fact]
    public async Task Identification_update_replaces_subjects_and_checks_version_and_archive_number()
    {
        var posizione = Seed.Posizione(database, "POS-ID");
        var altraPosizione = Seed.Posizione(database, "POS-ID-2");
        var (debitore, creditore, altro) = (Seed.Soggetto(database, "Deb ID"), Seed.Soggetto(database, "Cred ID"), Seed.Soggetto(database, "Altro ID"));
        var oid = await Seed.FascicoloAsync(database, "ARC-ID-1", posizione, debitore, creditore, "A1");
        // A second fascicolo holding ARC-ID-2 is needed later so that the archive-number clash can
        // be provoked.
        await Seed.FascicoloAsync(database, "ARC-ID-2", posizione, debitore, creditore, "B1");

        // Version 1 is the version the seeded fascicolo has, so this update succeeds. The padded
        // lowercase number checks trimming and that case is stored as typed.
        var result = await repository.UpdateIdentificationAsync(oid, Identificazione(" arc-id-1b ", altraPosizione, [debitore, altro], [creditore], 1), 7);

        Assert.Equal(FascicoloWriteStatus.Success, result.Status);
        Assert.Equal(2, result.Value!.Versione);
        Assert.Equal("arc-id-1b", result.Value.NumeroArchivio);
        Assert.Equal("POS-ID-2", result.Value.Posizione);
        // Debtors come back in the order of the request list, and the list replaces the original
        // single debtor rather than adding to it.
        Assert.Equal(["Deb ID", "Altro ID"], result.Value.Debitori.Select(item => item.Denominazione));
        Assert.Equal("Cred ID", Assert.Single(result.Value.Creditori).Denominazione);
        // An identification update leaves the affidi untouched.
        Assert.Equal("A1", Assert.Single(result.Value.Affidi).IdAffido);

        // The version read before the update is now stale.
        Assert.Equal(FascicoloWriteStatus.ConcurrencyConflict,
            (await repository.UpdateIdentificationAsync(oid, Identificazione("ARC-ID-1C", posizione, [debitore], [creditore], 1), 7)).Status);
        // The version passed is the current one (2), so the failure comes only from the number.
        // "Arc-Id-2" differs from the stored ARC-ID-2 only in case, so the uniqueness check
        // ignores case.
        Assert.Equal(FascicoloWriteStatus.DuplicateNumeroArchivio,
            (await repository.UpdateIdentificationAsync(oid, Identificazione("Arc-Id-2", posizione, [debitore], [creditore], 2), 7)).Status);
        // Creditor OID 99999 has no seeded SOGGETTO row, so the reference is rejected instead of
        // being saved.
        Assert.Equal(FascicoloWriteStatus.InvalidReference,
            (await repository.UpdateIdentificationAsync(oid, Identificazione("ARC-ID-1D", posizione, [debitore], [99999], 2), 7)).Status);
        // An unknown fascicolo OID reports NotFound whatever version is sent.
        Assert.Equal(FascicoloWriteStatus.NotFound,
            (await repository.UpdateIdentificationAsync(99999, Identificazione("ARC-ID-X", posizione, [debitore], [creditore], 1), 7)).Status);
    }

    [Fact]
    public async Task Affidi_are_added_edited_and_deleted_but_never_duplicated_or_emptied()
    {
        var posizione = Seed.Posizione(database, "POS-AFF");
        var oid = await Seed.FascicoloAsync(database, "ARC-AFF", posizione, Seed.Soggetto(database, "Deb AFF"), Seed.Soggetto(database, "Cred AFF"), "A1");

        // A new affido is sent with version 0. The result is the whole fascicolo, so the new row
        // is picked out of its affidi by code.
        var created = await repository.CreateAffidoAsync(oid, Affido("A2", new DateOnly(2024, 3, 1), 0), 7);
        Assert.Equal(FascicoloWriteStatus.Success, created.Status);
        var a2 = Assert.Single(created.Value!.Affidi, item => item.IdAffido == "A2");
        Assert.Equal(new DateOnly(2024, 3, 1), a2.DataAffido);

        // Codes are unique per file ignoring case and blanks, on create and on edit.
        Assert.Equal(FascicoloWriteStatus.DuplicateAffido, (await repository.CreateAffidoAsync(oid, Affido(" a1 ", new DateOnly(2024, 1, 1), 0), 7)).Status);
        // Here 1 is A2's current version, so only the clash with A1 causes the refusal.
        Assert.Equal(FascicoloWriteStatus.DuplicateAffido, (await repository.UpdateAffidoAsync(oid, a2.Oid, Affido("A1", a2.DataAffido, 1), 7)).Status);

        var updated = await repository.UpdateAffidoAsync(oid, a2.Oid, Affido("A3", new DateOnly(2024, 4, 2), 1), 7);
        Assert.Equal(FascicoloWriteStatus.Success, updated.Status);
        var a3 = Assert.Single(updated.Value!.Affidi, item => item.Oid == a2.Oid);
        // A successful edit raises the affido's own version from 1 to 2.
        Assert.Equal(("A3", new DateOnly(2024, 4, 2), 2), (a3.IdAffido, a3.DataAffido, a3.Versione));
        Assert.Equal(FascicoloWriteStatus.ConcurrencyConflict, (await repository.UpdateAffidoAsync(oid, a2.Oid, Affido("A4", a3.DataAffido, 1), 7)).Status);
        // Delete also checks the affido version: 1 is now stale.
        Assert.Equal(FascicoloWriteStatus.ConcurrencyConflict, (await repository.DeleteAffidoAsync(oid, a3.Oid, 1, 7)).Status);

        var deleted = await repository.DeleteAffidoAsync(oid, a3.Oid, 2, 7);
        Assert.Equal(FascicoloWriteStatus.Success, deleted.Status);
        var last = Assert.Single(deleted.Value!.Affidi);
        // Deleting A3 leaves A1 as the only affido, and removing that one too is refused, so a
        // fascicolo always keeps at least one affido.
        Assert.Equal(FascicoloWriteStatus.LastAffido, (await repository.DeleteAffidoAsync(oid, last.Oid, last.Versione, 7)).Status);
        // An affido that is already gone reports NotFound, even with its last valid version.
        Assert.Equal(FascicoloWriteStatus.NotFound, (await repository.DeleteAffidoAsync(oid, a3.Oid, 2, 7)).Status);
        Assert.Equal(FascicoloWriteStatus.NotFound, (await repository.CreateAffidoAsync(99999, Affido("Z", new DateOnly(2024, 1, 1), 0), 7)).Status);
    }

    [Fact]
    public async Task Matches_are_an_equal_archive_number_or_shared_debtor_and_creditor()
    {
        var posizione = Seed.Posizione(database, "POS-MATCH");
        var (debitore, creditore, estraneo) = (Seed.Soggetto(database, "Deb M"), Seed.Soggetto(database, "Cred M"), Seed.Soggetto(database, "Estraneo M"));
        // "simile" shares both the debtor and the creditor of the search, and "stessoNumero"
        // shares only the archive number. ARC-M-3 shares just the debtor and must not match.
        var simile = await Seed.FascicoloAsync(database, "ARC-M-1", posizione, debitore, creditore, "M1");
        var stessoNumero = await Seed.FascicoloAsync(database, "ARC-M-2", posizione, estraneo, estraneo, "M2");
        await Seed.FascicoloAsync(database, "ARC-M-3", posizione, debitore, estraneo, "M3");

        // The padded lowercase number must still find ARC-M-2. With 0 as the last argument, none
        // of the seeded fascicoli is left out.
        var matches = await repository.FindMatchesAsync(" arc-m-2 ", posizione, [debitore], [creditore], 0);

        // The exact archive-number hit comes first, then the party match; ARC-M-3 is absent
        // because a shared debtor alone is not enough.
        Assert.Equal([stessoNumero, simile], matches.Select(item => item.Oid));
        Assert.True(matches[0].NumeroArchivioEsatto);
        Assert.False(matches[1].NumeroArchivioEsatto);
        // With no archive number and simile's own OID as the last argument, nothing remains, so
        // that argument keeps a fascicolo out of its own matches.
        Assert.Empty(await repository.FindMatchesAsync(null, posizione, [debitore], [creditore], simile));
    }

    /// <summary>
    /// Builds the identification request; versione must equal the fascicolo's current version for
    /// the update to succeed.
    /// </summary>
    private static SalvaIdentificazioneFascicoloRequest Identificazione(string numero, int posizione, List<int> debitori, List<int> creditori, int versione) =>
        new() { NumeroArchivio = numero, PosizioneOid = posizione, DebitoriOid = debitori, CreditoriOid = creditori, Versione = versione };

    /// <summary>
    /// Builds the affido request; versione 0 is used for creation, otherwise the affido's current
    /// version.
    /// </summary>
    private static SalvaAffidoRequest Affido(string id, DateOnly data, int versione) =>
        new() { IdAffido = id, DataAffido = data, Versione = versione };
}

/// <summary>
/// Rows the fascicolo and ricorso tests build on, written straight into the test database.
/// </summary>
internal static class Seed
{
    /// <summary>
    /// OID counter shared by every test class that uses Seed. Interlocked.Increment keeps classes
    /// running in parallel from receiving the same OID; the first OID handed out is 1001.
    /// </summary>
    private static int next = 1000;

    /// <summary>
    /// Inserts a POSIZIONE row with the given description and returns the OID it was given.
    /// </summary>
    public static int Posizione(FirebirdDatabase database, string descrizione) =>
        Insert(database, "INSERT INTO POSIZIONE (OID, DESCRIZIONE, CREATO_IL) VALUES (@OID, @TESTO, CURRENT_TIMESTAMP)", descrizione);

    public static int Soggetto(FirebirdDatabase database, string denominazione) =>
        Insert(database, "INSERT INTO SOGGETTO (OID, DENOMINAZIONE, CREATO_IL) VALUES (@OID, @TESTO, CURRENT_TIMESTAMP)", denominazione);

    /// <summary>
    /// Request for a fascicolo with exactly one debtor, one creditor and one affido dated
    /// 2024-01-15, which are the minimum the tests rely on.
    /// </summary>
    public static CreaFascicoloRequest Fascicolo(string numero, int posizione, int debitore, int creditore, string affido) => new()
    {
        NumeroArchivio = numero,
        PosizioneOid = posizione,
        DebitoriOid = [debitore],
        CreditoriOid = [creditore],
        Affidi = [new SalvaAffidoRequest { IdAffido = affido, DataAffido = new DateOnly(2024, 1, 15) }]
    };

    /// <summary>
    /// Creates the fascicolo through the production writer rather than raw SQL, so its child rows
    /// and versions are written the way the repository expects.
    /// </summary>
    public static async Task<int> FascicoloAsync(FirebirdDatabase database, string numero, int posizione, int debitore, int creditore, string affido)
    {
        await using var connection = database.Open();
        await using var transaction = await connection.BeginTransactionAsync();
        var result = await FascicoloDataWriter.CreateAsync(connection, transaction, Fascicolo(numero, posizione, debitore, creditore, affido), 1, CancellationToken.None);
        // The commit comes before the assertion and the return, so the repository's separate
        // connections can see the new fascicolo.
        await transaction.CommitAsync();
        Assert.Equal(FascicoloCreationStatus.Success, result.Status);
        return result.FascicoloOid;
    }

    private static int Insert(FirebirdDatabase database, string sql, string testo)
    {
        // The OID comes from the in-memory counter, not from a database sequence, so the insert
        // never depends on sequence state.
        var oid = Interlocked.Increment(ref next);
        using var connection = database.Open();
        using var command = new FbCommand(sql, connection);
        command.Parameters.AddWithValue("OID", oid);
        command.Parameters.AddWithValue("TESTO", testo);
        command.ExecuteNonQuery();
        return oid;
    }
}
