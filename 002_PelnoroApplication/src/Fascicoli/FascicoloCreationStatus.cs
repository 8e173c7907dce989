/*
 * Result codes for creating a fascicolo: Success, two duplicate cases, or InvalidReference.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Shared.Fascicoli;

namespace Pelnoro.Application.Fascicoli;

public enum FascicoloCreationStatus
{
    Success,
    DuplicateNumeroArchivio,
    DuplicateAffido,
    InvalidReference
}
