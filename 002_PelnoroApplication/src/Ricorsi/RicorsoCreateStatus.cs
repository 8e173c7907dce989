/*
 * Result codes for creating a ricorso: Success, DuplicateAffido, DuplicateNumeroArchivio,
 * DuplicateRicorso or InvalidReference.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Anagrafiche;
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Pratiche;
using Pelnoro.Shared.Ricorsi;

namespace Pelnoro.Application.Ricorsi;

public enum RicorsoCreateStatus
{
    Success,
    DuplicateAffido,
    DuplicateNumeroArchivio,
    DuplicateRicorso,
    InvalidReference
}
