/*
 * Renders WindowsApp with the Windows app's services against one shared Firebird database and
 * drives it the way a user would. WindowsAppDatabase seeds that database once per class: two
 * administrators who share AdminPassword, one whose password expired yesterday, and a fascicolo
 * with a debitore, a creditore and an affido, plus an avvocato. Each WindowsAppTests instance gets
 * its own temporary settings folder and bUnit context. Start registers the services and renders
 * the app, SubmitConnection fills in the connection form, and SignIn follows both with the login
 * form. The tests then navigate through WindowsUiNavigation and check the markup or the table row
 * counts.
 */
using Bunit;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Pelnoro.Shared.Auth;
using Pelnoro.UI.Services;
using Pelnoro.Windows;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Tests.Windows;

/// <summary>
/// One database for the class: an administrator, a user whose password has expired, and a
/// fascicolo (posizione, debitore, creditore, affido) the detail pages can be opened on.
/// </summary>
public sealed class WindowsAppDatabase : IDisposable
{
    /// <summary>
    /// Both seeded users get this password, including the expired one.
    /// </summary>
    public const string AdminPassword = "Admin-Password-1";

    /// <summary>
    /// Everything runs on one connection, and the order matters: the posizione OID feeds the
    /// fascicolo, and the fascicolo and soggetto OIDs feed FASCICOLO_SOGGETTO.
    /// </summary>
    public WindowsAppDatabase()
    {
        using var connection = Database.Open();
        AddUser(connection, "admin", DateTime.UtcNow.AddYears(1));
        AddUser(connection, "scaduto", DateTime.UtcNow.AddDays(-1));
        // RETURNING OID makes the insert yield the new key as a scalar. Debitore and creditore
        // both draw from SQ_DEBITORE into SOGGETTO.
        var posizione = Insert(connection, "INSERT INTO POSIZIONE (OID, DESCRIZIONE, CREATO_IL) VALUES (NEXT VALUE FOR SQ_POSIZIONE, 'Posizione Alfa', CURRENT_TIMESTAMP) RETURNING OID");
        var debitore = Insert(connection, "INSERT INTO SOGGETTO (OID, DENOMINAZIONE, CREATO_IL) VALUES (NEXT VALUE FOR SQ_DEBITORE, 'Debitore Uno', CURRENT_TIMESTAMP) RETURNING OID");
        var creditore = Insert(connection, "INSERT INTO SOGGETTO (OID, DENOMINAZIONE, CREATO_IL) VALUES (NEXT VALUE FOR SQ_DEBITORE, 'Creditore Uno', CURRENT_TIMESTAMP) RETURNING OID");
        // The posizione OID travels as @P, and the returned fascicolo OID is kept for tests that
        // open detail pages.
        FascicoloOid = Insert(connection, "INSERT INTO FASCICOLO (OID, NUMERO_ARCHIVIO, POSIZIONE_OID, CREATO_IL) VALUES (NEXT VALUE FOR SQ_FASCICOLO, 'ARC-1', @P, CURRENT_TIMESTAMP) RETURNING OID", posizione);
        foreach (var (soggetto, ruolo) in new[] { (debitore, "DEBITORE"), (creditore, "CREDITORE") })
        {
            // The fascicolo OID and the role are formatted into the SQL text, while the soggetto
            // OID is bound as @P.
            Insert(connection, $"INSERT INTO FASCICOLO_SOGGETTO (OID, FASCICOLO_OID, SOGGETTO_OID, RUOLO, CREATO_IL) VALUES (NEXT VALUE FOR SQ_FASCICOLO_SOGGETTO, {FascicoloOid}, @P, '{ruolo}', CURRENT_TIMESTAMP) RETURNING OID", soggetto);
        }
        Insert(connection, "INSERT INTO AGENDA_AVVOCATO (OID, NOMINATIVO, CREATO_IL) VALUES (NEXT VALUE FOR SQ_AGENDA_AVVOCATO, 'Avvocato Uno', CURRENT_TIMESTAMP) RETURNING OID");
        // Gives the fascicolo an affido dated today, from the sequence SQ_AFFIDO.
        Insert(connection, $"INSERT INTO AFFIDO (OID, FASCICOLO_OID, ID_AFFIDO, DATA_AFFIDO, CREATO_IL) VALUES (NEXT VALUE FOR SQ_AFFIDO, {FascicoloOid}, 'AFF-1', CURRENT_DATE, CURRENT_TIMESTAMP) RETURNING OID");
    }

    /// <summary>
    /// A property initializer runs before the constructor body, so the database exists when the
    /// constructor opens it.
    /// </summary>
    public FirebirdDatabase Database { get; } = new();

    public int FascicoloOid { get; }

    /// <summary>
    /// Each call opens its own connection and reads afresh, which lets it be polled inside
    /// WaitForAssertion while the app writes.
    /// </summary>
    public int Count(string table)
    {
        using var connection = Database.Open();
        using var command = new FbCommand($"SELECT COUNT(*) FROM {table}", connection);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Every user added here gets the Admin role and a hash of AdminPassword; only the name and the
    /// expiry vary.
    /// </summary>
    private static void AddUser(FbConnection connection, string name, DateTime passwordExpiry)
    {
        using var command = new FbCommand(
            "INSERT INTO UTENTE (OID, NOME_UTENTE, HASH_PASSWORD, PASSWORD_SCADE_IL) VALUES (NEXT VALUE FOR SQ_UTENTE, @NOME, @HASH, @SCADE) RETURNING OID",
            connection);
        command.Parameters.AddWithValue("NOME", name);
        command.Parameters.AddWithValue("HASH", new PasswordHasher().Hash(AdminPassword));
        command.Parameters.AddWithValue("SCADE", passwordExpiry);
        // The returned OID is reused for the role row.
        var oid = Convert.ToInt32(command.ExecuteScalar());
        // RETURNING UTENTE_OID is there only because Insert reads a scalar result.
        Insert(connection, $"INSERT INTO UTENTE_RUOLO (UTENTE_OID, RUOLO) VALUES ({oid}, '{AppRoles.Admin}') RETURNING UTENTE_OID");
    }

    /// <summary>
    /// Always binds P, which defaults to 0, and returns the first column of the first row as an
    /// int.
    /// </summary>
    private static int Insert(FbConnection connection, string sql, int parameter = 0)
    {
        using var command = new FbCommand(sql, connection);
        command.Parameters.AddWithValue("P", parameter);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public void Dispose() => Database.Dispose();
}

/// <summary>
/// WindowsApp rendered with the registrations MainWindow makes (minus the web view's own), on a
/// fresh database, from the connection form to the workspace pages.
/// </summary>
public sealed class WindowsAppTests(WindowsAppDatabase data) : IClassFixture<WindowsAppDatabase>, IDisposable
{
    /// <summary>A database check is re-run only on renders, so it gets time to see the write.</summary>
    private static readonly TimeSpan DatabaseWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and starts
    /// without a user settings file.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("pelnoro-windows-").FullName;
    private readonly BunitContext context = new();

    /// <summary>
    /// The defaults come from the test output directory and the user file from this test's folder.
    /// A new store on each call reads both from disk.
    /// </summary>
    private WindowsSettingsStore NewStore() => new(
        Path.Combine(AppContext.BaseDirectory, WindowsSettingsStore.DefaultsFileName),
        Path.Combine(folder, WindowsSettingsStore.UserFileName));

    /// <summary>
    /// Registers the services on the test's context and renders. Each test calls it once, either
    /// directly or through SignIn.
    /// </summary>
    private IRenderedComponent<WindowsApp> Start()
    {
        context.AddWindowsAppServices(NewStore(), folder);
        return context.Render<WindowsApp>();
    }

    /// <summary>
    /// Port 3050 is Firebird's default. The password is a parameter so that a test can submit a
    /// wrong one first.
    /// </summary>
    private static void SubmitConnection(IRenderedComponent<WindowsApp> app, string database, string password)
    {
        app.WaitForElement("#server").Change(FirebirdDatabase.Host);
        app.Find("#port").Change("3050");
        app.Find("#database").Change(database);
        app.Find("#user").Change(FirebirdDatabase.User);
        app.Find("#password").Change(password);
        app.Find("form").Submit();
    }

    /// <summary>
    /// Defaults to the seeded administrator with the right password.
    /// </summary>
    private IRenderedComponent<WindowsApp> SignIn(string user = "admin", string password = WindowsAppDatabase.AdminPassword)
    {
        var app = Start();
        SubmitConnection(app, data.Database.Path, FirebirdDatabase.Password);
        app.WaitForElement("#username").Change(user);
        app.Find("#password").Change(password);
        app.Find("form").Submit();
        return app;
    }

    /// <summary>
    /// Not awaited, so callers wait on the markup that the new page renders.
    /// </summary>
    private void Navigate(IRenderedComponent<WindowsApp> app, string destination) =>
        app.InvokeAsync(() => context.Services.GetRequiredService<WindowsUiNavigation>().NavigateTo(destination));

    /// <summary>
    /// Retries both the lookup and the click until a button whose text contains the given text
    /// exists, which tolerates renders that replace the buttons.
    /// </summary>
    private static void ClickButton(IRenderedComponent<WindowsApp> app, string text) =>
        app.WaitForAssertion(() => app.FindAll("button").First(button => button.TextContent.Contains(text)).Click());

    [Fact]
    public async Task Start_without_settings_shows_the_form_and_applies_only_verified_settings()
    {
        var app = Start();

        // With no user settings file, the form is prefilled from the defaults file and labelled as
        // the initial setup.
        app.WaitForAssertion(() => Assert.Equal("localhost", app.Find("#server").GetAttribute("value")));
        Assert.Contains("Configurazione iniziale", app.Markup);

        SubmitConnection(app, data.Database.Path, "password-sbagliata");
        app.WaitForAssertion(() => Assert.Contains("Verifica non riuscita", app.Find(".diagnostic-panel.error").TextContent));
        // A failed check writes no user settings file.
        Assert.False(File.Exists(Path.Combine(folder, WindowsSettingsStore.UserFileName)));

        // The panel may render once more after the failed check: the change is retried on a
        // fresh element rather than on a handler that render has replaced.
        app.WaitForAssertion(() => app.Find("#password").Change(FirebirdDatabase.Password));
        app.WaitForAssertion(() => app.Find("form").Submit());
        app.WaitForElement("#username");
        // The new store reads what the successful check saved on disk.
        var saved = await NewStore().LoadAsync();
        Assert.Equal((data.Database.Path, FirebirdDatabase.Password), (saved.Database, saved.Password));
    }

    [Fact]
    public void Sign_in_refuses_a_bad_password_opens_the_workspace_and_signs_out()
    {
        // Signing in with a wrong password first leaves the login form showing an alert.
        var app = SignIn(password: "Sbagliata-1");
        app.WaitForAssertion(() => Assert.Contains("Credenziali non valide.", app.Find(".alert").TextContent));

        // A return address that a backslash would make protocol-relative is not followed.
        List<string> requested = [];
        // Records every destination that WindowsUiNavigation is asked for.
        context.Services.GetRequiredService<WindowsUiNavigation>().NavigationRequested += destination =>
        {
            requested.Add(destination);
            return Task.CompletedTask;
        };
        // %2F%5C decodes to a slash followed by a backslash at the start of the return address.
        app.InvokeAsync(() => context.Services.GetRequiredService<NavigationManager>().NavigateTo("/?returnUrl=%2F%5Cesterno.example"));
        app.WaitForAssertion(() => app.Find("#password").Change(WindowsAppDatabase.AdminPassword));
        app.Find("form").Submit();
        app.WaitForElement(".menu-toggle").Click();
        // Exactly one navigation was requested, and it went to "/" instead of the return address.
        app.WaitForAssertion(() => Assert.Equal("/", Assert.Single(requested)));
        app.WaitForElement(".drawer-logout").Click();
        app.WaitForElement("#username");
        // After the drawer's logout, the shared session holds no user.
        Assert.Null(context.Services.GetRequiredService<IPelnoroUiSession>().CurrentUser);
    }

    [Fact]
    public void An_expired_password_leads_through_the_forced_change_to_the_workspace()
    {
        var app = SignIn("scaduto");
        app.WaitForAssertion(() => Assert.Contains("Rinnova la password", app.Markup));
        app.Find("#new-password").Change("Nuova-Password-2");
        app.Find("#confirm-password").Change("Nuova-Password-2");
        app.Find("form").Submit();
        // Two home menu cards mean the workspace home has been reached.
        app.WaitForAssertion(() => Assert.Equal(2, app.FindAll(".home-menu-card").Count));
    }

    [Fact]
    public void Workspace_routes_show_their_pages_and_save_through_the_adapters()
    {
        var app = SignIn();
        app.WaitForAssertion(() => Assert.Equal(2, app.FindAll(".home-menu-card").Count));

        Navigate(app, "/pratiche");
        // The pratiche list is ready once its counters render.
        app.WaitForAssertion(() => Assert.Contains("Pratiche attive", app.Find(".practice-list-counters").TextContent));

        Navigate(app, "/impostazioni");
        // Picks the last theme card, retrying until the cards have rendered.
        app.WaitForAssertion(() => app.FindAll(".theme-card").Last().Click());
        app.WaitForAssertion(() => Assert.Contains("Tema applicato e salvato.", app.Markup));

        // Each list is waited for with a row of the fixture, so its loading does not re-render
        // the dialog being filled.
        foreach (var (route, existing, button, name) in new[]
        {
            ("/anagrafiche/debitori", "Debitore Uno", "Nuovo soggetto", "Soggetto Nuovo"),
            ("/anagrafiche/posizioni", "Posizione Alfa", "Nuova posizione", "Posizione Nuova"),
            ("/anagrafiche/avvocati", "Avvocato Uno", "Nuovo avvocato", "Avvocato Nuovo")
        })
        {
            Navigate(app, route);
            app.WaitForAssertion(() => Assert.Contains(existing, app.Markup));
            ClickButton(app, button);
            app.WaitForElement("#anagrafica-value").Input(name);
            // Submits the form that encloses the dialog's input.
            app.Find("#anagrafica-value").ParentElement!.Closest("form")!.Submit();
            // The new name in the markup shows that the save went through and the list refreshed.
            app.WaitForAssertion(() => Assert.Contains(name, app.Markup));
        }

        Navigate(app, "/amministrazione");
        // The seeded expired user in the table shows that the users list has loaded.
        app.WaitForAssertion(() => Assert.Contains("scaduto", app.Find(".administration-users-table").TextContent));
        ClickButton(app, "Nuovo utente");
        app.WaitForElement("input[autocomplete=username]").Change("nuovo.utente");
        app.Find("input[autocomplete=given-name]").Change("Nuovo");
        app.Find("input[autocomplete=family-name]").Change("Utente");
        app.Find("input[autocomplete=username]").Closest("form")!.Submit();
        // The temporary password dialog is titled with the new user's given and family names.
        app.WaitForAssertion(() => Assert.Equal("Nuovo Utente", app.Find("#temporary-password-title").TextContent));
    }

    [Fact]
    public void Detail_routes_create_a_pratica_and_a_ricorso_and_the_agenda_saves_a_deadline()
    {
        var app = SignIn();
        app.WaitForElement(".menu-toggle");

        // Counts are taken before each create, because other tests in the class add rows to the
        // same tables.
        var pratiche = data.Count("PRATICA");
        Navigate(app, $"/pratiche/nuova?fascicoloOid={data.FascicoloOid}");
        // Retries until the submit button labelled "Salva pratica" has rendered, then submits its
        // form.
        app.WaitForAssertion(() => app.FindAll("button[type=submit]").First(button => button.TextContent.Contains("Salva pratica")).Closest("form")!.Submit());
        app.WaitForAssertion(() => Assert.Equal(pratiche + 1, data.Count("PRATICA")), DatabaseWait);

        var ricorsi = data.Count("RICORSO");
        Navigate(app, $"/ricorsi/nuovo?fascicoloOid={data.FascicoloOid}");
        ClickButton(app, "Crea Ricorso");
        app.WaitForAssertion(() => Assert.Equal(ricorsi + 1, data.Count("RICORSO")), DatabaseWait);

        Navigate(app, "/?sezione=agenda");
        ClickButton(app, "Nuova scadenza");
        app.WaitForElement(".modal-card .smart-selector-input input").Input("Alfa");
        app.WaitForAssertion(() => app.FindAll(".smart-selector-option").First(option => option.TextContent.Contains("Posizione Alfa")).Click());
        app.Find(".modal-card textarea").Change("Deposito memoria");
        app.Find(".modal-card input[type=date]").Change(DateTime.Today.AddDays(3).ToString("yyyy-MM-dd"));
        app.Find(".modal-card textarea").Closest("form")!.Submit();
        // Exactly one deadline is expected, because no other test in the class creates one in the
        // shared database.
        app.WaitForAssertion(() => Assert.Equal(1, data.Count("AGENDA_SCADENZA")), DatabaseWait);
    }

    [Fact]
    public void Loading_more_pratiche_after_another_user_adds_one_shows_each_row_once()
    {
        using (var connection = data.Database.Open())
        {
            // Inserts 51 pratiche, one more than the first page of 50 rows shows.
            for (var oid = 100001; oid <= 100051; oid++) AddPratica(connection, oid);
        }
        var app = SignIn();
        app.WaitForElement(".menu-toggle");
        Navigate(app, "/pratiche");
        app.WaitForAssertion(() => Assert.Equal(50, app.FindAll("tr.clickable-row").Count));

        // Sorting before the others, it moves the first page's last row onto the second page.
        using (var connection = data.Database.Open()) AddPratica(connection, 100000);
        ClickButton(app, "Carica altre pratiche");
        // Every row but the new one, which sorts ahead of the rows loaded and shows on a reload.
        app.WaitForAssertion(() => Assert.Equal(data.Count("PRATICA") - 1, app.FindAll("tr.clickable-row").Count));
    }

    /// <summary>
    /// Inserts a pratica with a fixed OID on the seeded fascicolo, in phase 1.
    /// </summary>
    private void AddPratica(FbConnection connection, int oid)
    {
        using var command = new FbCommand(
            $"INSERT INTO PRATICA (OID, FASCICOLO_OID, TIPO_PROCEDURA, FASE_OID, CREATO_IL) VALUES ({oid}, {data.FascicoloOid}, 'PIGNORAMENTO_PRESSO_TERZI', 1, CURRENT_TIMESTAMP)",
            connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Disposes the bUnit context before deleting the folder whose settings file it used.
    /// </summary>
    public void Dispose()
    {
        context.Dispose();
        Directory.Delete(folder, recursive: true);
    }
}
