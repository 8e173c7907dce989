// PLACEHOLDER until issue 9: the members WizardForm and InstallationEngine call, refusing every
// package, so no client configuration is accepted or written. Issue 9 writes the real class.
namespace Pelnoro.Installer.Services;

internal static class ClientConfigurationPackage
{
    public static ClientConnectionConfiguration Unprotect(byte[] package) => throw NotAvailable();

    public static ClientConnectionConfiguration ReadFile(string path) => throw NotAvailable();

    public static string WriteServerPackage(string server, int port, ServerSecrets secrets) => throw NotAvailable();

    private static InvalidOperationException NotAvailable() =>
        new("Il file di configurazione client Pelnoro non è gestito da questo installer.");
}
