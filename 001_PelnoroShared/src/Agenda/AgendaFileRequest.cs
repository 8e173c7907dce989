/*
 * Wraps a byte array; record equality compares it by reference, not contents.
 */
namespace Pelnoro.Shared.Agenda;
#nullable disable

public sealed record AgendaFileRequest(byte[] File);
