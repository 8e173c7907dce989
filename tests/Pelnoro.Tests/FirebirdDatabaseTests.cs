/*
 * Checks that a new FirebirdDatabase can be reached on the configured server by running a trivial
 * query.
 */
namespace Pelnoro.Tests;

public class FirebirdDatabaseTests
{
    [Fact]
    public void Fresh_database_opens_on_the_local_server()
    {
        using var database = new FirebirdDatabase();
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM RDB$DATABASE";
        Assert.Equal(1, Convert.ToInt32(command.ExecuteScalar()));
    }
}
