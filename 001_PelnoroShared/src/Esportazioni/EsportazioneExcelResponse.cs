namespace Pelnoro.Shared.Esportazioni;

/// <summary>Documento Excel temporaneo prodotto per un report avviato dall'utente.</summary>
/// <param name="Url">Percorso relativo del download.</param>
/// <param name="ScadeIl">Scadenza temporale del documento.</param>
public sealed record EsportazioneExcelResponse(
    string Url,
    DateTimeOffset ScadeIl);
