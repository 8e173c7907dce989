using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;

namespace Pelnoro.Tests.Application;

/// <summary>
/// Both connection factories over a test database; the audit user is the signed-in user, or 0.
/// </summary>
public sealed class TestConnectionFactory(FirebirdDatabase database) : IFirebirdConnectionFactory, IDomainFirebirdConnectionFactory
{
    public bool IsDemo => false;

    public FbConnection Create() => new(database.ConnectionString);

    public int ResolveAuditUserOid(int? authenticatedUserOid) => authenticatedUserOid ?? 0;
}
