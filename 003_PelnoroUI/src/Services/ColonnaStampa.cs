/*
 * Immutable records for a print column (id, title, weight) and a cell's text with optional
 * styling.
 */
namespace Pelnoro.UI.Services;

public sealed record ColonnaStampa(string Id, string Titolo, int Peso);
public sealed record CellaStampa(string Testo, string? Stile = null, string? Dettaglio = null, string? StileDettaglio = null, int? OrdineGruppo = null, string? ColoreSfondo = null, string? ColoreTesto = null);
