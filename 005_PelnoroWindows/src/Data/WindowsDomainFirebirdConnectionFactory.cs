using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;
using Pelnoro.Windows.Auth;

namespace Pelnoro.Windows.Data;

/// <summary>
/// The configured connection, with the signed-in user as the audit user.
/// </summary>
public sealed class WindowsDomainFirebirdConnectionFactory(
    WindowsFirebirdConnectionFactory connections,
    DesktopAuthSession session) : IDomainFirebirdConnectionFactory
{
    public bool IsDemo => session.IsDemoMode;

    public FbConnection Create() => connections.Create();

    /// <summary>
    /// Without a user given, the one signed in to this session.
    /// </summary>
    public int ResolveAuditUserOid(int? authenticatedUserOid) =>
        authenticatedUserOid ?? session.CurrentUser?.Oid
        ?? throw new InvalidOperationException("Nessun utente autenticato.");
}
