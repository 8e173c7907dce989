/*
 * Saves a user's theme and grid preferences to the test database and reads them back. Each user's
 * preferences are kept apart, and saving the theme and saving the grid each leave the other's
 * values in place.
 */
using Pelnoro.Application.Preferenze;
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Tests.Application;

public sealed class PreferenzeTests : IClassFixture<FirebirdDatabase>
{
    private readonly PreferenzeUtenteRepository repository;

    public PreferenzeTests(FirebirdDatabase database)
    {
        repository = new PreferenzeUtenteRepository(new TestConnectionFactory(database));
    }

    [Fact]
    public async Task Theme_and_pratiche_grid_are_saved_per_user_and_read_back()
    {
        // With no saved row, user 1 reads back preferences holding only the BluIstituzionale theme
        // and no grid settings.
        Assert.Equal(new PreferenzeUtenteDto(TemiPelnoro.BluIstituzionale), await repository.GetAsync(1, CancellationToken.None));

        // The first save creates the row; each save keeps what the other one wrote.
        await repository.SavePracticesAsync(1, "fase=2", "Debitore:Ascending", CancellationToken.None);
        await repository.SaveAsync(1, TemiPelnoro.GrafiteAmetista, CancellationToken.None);
        await repository.SaveAsync(2, TemiPelnoro.PetrolioSabbia, CancellationToken.None);

        Assert.Equal(new PreferenzeUtenteDto(TemiPelnoro.GrafiteAmetista, "fase=2", "Debitore:Ascending"), await repository.GetAsync(1, CancellationToken.None));
        Assert.Equal(new PreferenzeUtenteDto(TemiPelnoro.PetrolioSabbia), await repository.GetAsync(2, CancellationToken.None));
        // SavePracticesAsync returns the preferences as they stand after the save. Saving null
        // filter and sort for user 2 leaves only the theme saved earlier.
        Assert.Equal(new PreferenzeUtenteDto(TemiPelnoro.PetrolioSabbia), await repository.SavePracticesAsync(2, null, null, CancellationToken.None));
    }
}
