/*
 * Four counters for the pratiche summary: attive, in scadenza, scadute and archiviate.
 */
namespace Pelnoro.Shared.Pratiche;

public sealed record PraticheRiepilogoDto(
    int Attive,
    int InScadenza,
    int Scadute,
    int Archiviate);
