/*
 * Drives the ricorsi UI adapter as AddPelnoroWindows registers it, against the database shared by
 * the class. The test points the connection factory at that database and seeds an Operativo user,
 * a SolaLettura user, a posizione, two soggetti and a fascicolo. It then signs in through
 * DesktopAuthSession. As the operative user it creates a ricorso on a new fascicolo, reopens it,
 * and checks the messages for a duplicate and for a missing ricorso. As the read-only user it
 * checks that creation is refused and that nothing shows up in the search.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using Pelnoro.Shared.Auth;
using Pelnoro.Shared.Ricorsi;
using Pelnoro.Tests.Application;
using Pelnoro.UI.Services;
using Pelnoro.Windows;
using Pelnoro.Windows.Auth;
using Pelnoro.Windows.Data;

namespace Pelnoro.Tests.Windows;

/// <summary>
/// The fixture shares one database across the class, so seeded OIDs, names and archive numbers must
/// not collide with those of other tests.
/// </summary>
public sealed class RicorsiUiServiceTests : IClassFixture<FirebirdDatabase>
{
    private readonly FirebirdDatabase database;

    public RicorsiUiServiceTests(FirebirdDatabase database) => this.database = database;

    [Fact]
    public async Task A_ricorso_is_created_and_opened_through_the_adapter_and_a_read_only_user_is_refused()
    {
        await using var provider = new ServiceCollection().AddPelnoroWindows().BuildServiceProvider();
        // Configured right after the provider is built and before the session and adapter are
        // resolved and used.
        provider.GetRequiredService<WindowsFirebirdConnectionFactory>().Configure(FirebirdDatabase.ClientSettings(database.Path));
        var session = provider.GetRequiredService<DesktopAuthSession>();
        var ricorsi = provider.GetRequiredService<IRicorsiUiService>();
        // The fixed OIDs 5001 and 5002 tie each UTENTE row to its UTENTE_RUOLO row in SeedUser.
        SeedUser(5001, "operativo.ricorsi", AppRoles.Operativo);
        SeedUser(5002, "lettore.ricorsi", AppRoles.SolaLettura);
        var posizione = Seed.Posizione(database, "POS-WIN-RIC");
        var (debitore, creditore) = (Seed.Soggetto(database, "Deb WIN"), Seed.Soggetto(database, "Cred WIN"));
        var fascicolo = await Seed.FascicoloAsync(database, "ARC-WIN-2", posizione, debitore, creditore, "W2");

        Assert.Equal(LoginNextStep.Authenticated, await session.LoginAsync(Login("operativo.ricorsi"), rememberMe: false));
        var created = await ricorsi.CreateAsync(new CreaRicorsoRequest { NuovoFascicolo = Seed.Fascicolo("ARC-WIN-1", posizione, debitore, creditore, "W1") });
        var opened = await ricorsi.GetAsync(created.Value!.Oid);
        // Reusing the fascicolo of the ricorso just created gives the second ricorso the adapter
        // must reject.
        var duplicate = await ricorsi.CreateAsync(new CreaRicorsoRequest { FascicoloOid = created.Value.FascicoloOid });

        Assert.True(created.Success);
        Assert.Equal(created.Value, opened.Value);
        Assert.Equal("Esiste già un ricorso per questo Fascicolo.", duplicate.ErrorMessage);
        // 99999 is an OID the test expects no ricorso to have.
        Assert.Equal("Il ricorso non esiste più.", (await ricorsi.GetAsync(99999)).ErrorMessage);

        await session.LogoutAsync();
        Assert.Equal(LoginNextStep.Authenticated, await session.LoginAsync(Login("lettore.ricorsi"), rememberMe: false));
        // This fascicolo has no ricorso yet, so the refusal can only come from the SolaLettura
        // role.
        var refused = await ricorsi.CreateAsync(new CreaRicorsoRequest { FascicoloOid = fascicolo });

        Assert.Equal("L'utente non può modificare i dati.", refused.ErrorMessage);
        // The refused create left no ricorso on that fascicolo.
        Assert.DoesNotContain((await ricorsi.SearchAsync()).Value!, item => item.FascicoloOid == fascicolo);
    }

    /// <summary>
    /// Every user seeded by SeedUser has this password.
    /// </summary>
    private static LoginRequest Login(string nome) => new() { NomeUtente = nome, Password = "Password-Ricorsi-1" };

    /// <summary>
    /// Inserts the user with a hash of the shared password and an expiry a year ahead, then adds
    /// one UTENTE_RUOLO row under the same OID.
    /// </summary>
    private void SeedUser(int oid, string nome, string ruolo)
    {
        using var connection = database.Open();
        using var utente = new FbCommand(
            "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, PASSWORD_SCADE_IL) VALUES (@OID, @NOME, @HASH, DATEADD(1 YEAR TO CURRENT_TIMESTAMP))",
            connection);
        utente.Parameters.AddWithValue("OID", oid);
        utente.Parameters.AddWithValue("NOME", nome);
        utente.Parameters.AddWithValue("HASH", new PasswordHasher().Hash("Password-Ricorsi-1"));
        utente.ExecuteNonQuery();
        using var ruoloUtente = new FbCommand("INSERT INTO UTENTE_RUOLO (UTENTE_OID, RUOLO) VALUES (@OID, @RUOLO)", connection);
        ruoloUtente.Parameters.AddWithValue("OID", oid);
        ruoloUtente.Parameters.AddWithValue("RUOLO", ruolo);
        ruoloUtente.ExecuteNonQuery();
    }
}
