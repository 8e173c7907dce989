namespace Pelnoro.Shared.Auth;

/// <summary>Risposta d'errore semplificata restituita dagli endpoint.</summary>
/// <param name="Messaggio">Motivo visibile, scritto per l'operatore.</param>
/// <param name="Errori">Dettagli facoltativi di convalida.</param>
public sealed record ApiErrorResponse(
    string Messaggio,
    IReadOnlyList<ApiValidationError>? Errori = null);
