/*
 * Checks LeggiOid: duplicates and 0 are dropped, and -1 is kept only with ammettiDaAssegnare. An
 * empty list falls back to the second argument, 5 here, while null with 0 gives nothing.
 */
using Pelnoro.Shared.Preferenze;

namespace Pelnoro.Tests.Shared;

public class FiltriGrigliaTests
{
    [Fact]
    public void LeggiOid_drops_invalid_ids_and_keeps_minus_one_only_when_allowed()
    {
        Assert.Equal([3, -1], FiltriGriglia.LeggiOid([3, 3, 0, -1], 0, ammettiDaAssegnare: true));
        Assert.Equal([3], FiltriGriglia.LeggiOid([3, 3, 0, -1], 0));
        Assert.Equal([5], FiltriGriglia.LeggiOid([], 5));
        Assert.Empty(FiltriGriglia.LeggiOid(null, 0));
    }
}
