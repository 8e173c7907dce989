namespace Pelnoro.Shared.Preferenze;

/// <summary>
/// Codici dei temi fissi del backoffice (analoghi ai tre D2V del Pelnoro). Sono
/// ammessi dalla catena di validazione "codice tema" e dagli esiti di
/// ripristino/eliminazione; le etichette visualizzate vivono nel client.
/// </summary>
public static class TemiPelnoro
{
    public const string BluIstituzionale = "blu-istituzionale";
    public const string PetrolioSabbia = "petrolio-sabbia";
    public const string GrafiteAmetista = "grafite-ametista";
    public const string TerracottaAlbicocca = "terracotta-albicocca";

    /// <summary>
    /// The ordinal comparer makes the match case-sensitive, so "Blu-Istituzionale" is not one of
    /// the codes.
    /// </summary>
    public static readonly IReadOnlySet<string> Codici = new HashSet<string>(StringComparer.Ordinal)
    {
        BluIstituzionale,
        PetrolioSabbia,
        GrafiteAmetista,
        TerracottaAlbicocca
    };
}
