/*
 * Plain records for the available printers with the default name, the page margins, and the
 * orientation and colour mode.
 */
namespace Pelnoro.UI.Services;

public sealed record StampantiDisponibili( string? Predefinita, string[] Nomi );

public sealed record MarginiStampante( double Top, double Right, double Bottom, double Left );

public sealed record ModalitaStampa( bool Orizzontale, bool Monocromatica );
