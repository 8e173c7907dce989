// PLACEHOLDER until issue 9: the entry Program calls for --backup-database. It serves no pipe and
// returns a failure exit code. Issue 9 writes the real elevated backup worker.
namespace Pelnoro.Installer;

internal static class DatabaseBackupWorker
{
    public static Task<int> RunAsync(Guid operationId) => Task.FromResult(1);
}
