/*
 * Immutable record listing a position's Oid, Descrizione, Attivo flag and Versione.
 */
namespace Pelnoro.Shared.Anagrafiche;

public sealed record PosizioneDto(
    int Oid,
    string Descrizione,
    bool Attivo,
    int Versione);
