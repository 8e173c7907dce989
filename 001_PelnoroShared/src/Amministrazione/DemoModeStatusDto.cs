/*
 * Immutable record that reports a single Attiva flag for demo mode.
 */
namespace Pelnoro.Shared.Amministrazione;

public sealed record DemoModeStatusDto(bool Attiva);
