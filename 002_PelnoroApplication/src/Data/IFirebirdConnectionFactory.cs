/*
 * Declares a single method that creates a Firebird connection.
 */
using FirebirdSql.Data.FirebirdClient;

namespace Pelnoro.Application.Data;

public interface IFirebirdConnectionFactory
{
    FbConnection Create();
}
