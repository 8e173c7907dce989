/*
 * Checks DebitoreRepository and PosizioneRepository against one FirebirdDatabase that xUnit shares
 * across this class's tests through IClassFixture. Both repositories follow the same write
 * pattern. Names are trimmed and duplicates are found regardless of case. Writes take the version
 * they expect as the third argument, and a refused write returns a status of Duplicate,
 * ConcurrencyConflict or NotFound instead of a value. Only one test here creates posizioni, which
 * keeps the exact posizione search results stable.
 */
using Pelnoro.Application.Anagrafiche;

namespace Pelnoro.Tests.Application;

public sealed class AnagraficheRepositoryTests : IClassFixture<FirebirdDatabase>
{
    private readonly DebitoreRepository debitori;
    private readonly PosizioneRepository posizioni;

    public AnagraficheRepositoryTests(FirebirdDatabase database)
    {
        var factory = new TestConnectionFactory(database);
        debitori = new DebitoreRepository(factory);
        posizioni = new PosizioneRepository(factory);
    }

    [Fact]
    public async Task Debitori_are_created_renamed_and_deactivated_with_duplicate_and_version_checks()
    {
        // Leading and trailing spaces are dropped, and a new record starts active at version 1.
        var creato = (await debitori.CreateAsync(" Bianchi Srl ", 1, CancellationToken.None)).Value!;
        Assert.Equal(("Bianchi Srl", true, 1), (creato.Denominazione, creato.Attivo, creato.Versione));
        Assert.Equal(AnagraficaWriteStatus.Duplicate, (await debitori.CreateAsync("BIANCHI SRL", 1, CancellationToken.None)).Status);

        var rinominato = await debitori.UpdateAsync(creato.Oid, "Bianchi Spa", 1, 1, CancellationToken.None);
        Assert.Equal(("Bianchi Spa", 2), (rinominato.Value!.Denominazione, rinominato.Value.Versione));
        // The third argument is the expected version, and 1 is stale after the rename moved the
        // record to 2.
        Assert.Equal(AnagraficaWriteStatus.ConcurrencyConflict, (await debitori.UpdateAsync(creato.Oid, "Bianchi", 1, 1, CancellationToken.None)).Status);
        // An Oid with no record gives NotFound.
        Assert.Equal(AnagraficaWriteStatus.NotFound, (await debitori.SetActiveAsync(99999, false, 1, 1, CancellationToken.None)).Status);
        Assert.False((await debitori.SetActiveAsync(creato.Oid, false, 2, 1, CancellationToken.None)).Value!.Attivo);
        // Search matches text regardless of case, and the boolean lets inactive records in only
        // when true.
        Assert.Empty(await debitori.SearchAsync("bianchi", false, 10, CancellationToken.None));
        Assert.Single(await debitori.SearchAsync("bianchi", true, 10, CancellationToken.None));
    }

    [Fact]
    public async Task Posizioni_are_created_renamed_and_deactivated_with_duplicate_and_version_checks()
    {
        var creata = (await posizioni.CreateAsync(" Banca Uno ", 1, CancellationToken.None)).Value!;
        var altra = (await posizioni.CreateAsync("Banca Due", 1, CancellationToken.None)).Value!;
        Assert.Equal(("Banca Uno", true, 1), (creata.Descrizione, creata.Attivo, creata.Versione));
        Assert.Equal(AnagraficaWriteStatus.Duplicate, (await posizioni.CreateAsync("banca uno", 1, CancellationToken.None)).Status);
        // Renaming onto another posizione's name is also a duplicate, again regardless of case.
        Assert.Equal(AnagraficaWriteStatus.Duplicate, (await posizioni.UpdateAsync(altra.Oid, "BANCA UNO", 1, 1, CancellationToken.None)).Status);

        var rinominata = await posizioni.UpdateAsync(creata.Oid, "Banca Uno Spa", 1, 1, CancellationToken.None);
        Assert.Equal(("Banca Uno Spa", 2), (rinominata.Value!.Descrizione, rinominata.Value.Versione));
        // SetActiveAsync applies the same version check, so 1 is stale after the rename.
        Assert.Equal(AnagraficaWriteStatus.ConcurrencyConflict, (await posizioni.SetActiveAsync(creata.Oid, false, 1, 1, CancellationToken.None)).Status);
        Assert.Equal(AnagraficaWriteStatus.NotFound, (await posizioni.UpdateAsync(99999, "X", 1, 1, CancellationToken.None)).Status);
        Assert.False((await posizioni.SetActiveAsync(creata.Oid, false, 2, 1, CancellationToken.None)).Value!.Attivo);
        Assert.Equal(["Banca Due"], (await posizioni.SearchAsync("banca", false, 10, CancellationToken.None)).Select(p => p.Descrizione));
        // A null filter lists every posizione, active or not, in ascending description order.
        Assert.Equal(["Banca Due", "Banca Uno Spa"], (await posizioni.SearchAsync(null, true, 10, CancellationToken.None)).Select(p => p.Descrizione));
    }
}
