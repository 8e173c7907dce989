/*
 * Immutable record pairing a client string with an integer count.
 */
namespace Pelnoro.Shared.Agenda;
#nullable disable

public sealed record AgendaClienteImportDto(string Cliente, int Scadenze);
