/*
 * Immutable record listing a debtor's Oid, Denominazione, Attivo flag and Versione.
 */
namespace Pelnoro.Shared.Anagrafiche;

public sealed record DebitoreDto(
    int Oid,
    string Denominazione,
    bool Attivo,
    int Versione);
