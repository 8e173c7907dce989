/*
 * Root component of the desktop app, with a hand-built render tree. Until a user is signed in on a
 * verified connection, it renders a bootstrap page that shows, in turn, a loading note, the
 * connection setup panel, a forced password change or the login form; after that it wraps the
 * workspace in the shell. OnInitializedAsync loads the stored settings, configures the connection
 * factory, runs the diagnostic, and only then tries to restore a remembered session. Saving or
 * importing goes through VerifyAndApplySettingsAsync, which changes the factory, the store and
 * configuredSettings only after a passing test. Navigation strings come back through the
 * UiNavigation event and are mapped to a WorkspaceView plus per-view fields, whose render keys
 * decide when a page instance is replaced.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Pelnoro.UI.Layout;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Data;
using Pelnoro.Windows.Services;
using Pages = Pelnoro.UI.Pages;

namespace Pelnoro.Windows;
public partial class WindowsApp : ComponentBase, IDisposable
{
    [Inject] private ThemeService ThemeService { get; set; } = default!;
    [Inject] private WindowsUiNavigation UiNavigation { get; set; } = default!;
    [Inject] private DesktopAuthSession AuthSession { get; set; } = default!;
    [Inject] private WindowsFirebirdConnectionFactory ConnectionFactory { get; set; } = default!;
    [Inject] private DatabaseImportService DatabaseImporter { get; set; } = default!;
    [Inject] private FirebirdConnectionDiagnostic Diagnostic { get; set; } = default!;
    [Inject] private WindowsSettingsStore SettingsStore { get; set; } = default!;
    /// <summary>
    /// The model edited by ConnectionSetup. It is kept separate from configuredSettings, so typing
    /// in the form never alters the settings the factory is using until a test passes.
    /// </summary>
    private FirebirdClientSettings settings = new();
    /// <summary>
    /// The copy last handed to ConnectionFactory.Configure. It stays null until a complete
    /// configuration is applied. It is the Backup view's target and the reference for
    /// TargetsSameDatabase.
    /// </summary>
    private FirebirdClientSettings? configuredSettings;
    private FirebirdDiagnosticResult? diagnosticResult;
    /// <summary>
    /// Both results are cleared at the start of every save, import and settings opening, so a panel
    /// only ever shows the outcome of the latest attempt.
    /// </summary>
    private DatabaseImportResult? importResult;
    private string? loadError;
    /// <summary>
    /// Stays true until OnInitializedAsync finishes, even on failure, so the first render shows the
    /// loading note instead of an empty settings form.
    /// </summary>
    private bool initializing = true;
    /// <summary>
    /// Set while a save or import runs. It makes a second request a no-op and blocks closing the
    /// panel.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True only after the diagnostic has passed on the applied settings. The workspace and the
    /// Cancel button both depend on it.
    /// </summary>
    private bool connectionReady;
    private bool showConnectionSettings;
    /// <summary>
    /// Set only by the /cambia-password route. It is cleared on every navigation and on sign-out,
    /// and it overrides the current view in RenderWorkspace.
    /// </summary>
    private bool voluntaryPasswordChange;
    private WorkspaceView currentView = WorkspaceView.Home;
    private string? homeSezione;
    private string? homeVista;
    private string? homeTipoProcedura;
    private string? homeStatoScadenza;
    /// <summary>
    /// Starts as "||" because that is what the key format below yields when all three query values
    /// are null. homeVista is not part of it, so a change of vista alone reuses the same Home
    /// instance with new parameters.
    /// </summary>
    private string homeKey = "||";
    private string currentDestination = "/";
    private string? tipoAnagrafica;
    private int practiceOid;
    private int practiceFascicoloOid;
    /// <summary>
    /// The procedure type for the detail page. It is overwritten on every ShowPracticeDetail call.
    /// </summary>
    private string practiceType = "PIGNORAMENTO_PRESSO_TERZI";
    private string practiceDetailKey = string.Empty;
    private int ricorsoOid;
    private int ricorsoFascicoloOid;
    private string ricorsoDetailKey = string.Empty;
    /// <summary>
    /// Makes theme synchronization run once per sign-in. HandleAuthenticationChanged resets it on
    /// sign-out.
    /// </summary>
    private bool themeSynchronized;

    /// <summary>
    /// Sequence numbers are assigned by hand and must stay constant per source location. The
    /// workspace branch uses 5–14 and RenderWorkspace 15–33; the bootstrap page uses 34–39 and
    /// 95–102; RenderConnectionSettings uses 40–94.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Pelnoro Windows")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");
        builder.OpenComponent<WindowsUpdateNotice>(4);
        builder.CloseComponent();

        // All three conditions are required. Opening the connection panel while signed in
        // therefore swaps the whole shell out for the bootstrap page.
        if (AuthSession.CurrentUser is not null && !showConnectionSettings && connectionReady)
        {
            builder.OpenComponent<CascadingAuthenticationState>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(shell =>
            {
                shell.OpenComponent<PelnoroShell>(7);
                // Requests from the shell go to UiNavigation. The view changes only when its
                // NavigationRequested event calls back into NavigateWorkspaceAsync.
                shell.AddComponentParameter(8, "NavigationRequested", EventCallback.Factory.Create<string>(this, RequestWorkspaceNavigationAsync));
                shell.AddComponentParameter(9, "OnConfigureDatabase", EventCallback.Factory.Create(this, OpenConnectionSettings));
                shell.AddComponentParameter(10, "ShowBackup", true);
                shell.AddComponentParameter(11, "Version", DesktopVersion);
                shell.AddComponentParameter(12, "CurrentDestination", currentDestination);
                shell.AddComponentParameter(13, "BrandImageUrl", "pelnoro/icon-192.png");
                // The method group is passed as the shell's child content, so the workspace is
                // re-rendered with the shell on every StateHasChanged.
                shell.AddAttribute(14, "ChildContent", (RenderFragment)RenderWorkspace);
                shell.CloseComponent();
            }));
            builder.CloseComponent();
            // Returning here keeps the bootstrap markup out of the signed-in tree.
            return;
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "windows-bootstrap-shell");
        builder.AddMarkupContent(36,
            "<header class=\"windows-bootstrap-header\"><div class=\"windows-brand-mark\" aria-hidden=\"true\">P</div>\r\n" +
            "<div><span class=\"eyebrow\">Applicazione Windows</span>\r\n<h1>Pelnoro</h1></div></header>\r\n");
        builder.OpenElement(37, "main");
        builder.AddAttribute(38, "class", "windows-bootstrap-content");

        // Branch order matters: loading first, then connection setup, then a required password
        // change, and the login form last.
        if (initializing)
        {
            builder.AddMarkupContent(39, "<div class=\"startup-screen\">Caricamento configurazione…</div>");
        }
        else if (showConnectionSettings || !connectionReady)
        {
            RenderConnectionSettings(builder);
        }
        else if (AuthSession.RequiresPasswordChange)
        {
            builder.OpenComponent<Pages.CambiaPassword>(95);
            builder.CloseComponent();
        }
        else
        {
            // A successful import signs out any current user and closes the panel. Its message is
            // therefore repeated here above the login form, until HandleAuthenticationChanged
            // clears it after the next sign-in.
            if (importResult?.Success ?? false)
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "diagnostic-panel success");
                builder.AddAttribute(98, "role", "status");
                builder.AddContent(99, importResult.Message);
                builder.CloseElement();
            }

            builder.OpenComponent<Pages.Login>(100);
            builder.AddComponentParameter(101, "ShowConfigureDatabase", true);
            builder.AddComponentParameter(102, "OnConfigureDatabase", EventCallback.Factory.Create(this, OpenConnectionSettings));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderWorkspace(RenderTreeBuilder builder)
    {
        // The checks run in order and the first match wins. A voluntary password change hides
        // whatever view is current.
        if (voluntaryPasswordChange)
        {
            builder.OpenComponent<Pages.CambiaPassword>(15);
            builder.CloseComponent();
            return;
        }

        if (currentView == WorkspaceView.Administration)
        {
            builder.OpenComponent<Pages.Amministrazione>(16);
            builder.CloseComponent();
            return;
        }

        // Admin rights and an applied configuration are checked again at render time. If either is
        // missing, rendering falls through to Home.
        if (currentView == WorkspaceView.Backup && AuthSession.IsAdmin && configuredSettings is not null)
        {
            builder.OpenComponent<DatabaseBackup>(17);
            builder.AddComponentParameter(18, "Target", configuredSettings);
            builder.CloseComponent();
            return;
        }

        if (currentView == WorkspaceView.Anagrafiche)
        {
            builder.OpenComponent<Pages.Anagrafiche>(19);
            // Null for the plain /anagrafiche route; otherwise the path segment after
            // /anagrafiche/.
            builder.AddComponentParameter(20, "Tipo", tipoAnagrafica);
            builder.CloseComponent();
            return;
        }

        if (currentView == WorkspaceView.PracticeDetail)
        {
            builder.OpenComponent<Pages.PraticaDettaglio>(21);
            builder.AddComponentParameter(22, "Oid", practiceOid);
            builder.AddComponentParameter(23, "FascicoloOid", practiceFascicoloOid);
            builder.AddComponentParameter(24, "TipoProcedura", practiceType);
            // The key forces a new page instance when type, oid or folder changes. For example,
            // going from /pratiche/12 to /pratiche/13 changes the key from
            // "PIGNORAMENTO_PRESSO_TERZI|12|0" to "PIGNORAMENTO_PRESSO_TERZI|13|0".
            builder.SetKey(practiceDetailKey);
            builder.CloseComponent();
            return;
        }

        if (currentView == WorkspaceView.RicorsoDetail)
        {
            builder.OpenComponent<Pages.RicorsoDettaglio>(25);
            builder.AddComponentParameter(26, "Oid", ricorsoOid);
            builder.AddComponentParameter(27, "FascicoloOid", ricorsoFascicoloOid);
            builder.SetKey(ricorsoDetailKey);
            builder.CloseComponent();
            return;
        }

        if (currentView == WorkspaceView.Settings)
        {
            builder.OpenComponent<Pages.Impostazioni>(28);
            builder.CloseComponent();
            return;
        }

        // Default view for Home and for every route not matched above.
        builder.OpenComponent<Pages.Home>(29);
        builder.AddComponentParameter(30, "SezioneQuery", homeSezione);
        builder.AddComponentParameter(31, "VistaQuery", homeVista);
        builder.AddComponentParameter(32, "TipoQuery", homeTipoProcedura);
        builder.AddComponentParameter(33, "StatoScadenzaQuery", homeStatoScadenza);
        builder.SetKey(homeKey);
        builder.CloseComponent();
    }

    private void RenderConnectionSettings(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "section");
        builder.AddAttribute(41, "class", "intro-panel");
        builder.OpenElement(42, "div");
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "eyebrow");
        // Tells a first-time setup apart from reconfiguring an already working connection.
        builder.AddContent(45, connectionReady ? "Configurazione connessione" : "Configurazione iniziale");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n");
        builder.AddMarkupContent(47, "<h2>Collegamento al database dello studio</h2>\r\n");
        builder.AddMarkupContent(48,
            "<p>Indica il server Firebird e verifica che questa postazione possa " +
            "leggere il database Pelnoro. Il test non modifica alcun dato.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n");
        builder.AddMarkupContent(50, "<span class=\"prototype-badge\">Connessione diretta</span>");
        builder.CloseElement();

        // loadError is set only when the stored configuration could not be read at startup.
        if (!string.IsNullOrWhiteSpace(loadError))
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "message error-message");
            builder.AddAttribute(53, "role", "alert");
            builder.AddContent(54, loadError);
            builder.CloseElement();
        }

        if (diagnosticResult is not null)
        {
            builder.OpenElement(55, "section");
            builder.AddAttribute(56, "class", "diagnostic-panel " + (diagnosticResult.Success ? "success" : "error"));
            builder.AddAttribute(57, "aria-live", "polite");
            builder.OpenElement(58, "strong");
            builder.AddContent(59, diagnosticResult.Success ? "Connessione verificata" : "Verifica non riuscita");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n");
            builder.OpenElement(61, "span");
            builder.AddContent(62, diagnosticResult.Message);
            builder.CloseElement();

            // Server, engine version, database and schema are listed only for a passing test.
            if (diagnosticResult.Success)
            {
                builder.OpenElement(63, "dl");
                builder.OpenElement(64, "div");
                builder.AddMarkupContent(65, "<dt>Server</dt>");
                builder.OpenElement(66, "dd");
                builder.AddContent(67, diagnosticResult.Server);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(68, "\r\n");
                builder.OpenElement(69, "div");
                builder.AddMarkupContent(70, "<dt>Firebird</dt>");
                builder.OpenElement(71, "dd");
                builder.AddContent(72, diagnosticResult.EngineVersion);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(73, "\r\n");
                builder.OpenElement(74, "div");
                builder.AddMarkupContent(75, "<dt>Database</dt>");
                builder.OpenElement(76, "dd");
                builder.AddContent(77, diagnosticResult.Database);
                builder.AddMarkupContent(78, " · schema ");
                builder.AddContent(79, diagnosticResult.SchemaVersion);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (importResult is not null)
        {
            builder.OpenElement(80, "section");
            builder.AddAttribute(81, "class", "diagnostic-panel " + (importResult.Success ? "success" : "error"));
            builder.AddAttribute(82, "aria-live", "polite");
            builder.OpenElement(83, "strong");
            builder.AddContent(84, importResult.Success ? "Importazione completata" : "Importazione non riuscita");
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n");
            builder.OpenElement(86, "span");
            builder.AddContent(87, importResult.Message);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<ConnectionSetup>(88);
        builder.AddComponentParameter(89, "Model", settings);
        builder.AddComponentParameter(90, "Busy", busy);
        // Cancel is offered only when there is a working connection to return to.
        // CloseConnectionSettings applies the same rule.
        builder.AddComponentParameter(91, "CanCancel", connectionReady);
        builder.AddComponentParameter(92, "OnCancel", EventCallback.Factory.Create(this, CloseConnectionSettings));
        builder.AddComponentParameter(93, "OnSaveAndTest", EventCallback.Factory.Create(this, SaveAndTestAsync));
        builder.AddComponentParameter(94, "OnImportDatabase", EventCallback.Factory.Create<DatabaseImportRequest>(this, ImportDatabaseAsync));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        AuthSession.Changed += HandleAuthenticationChanged;
        UiNavigation.NavigationRequested += NavigateWorkspaceAsync;
        // The outer finally clears initializing even if LoadDefaultsAsync in the inner catch
        // throws. That exception still propagates.
        try
        {
            try
            {
                // Any exception from loading, configuring or testing lands in the inner catch and
                // is reported as an unreadable configuration.
                settings = await SettingsStore.LoadAsync();

                if (HasCompleteConfiguration(settings))
                {
                    // A copy is applied, so later edits to settings through the form do not reach
                    // the factory.
                    FirebirdClientSettings candidate = CopySettings(settings);
                    ConnectionFactory.Configure(candidate);
                    configuredSettings = candidate;

                    // configuredSettings keeps this candidate even when the test fails. The panel
                    // then opens with the failing result.
                    diagnosticResult = await Diagnostic.TestAsync(candidate);
                    connectionReady = diagnosticResult.Success;
                    showConnectionSettings = !connectionReady;

                    // A remembered session is restored only once the database has answered. A
                    // session that cannot be restored leaves the verified settings in place and
                    // the login form shown, so it is not reported as an unreadable configuration.
                    if (connectionReady)
                    {
                        try
                        {
                            await AuthSession.TryRestoreRememberedSessionAsync();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    // A blank server, database, user or password skips the diagnostic and opens
                    // the setup panel.
                    showConnectionSettings = true;
                }
            }
            catch (Exception)
            {
                settings = await SettingsStore.LoadDefaultsAsync();
                loadError = "La configurazione salvata non può essere letta. Inserisci nuovamente i dati di connessione.";
                showConnectionSettings = true;
            }
        }
        finally { initializing = false; }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing happens before sign-in or after the first sync. The flag is set before the
        // await, so a render during the await does not start a second sync.
        if (AuthSession.CurrentUser is null || themeSynchronized) return;

        themeSynchronized = true;
        await ThemeService.SynchronizeAsync();
    }


    private async Task SaveAndTestAsync()
    {
        // Ignores clicks while a save or import is running.
        if (busy) return;
        busy = true;
        diagnosticResult = null;
        importResult = null;
        loadError = null;

        try
        {
            // The form model is copied, so edits made during the test do not change the candidate
            // being verified and saved.
            await VerifyAndApplySettingsAsync(CopySettings(settings));
        }
        catch (Exception)
        {
            // An exception from the test, logout, configure or save is shown only as this generic
            // failure in the diagnostic panel.
            diagnosticResult = FirebirdDiagnosticResult.Failed("La configurazione non è stata salvata. Verifica i dati e riprova.");
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Applies the candidate only once the diagnostic passes: the factory, the saved settings and
    /// the applied copy then all point at it, and the panel closes. A signed-in session stays only
    /// while the database is the same one.
    /// </summary>
    private async Task VerifyAndApplySettingsAsync(FirebirdClientSettings candidate, bool importedDatabase = false)
    {
        diagnosticResult = await Diagnostic.TestAsync(candidate);
        // On failure only diagnosticResult changes. Factory, store and session stay as they were.
        if (!diagnosticResult.Success) return;

        // Signed out while the factory still points at the old database, which holds the session.
        if (AuthSession.CurrentUser is not null
            && (importedDatabase || configuredSettings is null || !TargetsSameDatabase(configuredSettings, candidate)))
        {
            await AuthSession.LogoutAsync();
        }

        // The factory is switched before saving, so the running app uses the new database even if
        // saving then throws.
        ConnectionFactory.Configure(candidate);
        await SettingsStore.SaveAsync(candidate);
        configuredSettings = candidate;
        connectionReady = true;
        showConnectionSettings = false;
    }

    private async Task ImportDatabaseAsync(DatabaseImportRequest request)
    {
        if (busy) return;

        busy = true;
        diagnosticResult = null;
        importResult = null;
        loadError = null;

        try
        {
            // The import starts from the current form values. Only the database path is replaced
            // afterwards.
            FirebirdClientSettings importedSettings = CopySettings(settings);
            importResult = await DatabaseImporter.ImportAsync(request, importedSettings);
            // A failed import, or one without a path, leaves settings untouched; the import panel
            // shows why.
            if (!importResult.Success || string.IsNullOrWhiteSpace(importResult.DatabasePath)) return;

            importedSettings.Database = importResult.DatabasePath;
            // The form gets its own copy of the new path, so it is shown even if the following
            // verification fails.
            settings = CopySettings(importedSettings);
            // importedDatabase forces a sign-out even when the new path equals the configured one.
            await VerifyAndApplySettingsAsync(importedSettings, importedDatabase: true);
        }
        catch (Exception exception)
        {
            // The exception message is appended so the panel shows the cause.
            importResult = DatabaseImportResult.Failed("Importazione non riuscita: " + exception.Message, null);
        }
        finally
        {
            busy = false;
        }
    }

    private async Task OpenConnectionSettings()
    {
        // Nothing happens if the panel is already open or the current page refuses to be left.
        if (showConnectionSettings || !await UiNavigation.CanLeaveAsync()) return;

        // Reloads the form from the applied copy, discarding edits left from an earlier cancelled
        // session.
        settings = CopySettings(configuredSettings ?? settings);
        diagnosticResult = null;
        importResult = null;
        loadError = null;
        showConnectionSettings = true;
    }

    private void CloseConnectionSettings()
    {
        // Ignored while busy or without a working connection. Form edits stay in settings until
        // the next opening overwrites them.
        if (!busy && connectionReady)
        {
            importResult = null;
            showConnectionSettings = false;
        }
    }

    private void OpenPasswordChange() => voluntaryPasswordChange = true;

    private Task NavigateWorkspaceAsync(string destination)
    {
        // Any navigation ends a voluntary password change; the /cambia-password branch below sets
        // it again.
        voluntaryPasswordChange = false;

        currentDestination = destination;
        // Drops the query and trailing slashes. For example, "/ricorsi/?x=1" becomes "/ricorsi"
        // and "/" becomes "".
        string path = destination.Split('?', 2)[0].TrimEnd('/');

        // List routes become Home with a type filter. For example,
        // "/pratiche?statoScadenza=scadute" becomes
        // "/?tipo=PIGNORAMENTO_PRESSO_TERZI&statoScadenza=scadute" with an empty path.
        if (path.Equals("/pratiche", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/pignoramenti-presso-terzi", StringComparison.OrdinalIgnoreCase))
        {
            destination = BuildHomeDestination("PIGNORAMENTO_PRESSO_TERZI", ReadQueryParameter(destination, "statoScadenza"));
            currentDestination = destination;
            path = string.Empty;
        }
        else if (path.Equals("/pignoramenti-mobiliari", StringComparison.OrdinalIgnoreCase))
        {
            destination = BuildHomeDestination("PIGNORAMENTO_MOBILIARE", ReadQueryParameter(destination, "statoScadenza"));
            currentDestination = destination;
            path = string.Empty;
        }
        else if (path.Equals("/ricorsi", StringComparison.OrdinalIgnoreCase))
        {
            // statoScadenza is not carried over for ricorsi.
            destination = BuildHomeDestination("RICORSO_DECRETO_INGIUNTIVO", null);
            currentDestination = destination;
            path = string.Empty;
        }

        // Reports the rewritten destination, so UiNavigation and the shell agree on the current
        // route.
        UiNavigation.SynchronizeDestination(currentDestination);

        // Home query fields are refreshed only for Home destinations; other views leave the last
        // values in place.
        if (path.Length == 0)
        {
            homeSezione = ReadQueryParameter(destination, "sezione");
            homeVista = ReadQueryParameter(destination, "vista");
            homeTipoProcedura = ReadQueryParameter(destination, "tipo");
            homeStatoScadenza = ReadQueryParameter(destination, "statoScadenza");
            homeKey = $"{homeSezione}|{homeTipoProcedura}|{homeStatoScadenza}";
        }

        // The "nuova" routes are matched before the numeric prefixes. An oid of 0 means a new
        // record.
        if (path.Equals("/pratiche/nuova", StringComparison.OrdinalIgnoreCase))
        {
            ShowPracticeDetail(destination, 0, "PIGNORAMENTO_PRESSO_TERZI");
            return InvokeAsync(StateHasChanged);
        }

        if (path.Equals("/pignoramenti-mobiliari/nuova", StringComparison.OrdinalIgnoreCase))
        {
            ShowPracticeDetail(destination, 0, "PIGNORAMENTO_MOBILIARE");
            return InvokeAsync(StateHasChanged);
        }

        // A path such as "/pratiche/0" or "/pratiche/abc" fails here and falls through to the
        // switch, which yields Home.
        if (TryReadOid(path, "/pratiche/", out int practiceValue))
        {
            ShowPracticeDetail(destination, practiceValue, "PIGNORAMENTO_PRESSO_TERZI");
            return InvokeAsync(StateHasChanged);
        }

        if (TryReadOid(path, "/pignoramenti-mobiliari/", out practiceValue))
        {
            ShowPracticeDetail(destination, practiceValue, "PIGNORAMENTO_MOBILIARE");
            return InvokeAsync(StateHasChanged);
        }

        if (path.Equals("/ricorsi/nuovo", StringComparison.OrdinalIgnoreCase))
        {
            ShowRicorsoDetail(destination, 0);
            return InvokeAsync(StateHasChanged);
        }

        if (TryReadOid(path, "/ricorsi/", out int ricorsoValue))
        {
            ShowRicorsoDetail(destination, ricorsoValue);
            return InvokeAsync(StateHasChanged);
        }

        // The earlier checks ignore case, but this switch is case-sensitive, so "/Anagrafiche"
        // maps to Home. A non-admin asking for /amministrazione/backup also gets Home.
        currentView = path switch
        {
            "/anagrafiche" or "/anagrafiche/debitori" or "/anagrafiche/avvocati" or "/anagrafiche/posizioni" or "/anagrafiche/riferimenti-kleos" => WorkspaceView.Anagrafiche,
            "/amministrazione" => AuthSession.IsAdmin ? WorkspaceView.Administration : WorkspaceView.Home,
            "/amministrazione/backup" when AuthSession.IsAdmin => WorkspaceView.Backup,
            "/cambia-password" => WorkspaceView.Home,
            "" => WorkspaceView.Home,
            "/impostazioni" => WorkspaceView.Settings,
            _ => WorkspaceView.Home
        };
        if (currentView == WorkspaceView.Anagrafiche)
            tipoAnagrafica = path == "/anagrafiche" ? null : path["/anagrafiche/".Length..];
        if (path == "/cambia-password") voluntaryPasswordChange = true;

        // InvokeAsync lets the event be raised outside the renderer's synchronization context.
        return InvokeAsync(StateHasChanged);
    }


    private Task RequestWorkspaceNavigationAsync(string destination)
    {
        UiNavigation.NavigateTo(destination);
        return Task.CompletedTask;
    }

    private void ShowPracticeDetail(string destination, int oid, string type)
    {
        practiceOid = oid;
        // A missing or unparsable fascicoloOid becomes 0. For example,
        // "/pratiche/nuova?fascicoloOid=7" gives oid 0, folder 7 and key
        // "PIGNORAMENTO_PRESSO_TERZI|0|7".
        practiceFascicoloOid = int.TryParse(ReadQueryParameter(destination, "fascicoloOid"), out int fascicoloOid) ? fascicoloOid : 0;
        practiceType = type;
        practiceDetailKey = $"{type}|{oid}|{practiceFascicoloOid}";
        currentView = WorkspaceView.PracticeDetail;
    }

    private void ShowRicorsoDetail(string destination, int oid)
    {
        ricorsoOid = oid;
        ricorsoFascicoloOid = int.TryParse(ReadQueryParameter(destination, "fascicoloOid"), out int fascicoloOid) ? fascicoloOid : 0;
        // Unlike the practice key, no type is included, because there is a single ricorso page.
        ricorsoDetailKey = $"{oid}|{ricorsoFascicoloOid}";
        currentView = WorkspaceView.RicorsoDetail;
    }

    private static bool TryReadOid(string path, string prefix, out int oid)
    {
        oid = 0;
        // Succeeds only for a positive integer after the prefix. On failure oid is left at 0.
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(path[prefix.Length..], out oid)
            && oid > 0;
    }

    private static string? ReadQueryParameter(string destination, string name)
    {
        int separator = destination.IndexOf('?');
        // Returns null when there is no query, or when '?' is the last character.
        if (separator < 0 || separator == destination.Length - 1) return null;

        // The first pair whose unescaped name matches, ignoring case, wins. Pairs without '=' are
        // skipped.
        foreach (string pair in destination[(separator + 1)..].Split('&'))
        {
            string[] part = pair.Split('=', 2);
            if (part.Length == 2
                && Uri.UnescapeDataString(part[0]).Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                // '+' is turned into a space before unescaping. For example, "a+b%21" gives "a
                // b!".
                return Uri.UnescapeDataString(part[1].Replace('+', ' '));
            }
        }

        return null;
    }

    private static string BuildHomeDestination(string type, string? dueDateStatus)
    {
        string destination = "/?tipo=" + Uri.EscapeDataString(type);
        // A blank due-date status is left out, giving just "/?tipo=…".
        return string.IsNullOrWhiteSpace(dueDateStatus)
            ? destination
            : destination + "&statoScadenza=" + Uri.EscapeDataString(dueDateStatus);
    }

    private void HandleAuthenticationChanged()
    {
        // Sign-out resets the view, so the next user starts on Home and gets a new theme sync.
        if (AuthSession.CurrentUser is null)
        {
            themeSynchronized = false;
            voluntaryPasswordChange = false;
            currentView = WorkspaceView.Home;
        }
        else if (!showConnectionSettings)
        {
            // After a sign-in the import success note is no longer needed above the login form.
            importResult = null;
        }

        // Not awaited; the render is queued on the component's dispatcher.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Copies the seven listed properties into a new instance, so the two objects can be edited
    /// independently.
    /// </summary>
    private static FirebirdClientSettings CopySettings(FirebirdClientSettings value) => new()
    {
        Server = value.Server,
        Port = value.Port,
        Database = value.Database,
        User = value.User,
        Password = value.Password,
        Charset = value.Charset,
        ConnectionTimeoutSeconds = value.ConnectionTimeoutSeconds
    };

    /// <summary>
    /// The server is compared trimmed and ignoring case, the database path trimmed but
    /// case-sensitive. User, password and charset are not compared, so a credentials-only change
    /// keeps the session.
    /// </summary>
    private static bool TargetsSameDatabase(FirebirdClientSettings current, FirebirdClientSettings candidate) =>
        current.Server.Trim().Equals(candidate.Server.Trim(), StringComparison.OrdinalIgnoreCase)
        && current.Port == candidate.Port
        && current.Database.Trim().Equals(candidate.Database.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Port, charset and timeout are not checked; only these four text fields must be non-blank.
    /// </summary>
    private static bool HasCompleteConfiguration(FirebirdClientSettings value) =>
        !string.IsNullOrWhiteSpace(value.Server)
        && !string.IsNullOrWhiteSpace(value.Database)
        && !string.IsNullOrWhiteSpace(value.User)
        && !string.IsNullOrWhiteSpace(value.Password);

    internal static string DesktopVersion =>
        typeof(WindowsApp).Assembly.GetName().Version?.ToString(3) ?? "non disponibile";

    private enum WorkspaceView
    {
        Home,
        Anagrafiche,
        PracticeDetail,
        RicorsoDetail,
        Settings,
        Administration,
        Backup
    }

    public void Dispose()
    {
        // Without unsubscribing, the services would keep a reference to this component and call
        // its handlers after disposal.
        AuthSession.Changed -= HandleAuthenticationChanged;
        UiNavigation.NavigationRequested -= NavigateWorkspaceAsync;
    }

}
