/*
 * Firebird connection source that also exposes a demo flag and audit-oid resolution.
 */
using FirebirdSql.Data.FirebirdClient;

namespace Pelnoro.Application.Data;

public interface IDomainFirebirdConnectionFactory
{
    bool IsDemo { get; }
    FbConnection Create();
    int ResolveAuditUserOid(int? authenticatedUserOid);
}
