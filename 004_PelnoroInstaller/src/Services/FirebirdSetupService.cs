/*
 * Configures an existing Firebird 3 Windows service for Pelnoro. It finds candidate services in
 * the registry, checks the SYSDBA password over localhost, picks or verifies aliases in
 * databases.conf, restricts folder permissions and opens a LAN firewall rule.
 * EnsureConfiguredAsync takes one of two paths: if the protected secrets file exists, it
 * re-validates the stored configuration against the live service; otherwise it needs a chosen
 * service and password, creates new secrets and saves them before editing databases.conf. Secrets
 * are JSON protected with machine-scope DPAPI and a fixed entropy. An older entropy is still read,
 * but only to recover a SYSDBA password for upgrades.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnoro.Installer.Services;

/// <summary>
/// Instance methods need the log and the process runner because they start services, change ACLs
/// and edit firewall rules. The static members read the registry, files and the secrets store
/// directly and can be called without an instance.
/// </summary>
internal sealed class FirebirdSetupService
{
    private InstallerLog _log;
    /// <summary>
    /// Runs sc.exe, icacls.exe and netsh.exe. A failing command is expected to surface as an
    /// exception, which the callers here either let propagate or catch on purpose.
    /// </summary>
    private ProcessRunner _processRunner;

    /// <summary>
    /// Used only by ResolveLegacyUpgradeDatabase to find the dedicated service of a previous
    /// installation.
    /// </summary>
    private const string LegacyFirebirdServiceName = "FirebirdServerPelnoro";
    /// <summary>
    /// SaveSecrets and ReadServerConfiguration must use the same entropy. A file protected with any
    /// other entropy fails to unprotect with CryptographicException, and ReadUpgradeCredentials
    /// uses that failure to switch to the legacy reader.
    /// </summary>
    private static readonly byte[] SecretsEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("Pelnoro.Firebird.ServerSecrets.v2"));
    /// <summary>
    /// Read-only: nothing in this class protects new data with this entropy, so the old format is
    /// only ever decrypted.
    /// </summary>
    private static readonly byte[] LegacySecretsEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("Pelnoro.Firebird.ServerSecrets.v1"));

    public FirebirdSetupService(InstallerLog log, ProcessRunner processRunner)
    {
        this._log = log;
        this._processRunner = processRunner;
    }

    /// <summary>
    /// Returns the secrets that Pelnoro should use. On a first install the supplied SYSDBA password
    /// is stored in them; on later runs it is ignored and the stored secrets are checked and
    /// returned unchanged.
    /// </summary>
    public async Task<ServerSecrets> EnsureConfiguredAsync(
        string selectedServiceName,
        string suppliedSysdbaPassword,
        CancellationToken cancellationToken = default)
    {
        // The folders must exist before ApplyDirectoryPermissionsAsync runs icacls on them.
        Directory.CreateDirectory(InstallerConstants.DatabaseDirectory);
        Directory.CreateDirectory(InstallerConstants.BackupDirectory);

        // The existence of the secrets file alone decides which path runs, so a file left by an
        // earlier partial run also sends later runs down this path.
        if (File.Exists(SecretsPath))
        {
            (int existingPort, ServerSecrets existingSecrets) = LoadServerConfiguration();
            // An empty selection means "keep the associated service"; only a different non-empty
            // name is rejected.
            if (!string.IsNullOrWhiteSpace(selectedServiceName) &&
                !selectedServiceName.Equals(existingSecrets.FirebirdServiceName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Il servizio Firebird selezionato è diverso da quello già associato a Pelnoro.");
            }

            // Throws if the stored service is no longer a complete Firebird 3 installation, so
            // nothing below runs against a service that has been replaced.
            FirebirdInstallation installation = DiscoverExistingInstallation(existingSecrets.FirebirdServiceName);
            // The service must be running before the password check, because that check opens a
            // real server connection.
            await EnsureServiceStartedAsync(installation.ServiceName, cancellationToken);
            // Service name, root folder and port must all still match what was saved; this runs
            // before the alias, ACL and firewall steps.
            EnsureConfigurationMatchesInstallation((existingPort, existingSecrets), installation);
            await VerifyAdministratorPasswordAsync(existingPort, existingSecrets, cancellationToken);
            // Restores missing aliases. It throws instead of editing if an alias now points to
            // another file.
            EnsureAliasMappings(existingSecrets);
            await ApplyDirectoryPermissionsAsync(cancellationToken);
            await EnsureFirewallRuleAsync(existingPort, cancellationToken);
            _log.Write($"Configurazione Firebird Pelnoro già presente: {existingSecrets.RealDatabaseAlias} / {existingSecrets.DemoDatabaseAlias}.");
            return existingSecrets;
        }

        // First-install path: both the password and the service are required, because there is no
        // stored configuration to fall back on.
        if (string.IsNullOrWhiteSpace(suppliedSysdbaPassword))
        {
            throw new InvalidOperationException("Inserisci la password SYSDBA dell'istanza Firebird esistente.");
        }

        if (string.IsNullOrWhiteSpace(selectedServiceName))
        {
            throw new InvalidOperationException("Seleziona l'istanza Firebird 3 da utilizzare.");
        }

        FirebirdInstallation selectedInstallation = DiscoverExistingInstallation(selectedServiceName);

        await EnsureServiceStartedAsync(selectedInstallation.ServiceName, cancellationToken);
        // The password is checked before anything is written, so a wrong password leaves no
        // secrets file and no alias changes.
        await VerifyAdministratorPasswordAsync(selectedInstallation.Port, suppliedSysdbaPassword, cancellationToken);
        // Stops if pelnoro.fdb or pelnoro_demo.fdb already exist in the data folder, so files
        // owned by another setup are never adopted.
        EnsureDatabaseFilesAvailableForNewInstall();

        (string realAlias, string demoAlias) = SelectAvailableAliases(selectedInstallation.DatabasesConfigurationPath);
        // The application password is 64 hex characters (32 random bytes). The MFA key is 32
        // random bytes in Base64, which is 44 characters.
        ServerSecrets secrets = new(
            suppliedSysdbaPassword,
            RandomSecret(32),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            selectedInstallation.ServiceName,
            selectedInstallation.Root,
            realAlias,
            demoAlias,
            LicenseInstallationId: null,
            LicenseInstallationToken: null);

        // Saving first means that if a later step fails, the next run finds the file and goes
        // through the verification path instead of generating new secrets.
        SaveSecrets(secrets, selectedInstallation.Port);
        EnsureAliasMappings(secrets);
        await ApplyDirectoryPermissionsAsync(cancellationToken);
        await EnsureFirewallRuleAsync(selectedInstallation.Port, cancellationToken);

        _log.Write($"Istanza {selectedInstallation.ServiceName} riutilizzata sulla porta {selectedInstallation.Port}. Alias assegnati: {realAlias} / {demoAlias}.");

        return secrets;
    }

    /// <summary>
    /// Lists every service whose registry entry points to a usable Firebird 3 server, with display
    /// name, root and port.
    /// </summary>
    public static IReadOnlyList<FirebirdInstanceInfo> FindInstalledInstances()
    {
        List<FirebirdInstanceInfo> results = [];

        using RegistryKey? services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        // Returns an empty list, not an exception, when the services key cannot be opened.
        if (services is null)
        {
            return results;
        }

        foreach (string serviceName in services.GetSubKeyNames())
        {
            try
            {
                // Returns null for services that are not Firebird 3. It can throw, for example
                // when ImagePath is missing, and the catch below then skips that service.
                FirebirdInstallation? installation = TryDiscoverInstallation(serviceName);
                if (installation is null)
                {
                    continue;
                }

                using RegistryKey? service = services.OpenSubKey(serviceName);
                // Falls back to the service key name when no display name is set.
                string? displayName = service?.GetValue("DisplayName") as string;
                results.Add(new FirebirdInstanceInfo(
                    installation.ServiceName,
                    string.IsNullOrWhiteSpace(displayName) ? serviceName : displayName,
                    installation.Root,
                    installation.Port));
            }
            catch
            {
                // Un servizio non correlato o non leggibile non deve impedire alla GUI utente
                // di elencare le istanze valide installate nel PC.
            }
        }

        // Sorts by display name in the current culture, then by service name, so instances with
        // equal display names still come out in a fixed order.
        return results
            .OrderBy(instance => instance.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(instance => instance.ServiceName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Throws if the file is missing. Decryption and validation errors also reach the caller, as
    /// described in ReadServerConfiguration.
    /// </summary>
    public static (int Port, ServerSecrets Secrets) LoadServerConfiguration()
    {
        if (!File.Exists(SecretsPath))
        {
            throw new InvalidOperationException("Configurazione protetta del server Pelnoro non trovata.");
        }

        return ReadServerConfiguration(File.ReadAllBytes(SecretsPath));
    }

    private static (int Port, ServerSecrets Secrets) ReadServerConfiguration(byte[] protectedBytes)
    {
        // Throws CryptographicException when the data was protected with another entropy or on
        // another machine. This is not caught here, so ReadUpgradeCredentials can tell old files
        // from broken ones.
        byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, SecretsEntropy, DataProtectionScope.LocalMachine);
        try
        {
            // A JSON null deserializes to null and is rejected the same way as invalid content.
            ServerSecretsEnvelope envelope = JsonSerializer.Deserialize<ServerSecretsEnvelope>(plainBytes)
                ?? throw new InvalidOperationException("Configurazione server Pelnoro non valida.");
            // Rejects out-of-range ports, empty secrets and malformed aliases with
            // InvalidOperationException.
            ValidateStoredConfiguration(envelope);
            return (envelope.Port, envelope.Secrets);
        }
        catch (JsonException ex)
        {
            // JSON errors become InvalidOperationException, which ReadUpgradeCredentials treats as
            // "no usable configuration".
            throw new InvalidOperationException("La configurazione server Pelnoro non è compatibile con questo installer.", ex);
        }
        finally
        {
            // The decrypted JSON bytes are cleared on every exit path, including after exceptions.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// Overwrites the whole stored configuration. Callers must pass every field, including the
    /// license values, because nothing is merged with the existing file.
    /// </summary>
    public static void UpdateServerSecrets(ServerSecrets secrets, int port)
    {
        SaveSecrets(secrets, port);
    }

    /// <summary>
    /// Returns one of three shapes: (port, secrets, null) for the current format, (port, null,
    /// password) for the old format, or (0, null, null). A missing file raises
    /// FileNotFoundException, which is an IOException, so it gives the last shape.
    /// </summary>
    public static (int Port, ServerSecrets? Secrets, string? LegacySysdbaPassword) LoadUpgradeCredentials()
    {
        try
        {
            return ReadUpgradeCredentials(File.ReadAllBytes(SecretsPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (0, null, null);
        }
    }

    /// <summary>
    /// Only a decryption failure tries the old format. A file that decrypts but holds invalid JSON
    /// or fails validation is treated as unusable, not as legacy.
    /// </summary>
    private static (int Port, ServerSecrets? Secrets, string? LegacySysdbaPassword) ReadUpgradeCredentials(byte[] protectedBytes)
    {
        try
        {
            (int port, ServerSecrets secrets) = ReadServerConfiguration(protectedBytes);
            return (port, secrets, null);
        }
        catch (CryptographicException)
        {
            return ReadLegacyUpgradeCredentials(protectedBytes);
        }
        catch (InvalidOperationException)
        {
            return (0, null, null);
        }
    }

    /// <summary>
    /// Reads only the port and the SYSDBA password from the old format; the other secrets are
    /// regenerated elsewhere.
    /// </summary>
    private static (int Port, ServerSecrets? Secrets, string? LegacySysdbaPassword) ReadLegacyUpgradeCredentials(byte[] protectedBytes)
    {
        byte[]? plainBytes = null;
        try
        {
            plainBytes = ProtectedData.Unprotect(protectedBytes, LegacySecretsEntropy, DataProtectionScope.LocalMachine);
            LegacyServerSecretsEnvelope? legacy = JsonSerializer.Deserialize<LegacyServerSecretsEnvelope>(plainBytes);
            // The port must be between 1 and 65535 and the password must be non-blank; otherwise
            // execution falls through to the empty result below.
            if (legacy is not null &&
                legacy.Port is >= 1 and <= 65535 &&
                legacy.Secrets?.SysdbaPassword is { } password &&
                !string.IsNullOrWhiteSpace(password))
            {
                return (legacy.Port, null, password);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return (0, null, null);
        }
        finally
        {
            if (plainBytes is not null)
            {
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }

        // Reached when the old data decrypts but fails the checks above.
        return (0, null, null);
    }

    /// <summary>
    /// Looks in the root first, then in its bin folder. For "gbak.exe" under C:\FB it tries
    /// C:\FB\gbak.exe, then C:\FB\bin\gbak.exe, and throws if neither exists.
    /// </summary>
    public static string FindFirebirdTool(string firebirdRoot, string fileName)
    {
        return new[]
            {
                Path.Combine(firebirdRoot, fileName),
                Path.Combine(firebirdRoot, "bin", fileName)
            }
            .FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"Strumento Firebird non trovato nell'istanza esistente: {fileName}.");
    }

    /// <summary>
    /// Throwing wrapper used where an unusable service must stop the setup; the message states that
    /// no new service will be created.
    /// </summary>
    private static FirebirdInstallation DiscoverExistingInstallation(string serviceName)
    {
        return TryDiscoverInstallation(serviceName)
            ?? throw new InvalidOperationException(
                $"Il servizio {serviceName} non è un'istanza Firebird 3 valida e completa. " +
                "L'installer non creerà un nuovo servizio.");
    }

    /// <summary>
    /// A service counts only if its executable exists, is named firebird.exe or fbserver.exe, has
    /// major version 3, and sits next to databases.conf with gbak.exe in the root or in bin. Any
    /// failed check returns null.
    /// </summary>
    private static FirebirdInstallation? TryDiscoverInstallation(string serviceName)
    {
        using RegistryKey? service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
        if (service is null)
        {
            return null;
        }

        string imagePath = ExtractExecutablePath(service.GetValue("ImagePath") as string);
        if (!File.Exists(imagePath) ||
            (!Path.GetFileName(imagePath).Equals("firebird.exe", StringComparison.OrdinalIgnoreCase) &&
             !Path.GetFileName(imagePath).Equals("fbserver.exe", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        FileVersionInfo version = FileVersionInfo.GetVersionInfo(imagePath);
        // Uses the product version when the file version reports major 0.
        int major = version.FileMajorPart > 0 ? version.FileMajorPart : version.ProductMajorPart;
        if (major != 3)
        {
            return null;
        }

        string? firebirdRoot = Path.GetDirectoryName(imagePath);
        if (string.IsNullOrWhiteSpace(firebirdRoot))
        {
            return null;
        }

        // databases.conf is expected directly in the folder of the server executable, and that
        // folder is used as the root.
        string databasesConfiguration = Path.Combine(firebirdRoot, "databases.conf");
        bool hasGbak = File.Exists(Path.Combine(firebirdRoot, "gbak.exe")) ||
                       File.Exists(Path.Combine(firebirdRoot, "bin", "gbak.exe"));
        if (!File.Exists(databasesConfiguration) || !hasGbak)
        {
            return null;
        }

        string firebirdConfiguration = Path.Combine(firebirdRoot, "firebird.conf");
        return new FirebirdInstallation(
            serviceName,
            firebirdRoot,
            ReadFirebirdPort(firebirdConfiguration),
            databasesConfiguration);
    }

    /// <summary>
    /// Turns a service ImagePath command line into just the executable path. Throws if the value is
    /// empty.
    /// </summary>
    private static string ExtractExecutablePath(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            throw new InvalidOperationException("Percorso del servizio Windows non disponibile.");
        }

        // Expands variables such as %ProgramFiles% before parsing.
        string value = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        if (value.StartsWith('"'))
        {
            int closingQuote = value.IndexOf('"', 1);
            // Requiring the quote after position 1 rejects an empty quoted string. A quote with no
            // closing quote goes to the regex below.
            if (closingQuote > 1)
            {
                return value[1..closingQuote];
            }
        }

        // Without quotes, the lazy match ends at the first ".exe" followed by whitespace or the
        // end. For C:\Program Files\Firebird\firebird.exe -s MyInst this returns C:\Program
        // Files\Firebird\firebird.exe.
        Match executable = Regex.Match(value, @"^(?<path>.+?\.exe)(?:\s|$)", RegexOptions.IgnoreCase);
        // If no ".exe" is found, the whole expanded value is returned and the File.Exists check in
        // TryDiscoverInstallation decides.
        return executable.Success ? executable.Groups["path"].Value.Trim() : value;
    }

    /// <summary>
    /// Returns the first active RemoteServicePort line with a port from 1 to 65535. A line starting
    /// with # does not match, a trailing # comment is allowed, and out-of-range values are skipped
    /// while scanning continues.
    /// </summary>
    private static int ReadFirebirdPort(string configurationPath)
    {
        if (File.Exists(configurationPath))
        {
            foreach (string line in File.ReadLines(configurationPath))
            {
                Match match = Regex.Match(line, @"^\s*RemoteServicePort\s*=\s*(?<port>\d+)\s*(?:#.*)?$", RegexOptions.IgnoreCase);
                if (match.Success &&
                    int.TryParse(match.Groups["port"].Value, out int port) &&
                    port is >= 1 and <= 65535)
                {
                    return port;
                }
            }
        }

        // Firebird's default port when firebird.conf is missing or has no valid RemoteServicePort.
        return InstallerConstants.DefaultFirebirdPort;
    }

    /// <summary>
    /// Aliases are compared case-insensitively because LoadAliases builds its dictionary with
    /// OrdinalIgnoreCase.
    /// </summary>
    private static (string RealAlias, string DemoAlias) SelectAvailableAliases(string configurationPath)
    {
        Dictionary<string, string> aliases = LoadAliases(configurationPath);
        // Both names must be free together: pelnoro/pelnoro_demo first, then
        // pelnoro_01/pelnoro_demo_01, and so on. The "00" format pads to two digits, so 100 and up
        // give three or four.
        for (int i = 0; i <= 9999; i++)
        {
            // If pelnoro is free but pelnoro_demo is taken, i=0 is skipped and the pair pelnoro_01
            // / pelnoro_demo_01 is tried next.
            string suffix = i == 0 ? string.Empty : $"_{i:00}";
            string realAlias = "pelnoro" + suffix;
            string demoAlias = "pelnoro_demo" + suffix;
            if (!aliases.ContainsKey(realAlias) && !aliases.ContainsKey(demoAlias))
            {
                return (realAlias, demoAlias);
            }
        }

        // Reached only after all 10,000 candidate pairs are taken.
        throw new InvalidOperationException("Non è stato possibile trovare una coppia di alias Firebird libera per Pelnoro.");
    }

    /// <summary>
    /// Reads the top-level name = value entries of databases.conf into a case-insensitive map.
    /// Lines inside brace blocks are skipped. When a name appears twice, the later value wins.
    /// </summary>
    private static Dictionary<string, string> LoadAliases(string configurationPath)
    {
        Dictionary<string, string> aliases = new(StringComparer.OrdinalIgnoreCase);
        int depth = 0;

        foreach (string rawLine in File.ReadLines(configurationPath))
        {
            // Everything after the first # is dropped before parsing, so a # inside a value also
            // cuts it.
            string line = rawLine.Split('#', 2)[0].Trim();
            // Only lines that start with a brace change the nesting depth.
            if (line.StartsWith('{'))
            {
                depth++;
                continue;
            }

            if (line.StartsWith('}'))
            {
                // Clamped so an extra closing brace cannot make the depth negative and hide later
                // entries.
                depth = Math.Max(0, depth - 1);
                continue;
            }

            if (depth > 0)
            {
                continue;
            }

            int separator = line.IndexOf('=');
            // Skips lines without = and lines that start with =, such as blank lines.
            if (separator <= 0)
            {
                continue;
            }

            string name = line[..separator].Trim();
            string value = line[(separator + 1)..].Trim();
            // Names that are not simple identifiers starting with a letter are ignored, so they
            // never block alias selection.
            if (Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_$]*$"))
            {
                aliases[name] = value;
            }
        }

        return aliases;
    }

    /// <summary>
    /// Makes sure both aliases map to the fixed Pelnoro files. Existing correct entries are left
    /// alone and missing ones are appended. Every present alias is checked before anything is
    /// written, so a conflict leaves the file untouched.
    /// </summary>
    private static void EnsureAliasMappings(ServerSecrets secrets)
    {
        string configurationPath = Path.Combine(secrets.FirebirdRoot, "databases.conf");
        Dictionary<string, string> aliases = LoadAliases(configurationPath);

        var expectedAliases = new[]
        {
            (Alias: secrets.RealDatabaseAlias, Path: RealDatabasePath),
            (Alias: secrets.DemoDatabaseAlias, Path: DemoDatabasePath)
        };

        var missingAliases = new List<(string Alias, string Path)>();
        foreach ((string alias, string expectedPath) in expectedAliases)
        {
            if (!aliases.TryGetValue(alias, out string? configuredPath))
            {
                missingAliases.Add((alias, expectedPath));
                continue;
            }

            // Paths are compared after normalization, so a quoted or differently cased path to the
            // same file still matches.
            if (!PathsEqual(configuredPath, expectedPath))
            {
                throw new InvalidOperationException(
                    $"L'alias Firebird {alias} ora punta a un altro database. Nessuna configurazione è stata sovrascritta.");
            }
        }

        if (missingAliases.Count == 0)
        {
            return;
        }

        // The backup is written only once, so it keeps the file as it was before the first change
        // by this installer.
        string backup = configurationPath + ".pre-pelnoro";
        if (!File.Exists(backup))
        {
            File.Copy(configurationPath, backup);
        }

        StringBuilder append = new();
        // The leading empty line keeps the new block separate even when the file does not end with
        // a newline.
        append.AppendLine().AppendLine("# Alias gestiti dall'installer Pelnoro");
        foreach ((string alias, string path) in missingAliases)
        {
            append.Append(alias).Append(" = ").AppendLine(path);
        }
        // Written as UTF-8 without a byte order mark.
        File.AppendAllText(configurationPath, append.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns null unless the stored service is still a valid Firebird 3 instance on the stored
    /// port and root, and its real alias points to pelnoro.fdb.
    /// </summary>
    public static ExistingFirebirdDatabase? ResolveRegisteredUpgradeDatabase(int port, ServerSecrets secrets)
    {
        FirebirdInstallation? installation = TryDiscoverInstallation(secrets.FirebirdServiceName);
        if (installation is null || installation.Port != port || !PathsEqual(installation.Root, secrets.FirebirdRoot))
        {
            return null;
        }

        return ResolveRegisteredRealDatabase(installation, secrets.RealDatabaseAlias);
    }

    /// <summary>
    /// Recognizes the older dedicated service only if its root is the Firebird folder of the
    /// previous install, the port matches and the .pelnoro-firebird marker file exists there. The
    /// alias checked is always pelnoro.
    /// </summary>
    public static ExistingFirebirdDatabase? ResolveLegacyUpgradeDatabase(int port)
    {
        FirebirdInstallation? installation = TryDiscoverInstallation(LegacyFirebirdServiceName);
        string expectedRoot = Path.Combine(InstallerConstants.PreviousInstallRoot, "Firebird");
        if (installation is null || installation.Port != port || !PathsEqual(installation.Root, expectedRoot) ||
            !File.Exists(Path.Combine(installation.Root, ".pelnoro-firebird")))
        {
            return null;
        }

        return ResolveRegisteredRealDatabase(installation, "pelnoro");
    }

    /// <summary>
    /// On a match the result always uses the fixed RealDatabasePath, not the text found in
    /// databases.conf.
    /// </summary>
    private static ExistingFirebirdDatabase? ResolveRegisteredRealDatabase(FirebirdInstallation installation, string alias)
    {
        if (!File.Exists(RealDatabasePath))
        {
            return null;
        }

        Dictionary<string, string> aliases = LoadAliases(installation.DatabasesConfigurationPath);
        return aliases.TryGetValue(alias, out string? configuredPath) && PathsEqual(configuredPath, RealDatabasePath)
            ? new ExistingFirebirdDatabase(installation.ServiceName, installation.Root, RealDatabasePath)
            : null;
    }

    /// <summary>
    /// Exactly one installed instance must listen on the target port; none or several throws.
    /// target.Database may be an alias or a path. For example, pelnoro_01 becomes the path mapped
    /// to it, while an absolute .fdb path is used as given.
    /// </summary>
    public static ExistingFirebirdDatabase ResolveLocalExistingDatabase(
        ExistingDatabaseTarget target,
        bool verifyDatabaseFile = true)
    {
        FirebirdInstanceInfo[] matchingInstances = [.. FindInstalledInstances().Where(instance => instance.Port == target.Port)];
        if (matchingInstances.Length != 1)
        {
            throw new InvalidOperationException(
                "Non è possibile identificare l’istanza Firebird locale usata da Pelnoro.");
        }

        FirebirdInstanceInfo instance = matchingInstances[0];
        string root = instance.Root;
        string configuredDatabase = target.Database.Trim();
        Dictionary<string, string> aliases = LoadAliases(Path.Combine(root, "databases.conf"));
        string databasePath = (aliases.TryGetValue(configuredDatabase, out string? aliasedPath)
            ? aliasedPath
            : configuredDatabase).Trim('"');
        // Relative paths and unknown aliases fail because they are not fully qualified. When
        // verifyDatabaseFile is false, the path must still be absolute but the file does not need
        // to exist.
        if (!Path.IsPathFullyQualified(databasePath) || (verifyDatabaseFile && !File.Exists(databasePath)))
        {
            throw new InvalidOperationException("Il database configurato in Pelnoro non è stato trovato su questo PC.");
        }
        // Demo databases are rejected by alias prefix or file-name prefix, which also covers
        // numbered ones such as pelnoro_demo_01.
        if (configuredDatabase.StartsWith("pelnoro_demo", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileNameWithoutExtension(databasePath).StartsWith("pelnoro_demo", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Seleziona in Pelnoro il database reale dello studio e riprova.");
        }

        // The full path is normalized so callers get a canonical form.
        return new ExistingFirebirdDatabase(instance.ServiceName, root, Path.GetFullPath(databasePath));
    }

    /// <summary>
    /// True when both paths point to the same location after normalization, ignoring case and
    /// quotes on the configured side.
    /// </summary>
    internal static bool PathsEqual(string configuredPath, string expectedPath)
    {
        // A value containing a $( macro is never expanded here, so it counts as a different path.
        if (configuredPath.Contains("$(", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            return Path.GetFullPath(configuredPath.Trim('"')).Equals(Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Malformed paths that GetFullPath rejects count as different instead of throwing.
            return false;
        }
    }

    private static void EnsureDatabaseFilesAvailableForNewInstall()
    {
        // Both files are checked so the error lists every conflicting file at once.
        string[] existingFiles = new[] { RealDatabasePath, DemoDatabasePath }.Where(File.Exists).ToArray();
        if (existingFiles.Length > 0)
        {
            throw new InvalidOperationException(
                "Nella cartella dati Pelnoro esistono già file non associati a questa installazione. " +
                "Nessun file verrà sovrascritto: " + string.Join(", ", existingFiles));
        }
    }

    private static void EnsureConfigurationMatchesInstallation(
        (int Port, ServerSecrets Secrets) existing,
        FirebirdInstallation installation)
    {
        bool sameRoot = Path.GetFullPath(existing.Secrets.FirebirdRoot)
            .Equals(Path.GetFullPath(installation.Root), StringComparison.OrdinalIgnoreCase);
        bool sameService = existing.Secrets.FirebirdServiceName
            .Equals(installation.ServiceName, StringComparison.OrdinalIgnoreCase);
        bool samePort = existing.Port == installation.Port;
        if (!sameRoot || !sameService || !samePort)
        {
            throw new InvalidOperationException(
                "L'istanza Firebird predefinita è cambiata rispetto alla configurazione Pelnoro. " +
                "Nessuna modifica è stata eseguita.");
        }
    }

    /// <summary>
    /// Overload used when checking a stored configuration.
    /// </summary>
    private static async Task VerifyAdministratorPasswordAsync(
        int port,
        ServerSecrets secrets,
        CancellationToken cancellationToken)
    {
        await VerifyAdministratorPasswordAsync(port, secrets.SysdbaPassword, cancellationToken);
    }

    private static async Task VerifyAdministratorPasswordAsync(
        int port,
        string password,
        CancellationToken cancellationToken)
    {
        // Only FbException is turned into a user-facing message; cancellation and other errors
        // propagate unchanged.
        try
        {
            await CheckAdministratorPasswordAsync(port, password, cancellationToken);
        }
        catch (FbException ex)
        {
            throw new InvalidOperationException(
                "Accesso a Firebird non riuscito. Verifica la password SYSDBA e che il servizio Firebird selezionato sia funzionante.",
                ex);
        }
    }

    /// <summary>
    /// Asking the services API for the server version needs a successful SYSDBA login. This is the
    /// cheapest call here that proves the password without opening a database.
    /// </summary>
    internal static async Task CheckAdministratorPasswordAsync(
        int port,
        string password,
        CancellationToken cancellationToken = default)
    {
        FbServerProperties firebird = new(SysdbaConnectionString(port, password));
        await firebird.GetServerVersionAsync(cancellationToken);
    }

    /// <summary>
    /// SYSDBA on the local server, for the services API or, with a database, for that database.
    /// </summary>
    internal static string SysdbaConnectionString(int port, string password, string? database = null)
    {
        // Always localhost. Pooling is off so no connection outlives its use; failures surface
        // as FbException within about 10 seconds.
        FbConnectionStringBuilder connectionString = new()
        {
            DataSource = "localhost",
            Port = port,
            UserID = "SYSDBA",
            Password = password,
            Charset = "UTF8",
            ServerType = FbServerType.Default,
            Pooling = false,
            ConnectionTimeout = 10,
            WireCrypt = FbWireCrypt.Enabled,
            ApplicationName = "Pelnoro.Installer"
        };
        // Without a database the string is used with the services API, as in
        // CheckAdministratorPasswordAsync.
        if (database is not null)
        {
            connectionString.Database = database;
        }

        return connectionString.ConnectionString;
    }

    /// <summary>
    /// Starts the service with sc.exe. A failure whose message contains 1056 is logged as already
    /// running; any other failure propagates.
    /// </summary>
    private async Task EnsureServiceStartedAsync(string serviceName, CancellationToken cancellationToken)
    {
        string sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
        try
        {
            await _processRunner.RunAsync(sc, ["start", serviceName], cancellationToken: cancellationToken);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("1056", StringComparison.Ordinal))
        {
            _log.Write("Il servizio Firebird " + serviceName + " è già avviato.");
        }
    }

    /// <summary>
    /// Clears inherited entries on each folder and replaces its grants, leaving full control only
    /// for the local system account and the Administrators group (the well-known SIDs), with
    /// inheritance to subfolders and files.
    /// </summary>
    private async Task ApplyDirectoryPermissionsAsync(CancellationToken cancellationToken)
    {
        string icacls = Path.Combine(Environment.SystemDirectory, "icacls.exe");
        // The secrets folder is included. In both paths of EnsureConfiguredAsync it already exists
        // by this point.
        foreach (string path in new[] { InstallerConstants.DatabaseDirectory, InstallerConstants.BackupDirectory, Path.GetDirectoryName(SecretsPath)! })
        {
            await _processRunner.RunAsync(icacls,
                [path, "/inheritance:r", "/grant:r", "*S-1-5-18:(OI)(CI)F", "*S-1-5-32-544:(OI)(CI)F"],
                cancellationToken: cancellationToken);
        }
    }

    private async Task EnsureFirewallRuleAsync(int port, CancellationToken cancellationToken)
    {
        string netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        try
        {
            // Deleting first keeps a single rule with the current port instead of stacking one
            // rule per run.
            await _processRunner.RunAsync(netsh, ["advfirewall", "firewall", "delete", "rule", "name=Pelnoro Firebird LAN"],
                cancellationToken: cancellationToken);
        }
        catch
        {
            // La regola può non esistere al primo rollout.
        }

        // The rule allows TCP on the Firebird port only from the local subnet and only on private
        // and domain profiles. Unlike the delete, a failure here propagates.
        await _processRunner.RunAsync(netsh,
            [
                "advfirewall", "firewall", "add", "rule", "name=Pelnoro Firebird LAN", "dir=in", "action=allow",
                "protocol=TCP", $"localport={port}", "profile=private,domain", "remoteip=localsubnet"
            ],
            cancellationToken: cancellationToken);
        _log.Write($"Accesso Firebird dalla LAN autorizzato sulla porta {port}.");
    }

    /// <summary>
    /// Writes to a .tmp file and then replaces the target, so a reader sees either the old file or
    /// the complete new one, never a partial write.
    /// </summary>
    private static void SaveSecrets(ServerSecrets secrets, int port)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SecretsPath)!);
        // The port is stored next to the secrets; the envelope is what ReadServerConfiguration
        // deserializes and validates.
        string json = JsonSerializer.Serialize(new ServerSecretsEnvelope(port, secrets));
        byte[] plainBytes = Encoding.UTF8.GetBytes(json);

        try
        {
            byte[] protectedBytes = ProtectedData.Protect(plainBytes, SecretsEntropy, DataProtectionScope.LocalMachine);
            string temporaryPath = SecretsPath + ".tmp";
            File.WriteAllBytes(temporaryPath, protectedBytes);
            File.Move(temporaryPath, SecretsPath, overwrite: true);
        }
        finally
        {
            // Clears the plaintext bytes even if protection or writing fails.
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }

    /// <summary>
    /// Every field needed later must be present: a port from 1 to 65535, non-blank passwords, MFA
    /// key, service name and root, and two valid aliases. The license fields are not checked.
    /// </summary>
    private static void ValidateStoredConfiguration(ServerSecretsEnvelope envelope)
    {
        if (envelope.Port is < 1 or > 65535 ||
            envelope.Secrets is null ||
            string.IsNullOrWhiteSpace(envelope.Secrets.SysdbaPassword) ||
            string.IsNullOrWhiteSpace(envelope.Secrets.ApplicationPassword) ||
            string.IsNullOrWhiteSpace(envelope.Secrets.MfaEncryptionKey) ||
            string.IsNullOrWhiteSpace(envelope.Secrets.FirebirdServiceName) ||
            string.IsNullOrWhiteSpace(envelope.Secrets.FirebirdRoot) ||
            !IsValidAlias(envelope.Secrets.RealDatabaseAlias) ||
            !IsValidAlias(envelope.Secrets.DemoDatabaseAlias))
        {
            throw new InvalidOperationException("La configurazione protetta del server Pelnoro è incompleta o non compatibile.");
        }
    }

    /// <summary>
    /// The first character must be a letter, followed by at most 62 letters, digits, underscores or
    /// dollar signs, so 63 characters at most. LoadAliases uses the same character rule without the
    /// length limit.
    /// </summary>
    private static bool IsValidAlias(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value, @"^[A-Za-z][A-Za-z0-9_$]{0,62}$");
    }

    /// <summary>
    /// Returns twice as many uppercase hex characters as bytes: 32 bytes give 64 characters.
    /// </summary>
    private static string RandomSecret(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// Lives in a Config subfolder, which ApplyDirectoryPermissionsAsync locks down together with
    /// the data folders.
    /// </summary>
    private static string SecretsPath => Path.Combine(InstallerConstants.ProgramDataRoot, "Config", "server-secrets.dat");

    /// <summary>
    /// The file name is fixed, so a numbered alias such as pelnoro_01 still maps to pelnoro.fdb.
    /// </summary>
    private static string RealDatabasePath => Path.Combine(InstallerConstants.DatabaseDirectory, "pelnoro.fdb");

    private static string DemoDatabasePath => Path.Combine(InstallerConstants.DatabaseDirectory, "pelnoro_demo.fdb");

    private sealed record FirebirdInstallation(string ServiceName, string Root, int Port, string DatabasesConfigurationPath);

    /// <summary>
    /// The JSON shape stored in the protected file: the port together with the full secrets.
    /// </summary>
    private sealed record ServerSecretsEnvelope(int Port, ServerSecrets Secrets);

    private sealed record LegacyServerSecretsEnvelope(int Port, LegacyServerSecrets Secrets);

    /// <summary>
    /// Only the password is read from old files; System.Text.Json ignores other properties by
    /// default.
    /// </summary>
    private sealed record LegacyServerSecrets(string SysdbaPassword);
}
