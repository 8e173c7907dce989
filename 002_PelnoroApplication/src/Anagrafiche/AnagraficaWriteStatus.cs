/*
 * Result codes for an anagrafica write: Success or one of three failure cases.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Anagrafiche;

namespace Pelnoro.Application.Anagrafiche;

public enum AnagraficaWriteStatus
{
    Success,
    NotFound,
    Duplicate,
    ConcurrencyConflict
}
