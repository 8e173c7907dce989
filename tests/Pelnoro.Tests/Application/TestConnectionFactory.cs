using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;

namespace Pelnoro.Tests.Application;

/// <summary>
/// Both connection factories over a test database, or over any connection string; the audit
/// user is the signed-in user, or 0.
/// </summary>
public sealed class TestConnectionFactory(string connectionString) : IFirebirdConnectionFactory, IDomainFirebirdConnectionFactory
{
    public TestConnectionFactory(FirebirdDatabase database)
        : this(database.ConnectionString)
    {
    }

    public bool IsDemo => false;

    public FbConnection Create() => new(connectionString);

    public int ResolveAuditUserOid(int? authenticatedUserOid) => authenticatedUserOid ?? 0;
}
