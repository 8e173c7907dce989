/*
 * Result codes for a fascicolo write: Success, NotFound, two duplicate cases, InvalidReference,
 * ConcurrencyConflict or LastAffido.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Shared.Fascicoli;

namespace Pelnoro.Application.Fascicoli;

public enum FascicoloWriteStatus
{
    Success,
    NotFound,
    DuplicateAffido,
    DuplicateNumeroArchivio,
    InvalidReference,
    ConcurrencyConflict,
    LastAffido
}
