namespace Pelnoro.Shared.Fascicoli;

/// <summary>Richiesta di eliminazione di un Affido.</summary>
/// <param name="Versione">Versione attesa dell'`Affido`.</param>
public sealed record EliminaAffidoRequest(int Versione);
