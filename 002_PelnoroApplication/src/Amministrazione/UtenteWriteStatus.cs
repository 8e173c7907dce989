/*
 * Result codes for a user write: Success, or one of eight named failure cases.
 */
using System.Net.Mail;
using System.Web;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Pelnoro.Application.Data;
using Pelnoro.Shared.Amministrazione;

namespace Pelnoro.Application.Amministrazione;

public enum UtenteWriteStatus
{
    Success,
    ValidationError,
    NotFound,
    Duplicate,
    ConcurrencyConflict,
    InvalidRole,
    LastAdmin,
    SelfDeactivate,
    SelfDemote
}
