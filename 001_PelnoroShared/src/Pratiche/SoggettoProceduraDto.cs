/*
 * A party to a procedure, reduced to its Oid and its Denominazione.
 */
namespace Pelnoro.Shared.Pratiche;

public sealed record SoggettoProceduraDto(int Oid, string Denominazione);
