namespace Pelnoro.Installer;

using Pelnoro.Installer.Services;

/// <summary>
/// The elevated side of ElevationService (--worker folder): reads the request, runs the engine
/// with its log on the folder's progress file, and writes the result there.
/// </summary>
internal static class ElevatedWorker
{
    public static int Run(string requestDirectory)
    {
        InstallerResult result;
        try
        {
            InstallerRequest request = ElevationService.ReadRequest(requestDirectory);
            using InstallerLog log = new(Path.Combine(requestDirectory, ElevationService.ProgressFile), request.RequestId);
            try
            {
                result = new InstallationEngine(log).ExecuteAsync(request).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                log.WriteException(ex);
                result = new InstallerResult(false, ex.Message);
            }
        }
        catch (Exception ex)
        {
            result = new InstallerResult(false, ex.Message);
        }

        ElevationService.WriteResult(requestDirectory, result);
        return result.Succeeded ? 0 : 1;
    }
}
