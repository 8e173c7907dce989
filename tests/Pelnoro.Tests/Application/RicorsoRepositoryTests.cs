/*
 * Creates ricorsi through RicorsoRepository on a fresh database and reads each one back by Oid, in
 * a search and as a procedure of its fascicolo. A ricorso can go on a fascicolo created in the
 * same call or on one that already exists. Create returns a status instead of throwing for a
 * second ricorso, a repeated archive number or a missing fascicolo.
 */
using Pelnoro.Application.Fascicoli;
using Pelnoro.Application.Ricorsi;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Ricorsi;

namespace Pelnoro.Tests.Application;

public sealed class RicorsoRepositoryTests : IClassFixture<FirebirdDatabase>
{
    private readonly FirebirdDatabase database;
    private readonly RicorsoRepository repository;

    public RicorsoRepositoryTests(FirebirdDatabase database)
    {
        this.database = database;
        repository = new RicorsoRepository(new TestConnectionFactory(database));
    }

    [Fact]
    public async Task A_ricorso_is_created_on_a_new_fascicolo_once_and_read_back()
    {
        // The posizione and both soggetti come first so the new fascicolo can refer to them.
        var posizione = Seed.Posizione(database, "POS-RIC");
        var (debitore, creditore) = (Seed.Soggetto(database, "Deb RIC"), Seed.Soggetto(database, "Cred RIC"));

        // NuovoFascicolo makes CreateAsync create the fascicolo and the ricorso in one call.
        var created = await repository.CreateAsync(
            new CreaRicorsoRequest { NuovoFascicolo = Seed.Fascicolo("ARC-RIC", posizione, debitore, creditore, "R1") }, 7);

        Assert.Equal(RicorsoCreateStatus.Success, created.Status);
        var ricorso = created.Value!;
        Assert.Equal(ricorso, await repository.GetAsync(ricorso.Oid));
        // The search row for the new ricorso carries its fascicolo and a count of one affido.
        var elenco = Assert.Single(await repository.SearchAsync(200), item => item.Oid == ricorso.Oid);
        Assert.Equal((ricorso.FascicoloOid, 1), (elenco.FascicoloOid, elenco.NumeroAffidi));
        // A separate FascicoloRepository reads the fascicolo, whose only procedure must be this
        // ricorso with the ricorso decreto ingiuntivo type.
        var procedura = Assert.Single((await new FascicoloRepository(new TestConnectionFactory(database)).GetAsync(ricorso.FascicoloOid))!.Procedure);
        Assert.Equal((ricorso.Oid, TipiProcedura.RicorsoDecretoIngiuntivo), (procedura.Oid, procedura.Tipo));

        // One ricorso per fascicolo; a new fascicolo must not repeat an archive number.
        Assert.Equal(RicorsoCreateStatus.DuplicateRicorso,
            (await repository.CreateAsync(new CreaRicorsoRequest { FascicoloOid = ricorso.FascicoloOid }, 7)).Status);
        // "arc-ric" differs from "ARC-RIC" only in case and is still refused, so archive numbers
        // are compared without regard to case.
        Assert.Equal(RicorsoCreateStatus.DuplicateNumeroArchivio,
            (await repository.CreateAsync(new CreaRicorsoRequest { NuovoFascicolo = Seed.Fascicolo("arc-ric", posizione, debitore, creditore, "R2") }, 7)).Status);
    }

    [Fact]
    public async Task A_ricorso_on_an_existing_fascicolo_needs_a_complete_one()
    {
        var posizione = Seed.Posizione(database, "POS-RIC-2");
        var fascicolo = await Seed.FascicoloAsync(database, "ARC-RIC-2", posizione, Seed.Soggetto(database, "Deb RIC 2"), Seed.Soggetto(database, "Cred RIC 2"), "R1");

        // Here the fascicolo already exists in the database, so the request names it by
        // FascicoloOid.
        var created = await repository.CreateAsync(new CreaRicorsoRequest { FascicoloOid = fascicolo }, 7);

        Assert.Equal(RicorsoCreateStatus.Success, created.Status);
        Assert.Equal(fascicolo, created.Value!.FascicoloOid);
        // A fascicolo Oid with no row gives InvalidReference, and a missing ricorso reads back as
        // null.
        Assert.Equal(RicorsoCreateStatus.InvalidReference, (await repository.CreateAsync(new CreaRicorsoRequest { FascicoloOid = 99999 }, 7)).Status);
        Assert.Null(await repository.GetAsync(99999));
    }
}
