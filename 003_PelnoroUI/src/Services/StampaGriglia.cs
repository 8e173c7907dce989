/*
 * Loads grid rows for printing page by page through a caller-supplied loader, turning each item
 * into a numbered print row, and stops at the first page whose flag is false.
 */
namespace Pelnoro.UI.Services;

public sealed record RigaStampa( string Classe, CellaStampa[] Celle );

public static class StampaGriglia
{
  public static async Task<List<RigaStampa>> CaricaAsync<T, TKey>(
    Func<int, Task<(IReadOnlyList<T> Righe, bool Completo)>> caricaPagina,
    Func<T, TKey> chiave,
    Func<T, int, RigaStampa> preparaRiga,
    CancellationToken token )
    where TKey : notnull
  {
    var righe = new List<RigaStampa>();
    var presenti = new HashSet<TKey>();
    bool completo;
    do
    {
      token.ThrowIfCancellationRequested();
      // The offset is the number of rows collected so far, so paging goes by position: after two
      // pages of 50 rows, the next request starts at 100.
      var pagina = await caricaPagina( righe.Count );
      token.ThrowIfCancellationRequested();
      completo = pagina.Completo;
      // A page that asks for more loading but brings no rows would repeat the same offset forever,
      // so loading aborts.
      if ( completo && pagina.Righe.Count == 0 )
               throw new InvalidOperationException( "La ricerca ha restituito una pagina incompleta. Riapri l’anteprima." );
      foreach ( var riga in pagina.Righe )
      {
        if ( !presenti.Add( chiave( riga ) ) )
          throw new InvalidOperationException( "L’elenco è cambiato durante il caricamento. Riapri l’anteprima." );
        // Row numbers start at 1, because Count is read before the row is added.
        righe.Add( preparaRiga( riga, righe.Count + 1 ) );
      }
    } while ( completo );
    return righe;
  }
}
