using FirebirdSql.Data.FirebirdClient;
using Pelnoro.Application.Data;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Windows.Data;

/// <summary>
/// Opens connections to the database the user configured, with the connection string the
/// diagnostic tests.
/// </summary>
public sealed class WindowsFirebirdConnectionFactory : IFirebirdConnectionFactory
{
    private string? connectionString;

    public void Configure(FirebirdClientSettings settings) =>
        connectionString = FirebirdConnectionDiagnostic.BuildConnectionString(settings, settings.Database.Trim());

    public FbConnection Create() => new(
        connectionString ?? throw new InvalidOperationException("La connessione al database non è configurata."));
}
