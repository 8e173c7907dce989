/*
 * Result codes for a pratica write: Success, NotFound, two duplicate cases, ConcurrencyConflict or
 * InvalidReference.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Pratiche;

namespace Pelnoro.Application.Pratiche;

public enum PraticaWriteStatus
{
    Success,
    NotFound,
    Duplicate,
    DuplicateAffido,
    ConcurrencyConflict,
    InvalidReference
}
