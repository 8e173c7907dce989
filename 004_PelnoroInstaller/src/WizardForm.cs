/*
 * Runs a Windows Forms wizard that gathers the user's choices for installing, repairing,
 * uninstalling or updating the application, then passes one InstallerRequest to the installer
 * services. The page list is built once for the chosen action. Every page panel stays alive, so
 * ShowPage only swaps which panel the content area hosts, and inputs keep their values when the
 * user goes back. The Next and Back handlers choose the following page from the current index, the
 * selected mode and the state gathered along the way: the imported client package, the license
 * activation and the downloaded cloud backup. After StartOperationAsync begins, operationStarted
 * locks navigation and closing until CompleteOperation reaches the last page.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Principal;
using Pelnoro.Installer.Services;
using Pelnoro.Shared.Auth;

namespace Pelnoro.Installer;

internal sealed class WizardForm : Form
{
    /// <summary>
    /// Decides which pages BuildPages creates and how every navigation handler branches. It is set
    /// once in the constructor.
    /// </summary>
    private readonly InstallerAction action;
    /// <summary>
    /// The last three entries are always the ready, progress and completion pages, whatever the
    /// action, so code refers to them as pages.Count - 3, - 2 and - 1. For Install there are nine
    /// pages, so the ready page sits at index 6.
    /// </summary>
    private readonly List<WizardPage> pages = [];
    /// <summary>
    /// These update radios are placed on the ready page only when the registry gives no mode. Until
    /// one is checked, SelectedUpdateMode stays null and Next stays disabled.
    /// </summary>
    private readonly RadioButton updateClientRadio = new();
    private readonly RadioButton updateServerRadio = new();
    /// <summary>
    /// The directory the updated executable is relaunched from in CompleteOperation.
    /// </summary>
    private readonly string updateDirectory;
    private readonly bool updateLegacy;
    /// <summary>
    /// The mode read from the registry for an update. When it is null, the user must pick one
    /// through the update radios.
    /// </summary>
    private readonly InstallationMode? registeredUpdateMode;
    /// <summary>
    /// Read in the constructor unless the registered mode is Client. ValidateUpdateSelection
    /// requires it before a server update that still needs a database check.
    /// </summary>
    private readonly ExistingDatabaseTarget? updateDatabaseTarget;
    /// <summary>
    /// Base64 of the raw bytes of the selected configuration file. It is set only after the file
    /// unprotects successfully, and it stays empty otherwise, which blocks Next on the client page.
    /// </summary>
    private string clientConfigurationPackage = string.Empty;
    private readonly Panel contentPanel = new();
    private readonly Label titleLabel = new();
    private readonly Label subtitleLabel = new();
    private readonly Button backButton = new();
    private readonly Button nextButton = new();
    private readonly Button cancelButton = new();
    private readonly RadioButton clientModeRadio = new();
    private readonly RadioButton serverModeRadio = new();
    private readonly RadioButton migrationModeRadio = new();
    private readonly ComboBox firebirdServiceInput = new();
    private readonly TextBox firebirdAdministratorPasswordInput = new();
    private readonly TextBox administratorInput = new();
    private readonly TextBox passwordInput = new();
    private readonly TextBox passwordConfirmationInput = new();
    private readonly TextBox clientConfigurationInput = new();
    private readonly Label clientConfigurationDetails = new();
    private readonly Label activationStatusLabel = new();
    private readonly Button activationButton = new();
    private readonly Panel activationWaitingPanel = new();
    private readonly Label activationWaitingLabel = new();
    private readonly ProgressBar activationWaitingProgressBar = new();
    private readonly Button activationStopWaitingButton = new();
    private readonly Label migrationStatusLabel = new();
    private readonly Button migrationButton = new();
    private readonly Panel migrationWaitingPanel = new();
    private readonly Label migrationWaitingLabel = new();
    private readonly ProgressBar migrationWaitingProgressBar = new();
    private readonly Button migrationStopWaitingButton = new();
    private readonly Label summaryLabel = new();
    private readonly Label progressStatusLabel = new();
    private readonly ProgressBar progressBar = new();
    private readonly TextBox logTextBox = new();
    private readonly Label completionLabel = new();
    private readonly Button openConfigurationFolderButton = new();
    private readonly InstallerOnlineService onlineService = new();
    /// <summary>
    /// The index into pages of the panel currently hosted. Only ShowPage writes it, and the button
    /// handlers read it to choose the next destination.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Set when the real operation starts and never cleared. From then on, Back is disabled, Next
    /// only closes from the last page, and OnFormClosing refuses to close on any other page.
    /// </summary>
    private bool operationStarted;
    /// <summary>
    /// The client configuration file produced by a server install, if any. It drives the extra
    /// completion text and the folder button.
    /// </summary>
    private string? completedConfigurationPath;
    /// <summary>
    /// The cancellation source of the activation or migration wait in progress. It is null when no
    /// wait is running, so StopOnlineWaiting and OnFormClosing know whether there is anything to
    /// cancel.
    /// </summary>
    private CancellationTokenSource? onlineOperationCancellation;
    /// <summary>
    /// Loaded lazily on the first activation attempt and reused for retries within the same wizard
    /// session.
    /// </summary>
    private string? licenseInstallationId;
    /// <summary>
    /// A non-null value means the activation step is done. It enables Next on the activation page,
    /// disables the activation button and blocks going back from that page.
    /// </summary>
    private OnlineLicenseActivation? licenseActivation;
    /// <summary>
    /// A non-null value means the backup was downloaded. It enables Next on the migration page, and
    /// TryDeletePendingMigrationBackup uses it to remove the file when the form closes.
    /// </summary>
    private DownloadedMigrationBackup? migrationBackup;
    /// <summary>
    /// Set for the whole duration of an online wait. It stops a second activation or migration from
    /// starting and makes CanMoveNext return false.
    /// </summary>
    private bool onlineOperationRunning;

    /// <summary>
    /// These positions are valid only in the Install page list. For other actions the same numbers
    /// point at other pages, so every branch that depends on them also checks action ==
    /// InstallerAction.Install or a state that stays null outside Install.
    /// </summary>
    private const int WelcomePageIndex = 0;
    private const int ModePageIndex = 1;
    private const int ClientConfigurationPageIndex = 2;
    private const int ActivationPageIndex = 3;
    private const int MigrationPageIndex = 4;
    private const int ServerConfigurationPageIndex = 5;

    /// <summary>
    /// The constructor resolves update context first, because BuildPages and BuildSummary read
    /// registeredUpdateMode and updateDatabaseTarget. It then builds the window and shows index 0.
    /// For Update that index is the ready page, since Update has no welcome page.
    /// </summary>
    public WizardForm(
        InstallerAction action,
        string installRoot,
        bool updateLegacy)
    {
        this.action = action;
        this.updateLegacy = updateLegacy;
        // Legacy installs always live in C:\Pelnoro; others use the directory derived from
        // installRoot.
        updateDirectory = updateLegacy
            ? "C:\\Pelnoro"
            : InstallerConstants.GetAppDirectory(installRoot);
        // The database target is read for any update whose registered mode is not Client,
        // including an unknown (null) mode. This lets the user still choose server later.
        if (action == InstallerAction.Update)
        {
            registeredUpdateMode = InstallationRegistry.GetUpdateMode(updateLegacy);
            if (registeredUpdateMode != InstallationMode.Client)
            {
                updateDatabaseTarget = ExistingDatabaseTarget.TryRead(updateDirectory);
            }
        }

        // The title must be set before BuildPages, because CreateWelcomePage reuses Text as the
        // heading for Repair and Uninstall.
        Text = action switch
        {
            InstallerAction.Uninstall => "Disinstallazione Pelnoro",
            InstallerAction.Repair => "Ripristino Pelnoro",
            InstallerAction.Update => "Aggiornamento Pelnoro",
            _ => "Installazione Pelnoro"
        };
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(920, 650);
        ClientSize = new Size(980, 680);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(247, 246, 250);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        // Chrome comes first because the page factories and ShowPage write into titleLabel,
        // subtitleLabel and the navigation buttons created there.
        BuildChrome();
        BuildPages();
        ShowPage(WelcomePageIndex);
    }

    private void BuildChrome()
    {
        // The gradient side banner docks left at a fixed width. It is added first, so it ends up
        // deepest in z-order.
        var hero = new GradientPanel(
            Color.FromArgb(72, 48, 132),
            Color.FromArgb(112, 79, 173))
        {
            Dock = DockStyle.Left,
            Width = 255
        };
        Controls.Add(hero);

        var heroTitle = new Label
        {
            Text = "PELNORO",
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI Semibold", 24F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(34, 48)
        };
        hero.Controls.Add(heroTitle);

        var heroSlogan = new Label
        {
            Text = "Gestione procedure legali\nper Windows",
            ForeColor = Color.FromArgb(230, 224, 243),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11F),
            AutoSize = true,
            Location = new Point(37, 96)
        };
        hero.Controls.Add(heroSlogan);

        var heroFooter = new Label
        {
            Text = "Installazione locale\nDatabase sempre protetto\nDati gestionali conservati localmente",
            ForeColor = Color.FromArgb(216, 207, 236),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9F),
            AutoSize = true,
            Location = new Point(37, 545)
        };
        hero.Controls.Add(heroFooter);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 125,
            Padding = new Padding(44, 29, 35, 10),
            BackColor = Color.White
        };
        Controls.Add(header);
        // Calling BringToFront after each Add moves the later panels ahead in z-order. Docking
        // runs from the back of z-order, so the hero takes the full height and the header, footer
        // and content share the area to its right.
        header.BringToFront();

        titleLabel.AutoSize = true;
        titleLabel.Font = new Font("Segoe UI Semibold", 21F, FontStyle.Bold);
        titleLabel.ForeColor = Color.FromArgb(42, 36, 55);
        titleLabel.Location = new Point(44, 25);
        header.Controls.Add(titleLabel);

        subtitleLabel.AutoSize = true;
        subtitleLabel.Font = new Font("Segoe UI", 10F);
        subtitleLabel.ForeColor = Color.FromArgb(104, 96, 119);
        subtitleLabel.Location = new Point(47, 72);
        header.Controls.Add(subtitleLabel);

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 82,
            BackColor = Color.White,
            Padding = new Padding(30, 18, 30, 18)
        };
        Controls.Add(footer);
        footer.BringToFront();

        cancelButton.Text = "Annulla";
        cancelButton.Size = new Size(112, 42);
        cancelButton.Location = new Point(30, 20);
        cancelButton.FlatStyle = FlatStyle.Flat;
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(210, 205, 220);
        // Each navigation button restyles itself whenever Enabled changes, so code elsewhere only
        // toggles Enabled and the colours follow.
        cancelButton.EnabledChanged += (_, _) => UpdateNavigationButtonStyle(cancelButton, false);
        cancelButton.Click += CancelButtonClick;
        footer.Controls.Add(cancelButton);

        nextButton.Text = "Avanti";
        nextButton.Size = new Size(125, 42);
        nextButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        nextButton.Location = new Point(568, 20);
        nextButton.BackColor = Color.FromArgb(91, 60, 154);
        nextButton.ForeColor = Color.White;
        nextButton.FlatStyle = FlatStyle.Flat;
        nextButton.FlatAppearance.BorderSize = 0;
        nextButton.EnabledChanged += (_, _) => UpdateNavigationButtonStyle(nextButton, true);

        // NextButtonClickAsync is async void because it is an event handler. It performs both the
        // page moves and the start of the operation.
        nextButton.Click += NextButtonClickAsync;
        footer.Controls.Add(nextButton);

        backButton.Text = "Indietro";
        backButton.Size = new Size(112, 42);
        backButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        backButton.Location = new Point(444, 20);
        backButton.FlatStyle = FlatStyle.Flat;
        backButton.FlatAppearance.BorderColor = Color.FromArgb(210, 205, 220);
        backButton.EnabledChanged += (_, _) => UpdateNavigationButtonStyle(backButton, false);
        // Back does not always go to pageIndex - 1 in Install, because pages are skipped depending
        // on the mode. For example, from the ready page (index 6) a client install returns to the
        // client page (2), while a server install returns to server configuration (5). From server
        // configuration it returns to migration (4) or activation (3), depending on the migration
        // radio.
        backButton.Click += (_, _) =>
        {
            var destination = pageIndex - 1;
            if (action == InstallerAction.Install &&
                pageIndex == pages.Count - 3)
            {
                destination = clientModeRadio.Checked ? ClientConfigurationPageIndex : ServerConfigurationPageIndex;
            }
            else if (action == InstallerAction.Install && pageIndex == ClientConfigurationPageIndex)
            {
                destination = ModePageIndex;
            }
            else if (action == InstallerAction.Install && pageIndex == ActivationPageIndex)
            {
                destination = ModePageIndex;
            }
            else if (action == InstallerAction.Install && pageIndex == MigrationPageIndex)
            {
                destination = ActivationPageIndex;
            }
            else if (action == InstallerAction.Install && pageIndex == ServerConfigurationPageIndex)
            {
                destination = migrationModeRadio.Checked ? MigrationPageIndex : ActivationPageIndex;
            }

            // Math.Max keeps the target at zero or above, even though Back is disabled on index 0.
            ShowPage(Math.Max(0, destination));
        };
        footer.Controls.Add(backButton);
        // Applies the initial styles explicitly, because EnabledChanged has not fired yet for
        // buttons that start enabled.
        UpdateNavigationButtonStyle(cancelButton, false);
        UpdateNavigationButtonStyle(backButton, false);
        UpdateNavigationButtonStyle(nextButton, true);

        // The content area fills whatever space the hero, header and footer leave, and ShowPage
        // swaps a page panel into it.
        contentPanel.Dock = DockStyle.Fill;
        contentPanel.Padding = new Padding(46, 35, 40, 30);
        contentPanel.BackColor = Color.FromArgb(247, 246, 250);
        Controls.Add(contentPanel);
        contentPanel.BringToFront();
    }

    /// <summary>
    /// Update skips the welcome page, and only Install adds the mode, client, activation, migration
    /// and server pages. The three trailing pages are appended for every action, which keeps the
    /// Count - 3/2/1 arithmetic valid.
    /// </summary>
    private void BuildPages()
    {
        if (action != InstallerAction.Update)
            pages.Add(CreateWelcomePage());
        if (action == InstallerAction.Install)
        {
            pages.Add(CreateModePage());
            pages.Add(CreateClientConfigurationPage());
            pages.Add(CreateLicenseActivationPage());
            pages.Add(CreateCloudMigrationPage());
            pages.Add(CreateServerConfigurationPage());
        }

        pages.Add(CreateReadyPage());
        pages.Add(CreateProgressPage());
        pages.Add(CreateCompletionPage());
    }

    private WizardPage CreateWelcomePage()
    {
        var panel = NewPagePanel();
        var text = new Label
        {
            AutoSize = false,
            Size = new Size(610, 165),
            Location = new Point(0, 10),
            Font = new Font("Segoe UI", 12F),
            ForeColor = Color.FromArgb(55, 49, 67),
            Text = action switch
            {
                InstallerAction.Repair =>
                    "Questa procedura ripristinerà i file dell'applicazione, " +
                    "i collegamenti e i componenti necessari.\r\n\r\n" +
                    "Database, configurazioni e credenziali non saranno modificati.",
                InstallerAction.Uninstall =>
                    "Questa procedura rimuoverà l'applicazione Pelnoro.\r\n\r\n" +
                    "Database, backup, alias e servizio Firebird esistente " +
                    "saranno conservati.",
                _ =>
                    "Questa procedura installerà Pelnoro sul computer.\r\n\r\n" +
                    "Puoi configurare questo PC come postazione client oppure " +
                    "come server riutilizzando un'istanza Firebird 3 già presente."
            }
        };
        panel.Controls.Add(text);
        // Install gets its own heading. Repair and Uninstall reuse the window title set in the
        // constructor.
        return new WizardPage(
            panel,
            action == InstallerAction.Install
                ? "Benvenuto"
                : Text,
            "La procedura guidata ti accompagnerà in ogni passaggio.");
    }

    private WizardPage CreateModePage()
    {
        var panel = NewPagePanel();
        // Each radio sits inside its own card panel, and Windows Forms groups radios by container,
        // so they would not exclude each other automatically. These handlers uncheck the other two
        // by hand.
        clientModeRadio.CheckedChanged += (_, _) =>
        {
            if (clientModeRadio.Checked)
            {
                serverModeRadio.Checked = false;
                migrationModeRadio.Checked = false;
            }
        };
        serverModeRadio.CheckedChanged += (_, _) =>
        {
            if (serverModeRadio.Checked)
            {
                clientModeRadio.Checked = false;
                migrationModeRadio.Checked = false;
            }
        };
        migrationModeRadio.CheckedChanged += (_, _) =>
        {
            if (migrationModeRadio.Checked)
            {
                clientModeRadio.Checked = false;
                serverModeRadio.Checked = false;
            }
        };
        var clientPanel = CreateChoiceCard(
            "Solo client",
            "Installa Pelnoro e collega questa postazione a un server " +
            "Firebird già configurato.",
            clientModeRadio,
            0);
        // Client is the default choice. It is checked after the handlers are attached so the other
        // radios are cleared through them.
        clientModeRadio.Checked = true;
        panel.Controls.Add(clientPanel);

        var serverPanel = CreateChoiceCard(
            "Server + client nuovo",
            "Riutilizza un servizio Firebird 3 esistente e crea un nuovo " +
            "archivio senza toccare gli altri.",
            serverModeRadio,
            135);
        panel.Controls.Add(serverPanel);

        var migrationPanel = CreateChoiceCard(
            "Server + client da Pelnoro Cloud",
            "Installa il server locale e trasferisce automaticamente tutti " +
            "i dati della WebApp.",
            migrationModeRadio,
            270);
        panel.Controls.Add(migrationPanel);

        return new WizardPage(
            panel,
            "Tipo di installazione",
            "Scegli il ruolo di questo computer.");
    }

    private WizardPage CreateLicenseActivationPage()
    {
        var panel = NewPagePanel();
        var text = new Label
        {
            AutoSize = false,
            Size = new Size(610, 90),
            Text = "L'attivazione avviene nel portale Pelnoro. Premi il pulsante: " +
                "si aprirà il browser, dove potrai accedere, registrarti o creare " +
                "la licenza di prova. Non dovrai copiare codici.",
            ForeColor = Color.FromArgb(55, 49, 67)
        };
        panel.Controls.Add(text);

        activationButton.Text = "Continua nel browser";
        activationButton.Size = new Size(220, 42);
        activationButton.Location = new Point(0, 115);
        activationButton.BackColor = Color.FromArgb(91, 60, 154);
        activationButton.ForeColor = Color.White;
        activationButton.FlatStyle = FlatStyle.Flat;
        activationButton.FlatAppearance.BorderSize = 0;
        activationButton.Click += ActivateLicenseAsync;
        panel.Controls.Add(activationButton);

        activationStatusLabel.AutoSize = false;
        activationStatusLabel.Size = new Size(610, 120);
        activationStatusLabel.Location = new Point(0, 185);
        activationStatusLabel.ForeColor = Color.FromArgb(104, 96, 119);
        activationStatusLabel.Text = "Passaggio necessario: premi \"Continua nel browser\". " +
            "Dopo l'attivazione si abiliterà Avanti.";
        panel.Controls.Add(activationStatusLabel);

        // The waiting panel is placed almost where the status label is. ShowOnlineWaiting hides
        // the label and raises the panel so the two appear to swap.
        ConfigureWaitingPanel(
            activationWaitingPanel,
            activationWaitingLabel,
            activationWaitingProgressBar,
            activationStopWaitingButton,
            new Point(0, 178));
        panel.Controls.Add(activationWaitingPanel);

        return new WizardPage(
            panel,
            "Attivazione Pelnoro",
            "Associa la licenza a questo server tramite il browser.");
    }

    private WizardPage CreateCloudMigrationPage()
    {
        var panel = NewPagePanel();
        var text = new Label
        {
            AutoSize = false,
            Size = new Size(610, 105),
            Text = "L'installer aprirà Pelnoro Cloud nel browser. " +
                "Accedi come amministratore, autorizza il trasferimento " +
                "e non inserire più dati dopo la conferma. Il backup verrà " +
                "scaricato e verificato automaticamente.",
            ForeColor = Color.FromArgb(55, 49, 67)
        };
        panel.Controls.Add(text);

        migrationButton.Text = "Autorizza la migrazione";
        migrationButton.Size = new Size(220, 42);
        migrationButton.Location = new Point(0, 125);
        migrationButton.BackColor = Color.FromArgb(91, 60, 154);
        migrationButton.ForeColor = Color.White;
        migrationButton.FlatStyle = FlatStyle.Flat;
        migrationButton.FlatAppearance.BorderSize = 0;
        migrationButton.Click += PrepareMigrationAsync;
        panel.Controls.Add(migrationButton);

        migrationStatusLabel.AutoSize = false;
        migrationStatusLabel.Size = new Size(610, 135);
        migrationStatusLabel.Location = new Point(0, 195);
        migrationStatusLabel.ForeColor = Color.FromArgb(104, 96, 119);
        migrationStatusLabel.Text = "Passaggio necessario: premi \"Autorizza la migrazione\". " +
            "Al termine del download si abiliterà Avanti.";
        panel.Controls.Add(migrationStatusLabel);

        ConfigureWaitingPanel(
            migrationWaitingPanel,
            migrationWaitingLabel,
            migrationWaitingProgressBar,
            migrationStopWaitingButton,
            new Point(0, 188));
        panel.Controls.Add(migrationWaitingPanel);

        return new WizardPage(
            panel,
            "Trasferimento da Pelnoro Cloud",
            "Autorizza la creazione e il download del backup definitivo.");
    }

    private WizardPage CreateServerConfigurationPage()
    {
        var panel = NewPagePanel();
        var table = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 5,
            AutoSize = true,
            Location = new Point(0, 0)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 350));
        panel.Controls.Add(table);

        firebirdServiceInput.DropDownStyle = ComboBoxStyle.DropDownList;
        firebirdServiceInput.Width = 350;
        // Firebird instances are enumerated once, when the page is built. Services installed while
        // the wizard is open will not appear in the list.
        foreach (var instance in FirebirdSetupService.FindInstalledInstances())
            firebirdServiceInput.Items.Add(instance);
        // With exactly one instance it is preselected. With several, the user must choose, and
        // ValidateServerConfiguration rejects an empty selection.
        if (firebirdServiceInput.Items.Count == 1)
            firebirdServiceInput.SelectedIndex = 0;
        AddField(table, 0, "Servizio Firebird 3", firebirdServiceInput);

        firebirdAdministratorPasswordInput.UseSystemPasswordChar = true;
        firebirdAdministratorPasswordInput.Width = 320;
        AddField(
            table,
            1,
            "Password SYSDBA Firebird",
            firebirdAdministratorPasswordInput);

        administratorInput.Text = "amministratore";
        administratorInput.Width = 320;
        AddField(table, 2, "Primo utente Pelnoro", administratorInput);

        passwordInput.UseSystemPasswordChar = true;
        passwordInput.Width = 320;
        AddField(table, 3, "Password iniziale", passwordInput);

        passwordConfirmationInput.UseSystemPasswordChar = true;
        passwordConfirmationInput.Width = 320;
        AddField(table, 4, "Conferma password", passwordConfirmationInput);

        // The note text is chosen at build time from the instance count, matching the list above.
        var note = new Label
        {
            AutoSize = false,
            Size = new Size(600, 95),
            Location = new Point(0, 300),
            ForeColor = Color.FromArgb(104, 96, 119),
            Text = firebirdServiceInput.Items.Count == 0
                ? "Nessun servizio Firebird 3 rilevato. L'installer non ne creerà uno nuovo."
                : "Se sono presenti più servizi, scegli quello da utilizzare. " +
                  "La password SYSDBA non verrà modificata né mostrata nei log. " +
                  "La password del primo utente Pelnoro deve contenere almeno " +
                  "12 caratteri, maiuscole, minuscole, numeri e simboli."
        };
        panel.Controls.Add(note);

        return new WizardPage(
            panel,
            "Configurazione server",
            "Imposta il database e il primo amministratore locale.");
    }

    private WizardPage CreateClientConfigurationPage()
    {
        var panel = NewPagePanel();
        var text = new Label
        {
            AutoSize = false,
            Size = new Size(610, 72),
            Location = new Point(0, 0),
            ForeColor = Color.FromArgb(55, 49, 67),
            Text = "Seleziona il file PelnoroClient.pelnoroconfig creato " +
                "dall'installer sul PC server. Contiene in forma cifrata " +
                "tutti i parametri necessari: non dovrai inserire password " +
                "tecniche, alias o porte."
        };
        panel.Controls.Add(text);

        // The path box is read-only. It is filled only by SelectClientConfigurationFile after the
        // file has been verified, so it always shows a file that passed decoding.
        clientConfigurationInput.ReadOnly = true;
        clientConfigurationInput.Size = new Size(475, 32);
        clientConfigurationInput.Location = new Point(0, 100);
        panel.Controls.Add(clientConfigurationInput);

        var browse = new Button
        {
            Text = "Sfoglia…",
            Size = new Size(120, 34),
            Location = new Point(490, 98),
            FlatStyle = FlatStyle.Flat
        };
        browse.Click += SelectClientConfigurationFile;
        panel.Controls.Add(browse);

        clientConfigurationDetails.AutoSize = false;
        clientConfigurationDetails.Size = new Size(610, 120);
        clientConfigurationDetails.Location = new Point(0, 158);
        clientConfigurationDetails.ForeColor = Color.FromArgb(104, 96, 119);
        panel.Controls.Add(clientConfigurationDetails);

        return new WizardPage(
            panel,
            "Collegamento al server",
            "Importa la configurazione cifrata preparata sul server Pelnoro.");
    }

    private WizardPage CreateReadyPage()
    {
        var panel = NewPagePanel();

        // The mode question appears only when the registry gives no mode. The summary is then
        // pushed down below the two radios.
        if (action == InstallerAction.Update && registeredUpdateMode is null)
        {
            var question = new Label
            {
                Text = "Questo PC ospita il database di Pelnoro?",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11F)
            };
            updateServerRadio.Text = "Server + client · il database è su questo PC";
            updateServerRadio.AutoSize = true;
            updateServerRadio.Location = new Point(0, 37);
            updateClientRadio.Text = "Solo client · il database è su un altro PC";
            updateClientRadio.AutoSize = true;
            updateClientRadio.Location = new Point(0, 69);
            updateServerRadio.CheckedChanged += (_, _) => RefreshUpdateSummary();
            updateClientRadio.CheckedChanged += (_, _) => RefreshUpdateSummary();
            panel.Controls.AddRange([question, updateServerRadio, updateClientRadio]);
            summaryLabel.Location = new Point(0, 114);
        }

        summaryLabel.AutoSize = false;
        // Update summaries are a single line, so they get a shorter label than the Install
        // summary.
        summaryLabel.Size =
            new Size(610, action == InstallerAction.Update ? 130 : 330);
        summaryLabel.Font = new Font("Segoe UI", 11F);
        summaryLabel.ForeColor = Color.FromArgb(55, 49, 67);
        panel.Controls.Add(summaryLabel);
        return new WizardPage(
            panel,
            action == InstallerAction.Update ? "Aggiornamento Pelnoro" : "Riepilogo",
            action == InstallerAction.Update
                ? $"Versione {InstallerConstants.InstallerVersion}"
                : "Controlla le operazioni prima di continuare.");
    }

    private WizardPage CreateProgressPage()
    {
        var panel = NewPagePanel();

        // Update shows only this fixed status, because the progress callback in
        // StartOperationAsync ignores messages for Update.
        progressStatusLabel.Text = action == InstallerAction.Update
            ? "Aggiornamento di Pelnoro…"
            : "Preparazione…";
        progressStatusLabel.AutoSize = true;
        progressStatusLabel.Font = new Font("Segoe UI Semibold", 11F);
        progressStatusLabel.Location = new Point(0, 0);
        panel.Controls.Add(progressStatusLabel);

        // A marquee bar, because the operation reports text messages rather than a percentage.
        progressBar.Style = ProgressBarStyle.Marquee;
        progressBar.MarqueeAnimationSpeed = 28;
        progressBar.Size = new Size(610, 14);
        progressBar.Location = new Point(0, 42);
        panel.Controls.Add(progressBar);

        logTextBox.Multiline = true;
        logTextBox.ReadOnly = true;
        logTextBox.ScrollBars = ScrollBars.Vertical;
        logTextBox.Size = new Size(610, 260);
        logTextBox.Location = new Point(0, 82);
        logTextBox.BackColor = Color.White;
        logTextBox.BorderStyle = BorderStyle.FixedSingle;
        logTextBox.Font = new Font("Consolas", 9F);
        // The log box is created but never placed on the page for Update, which matches the
        // progress callback skipping Update messages.
        if (action != InstallerAction.Update)
            panel.Controls.Add(logTextBox);

        return new WizardPage(
            panel,
            "Operazione in corso",
            "Non spegnere il computer durante questa fase.");
    }

    private WizardPage CreateCompletionPage()
    {
        var panel = NewPagePanel();
        completionLabel.AutoSize = false;
        completionLabel.Size = new Size(610, 185);
        completionLabel.Font = new Font("Segoe UI", 12F);
        completionLabel.ForeColor = Color.FromArgb(55, 49, 67);
        panel.Controls.Add(completionLabel);
        openConfigurationFolderButton.Text = "Apri la cartella del file client";
        openConfigurationFolderButton.Size = new Size(260, 42);
        openConfigurationFolderButton.Location = new Point(0, 205);
        openConfigurationFolderButton.FlatStyle = FlatStyle.Flat;
        // Hidden until CompleteOperation finds a generated client configuration path.
        openConfigurationFolderButton.Visible = false;
        openConfigurationFolderButton.Click += OpenConfigurationFolder;
        panel.Controls.Add(openConfigurationFolderButton);
        return new WizardPage(
            panel,
            "Operazione completata",
            "Pelnoro è pronto.");
    }

    /// <summary>
    /// Order matters here. Once an operation has started, the button only closes, and only from the
    /// last page. Then come the Install-specific hops with their gate checks. Then the ready page,
    /// which starts the operation. Anything else advances one page, for example welcome to mode.
    /// </summary>
    private async void NextButtonClickAsync(
        object? sender,
        EventArgs e)
    {
        if (operationStarted)
        {
            if (pageIndex == pages.Count - 1)
                Close();
            return;
        }

        // The mode page branches: client goes to the client configuration page, while both server
        // choices continue to activation.
        if (action == InstallerAction.Install && pageIndex == ModePageIndex)
        {
            ShowPage(clientModeRadio.Checked ? ClientConfigurationPageIndex : ActivationPageIndex);
            return;
        }

        if (action == InstallerAction.Install &&
            pageIndex == ClientConfigurationPageIndex)
        {
            if (string.IsNullOrWhiteSpace(clientConfigurationPackage))
            {
                ShowValidation(
                    "Seleziona il file di configurazione client " +
                    "creato sul server Pelnoro.");
                return;
            }

            // A client install skips activation, migration and server configuration and goes
            // straight to the ready page.
            ShowPage(pages.Count - 3);
            return;
        }

        if (action == InstallerAction.Install && pageIndex == ActivationPageIndex)
        {
            if (licenseActivation is null)
            {
                ShowValidation(
                    "Completa prima l'attivazione nel portale Pelnoro.");
                return;
            }
            // After activation, only the migration choice visits the backup page. A plain server
            // install goes directly to server configuration.
            ShowPage(migrationModeRadio.Checked ? MigrationPageIndex : ServerConfigurationPageIndex);
            return;
        }

        if (action == InstallerAction.Install && pageIndex == MigrationPageIndex)
        {
            if (migrationBackup is null)
            {
                ShowValidation("Autorizza e attendi il download del backup cloud.");
                return;
            }
            ShowPage(ServerConfigurationPageIndex);
            return;
        }

        // When validation succeeds, control falls through to the generic advance at the end, which
        // moves from server configuration (5) to the ready page (6).
        if (action == InstallerAction.Install &&
            pageIndex == ServerConfigurationPageIndex &&
            !ValidateServerConfiguration())
        {
            return;
        }

        // On the ready page, Next starts the work instead of moving. Update also re-checks the
        // chosen mode and, where needed, the existing database first.
        if (pageIndex == pages.Count - 3)
        {
            if (action == InstallerAction.Update && !ValidateUpdateSelection())
            {
                return;
            }

            await StartOperationAsync();
            return;
        }

        // Math.Min caps the index at the completion page.
        ShowPage(Math.Min(pageIndex + 1, pages.Count - 1));
    }

    /// <summary>
    /// Checks the server page fields in a fixed order and reports only the first problem, through a
    /// modal warning. The Firebird selection comes first, then the SYSDBA password, the user name,
    /// the password rules and finally the confirmation.
    /// </summary>
    private bool ValidateServerConfiguration()
    {
        if (firebirdServiceInput.SelectedItem is not FirebirdInstanceInfo)
        {
            ShowValidation(firebirdServiceInput.Items.Count == 0
                ? "Non è stato rilevato alcun servizio Firebird 3 utilizzabile."
                : "Seleziona il servizio Firebird 3 da utilizzare.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(firebirdAdministratorPasswordInput.Text))
        {
            ShowValidation("Inserisci la password SYSDBA dell'istanza Firebird esistente.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(administratorInput.Text))
        {
            ShowValidation("Indica il nome del primo amministratore Pelnoro.");
            return false;
        }

        // The policy result is computed up front, but it is reported only after the explicit
        // length and digit checks. For "Abcdefghijk!" (12 characters, no digit), the digit message
        // is shown.
        var policyIssues = PasswordPolicy.Validate(passwordInput.Text);
        if (passwordInput.Text.Length < 12)
        {
            ShowValidation("La password iniziale deve contenere almeno 12 caratteri.");
            return false;
        }

        if (!passwordInput.Text.Any(char.IsDigit))
        {
            ShowValidation("Inserisci almeno un numero nella password iniziale.");
            return false;
        }

        if (policyIssues.Count > 0)
        {
            ShowValidation(string.Join(Environment.NewLine, policyIssues));
            return false;
        }

        // The ordinal comparison makes the confirmation match exact, including case and
        // culture-sensitive characters.
        if (!string.Equals(
                passwordInput.Text,
                passwordConfirmationInput.Text,
                StringComparison.Ordinal))
        {
            ShowValidation("Le due password non coincidono.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Locks the wizard, shows the progress page and disables all three buttons before any awaited
    /// work. A second click on Next therefore cannot reach this method again.
    /// </summary>
    private async Task StartOperationAsync()
    {
        operationStarted = true;
        ShowPage(pages.Count - 2);
        backButton.Enabled = false;
        nextButton.Enabled = false;
        cancelButton.Enabled = false;

        // The Progress instance is created on the UI thread, so its callback runs there and can
        // update the label and the log directly.
        var progress = new Progress<string>(message =>
        {
            if (action == InstallerAction.Update)
                return;
            progressStatusLabel.Text = message;
            logTextBox.AppendText($"{DateTime.Now:HH:mm:ss}  {message}{Environment.NewLine}");
        });

        // Every field is filled regardless of mode, and unused inputs contribute empty or default
        // values. Migration counts as ServerAndClient, because the client radio is unchecked.
        // SelectedUpdateMode! is non-null at this point, since ValidateUpdateSelection returned
        // true. Passwords and the license token enter the request only after
        // SecretProtection.Protect.
        var request = new InstallerRequest
        {
            Action = action,
            Mode = action == InstallerAction.Update
                ? SelectedUpdateMode!.Value
                : action == InstallerAction.Install
                    ? clientModeRadio.Checked ? InstallationMode.Client : InstallationMode.ServerAndClient
                    : InstallationRegistry.GetInstalledMode(),
            UpdateLegacy = action == InstallerAction.Update && updateLegacy,
            UpdateDatabaseTarget = action == InstallerAction.Update &&
                SelectedUpdateMode == InstallationMode.ServerAndClient
                    ? updateDatabaseTarget
                    : null,
            DataSource = migrationModeRadio.Checked
                ? InstallationDataSource.MigratedBackup
                : InstallationDataSource.EmptyDatabase,
            AdministratorUserName = administratorInput.Text.Trim(),
            ProtectedAdministratorPassword = SecretProtection.Protect(passwordInput.Text),
            ProtectedFirebirdAdministratorPassword = SecretProtection.Protect(firebirdAdministratorPasswordInput.Text),
            FirebirdServiceName =
                (firebirdServiceInput.SelectedItem as FirebirdInstanceInfo)?.ServiceName ?? string.Empty,
            ClientConfigurationPackage = clientModeRadio.Checked
                ? clientConfigurationPackage
                : string.Empty,
            MigrationBackupPath = migrationBackup?.Path ?? string.Empty,
            MigrationBackupSha256 = migrationBackup?.Sha256 ?? string.Empty,
            LicenseInstallationId = licenseActivation?.InstallationId ?? string.Empty,
            ProtectedLicenseInstallationToken = SecretProtection.Protect(licenseActivation?.InstallationToken ?? string.Empty)
        };

        // Legacy updates go through UpdateLegacyAsync, which may copy files itself. Every other
        // action runs through ElevationService.
        var result = action == InstallerAction.Update && updateLegacy
            ? await UpdateLegacyAsync(request, progress)
            : await ElevationService.ExecuteAsync(request, progress);
        CompleteOperation(request, result);
    }

    private void CompleteOperation(InstallerRequest request, InstallerResult result)
    {
        // The completion page must be shown before any Close call. OnFormClosing cancels closing
        // while operationStarted is set and another page is current.
        ShowPage(pages.Count - 1);
        completionLabel.Text = result.Message;

        // A successful update that needs no restart relaunches Pelnoro from the updated directory
        // and closes the wizard. If the launch fails, the wizard stays on Completion with a hint
        // to open Pelnoro manually.
        if (action == InstallerAction.Update &&
            result.Succeeded &&
            !result.RestartRequired)
        {
            try
            {
                StartUpdatedApplication(updateDirectory);
                Close();
                return;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                completionLabel.Text += "\r\n\r\nApri Pelnoro manualmente.";
            }
        }

        // After a successful install, the connection settings are also written for the current
        // user. A client install decodes the package it imported. A server install reads the file
        // it just generated and replaces the server name with localhost, because this PC hosts the
        // database.
        if (result.Succeeded && action == InstallerAction.Install)
        {
            try
            {
                var connection = request.Mode == InstallationMode.Client
                    ? ClientConfigurationPackage.Unprotect(
                        Convert.FromBase64String(request.ClientConfigurationPackage))
                    : result.ClientConfigurationPath is null
                        ? null
                        : ClientConfigurationPackage.ReadFile(result.ClientConfigurationPath) with
                        {
                            Server = "localhost"
                        };
                if (connection is not null)
                {
                    WindowsSettingsProvisioner.WriteForCurrentUser(connection);
                }
            }
            catch (Exception ex)
            {
                // A failure here does not turn the result into a failure. The message is appended,
                // because the files are already installed.
                completionLabel.Text +=
                    "\r\n\r\nL'applicazione è installata, ma non è stato possibile " +
                    "salvare la configurazione per l'utente corrente: " + ex.Message;
            }
        }
        // These texts override the heading that ShowPage took from the completion page, so
        // failures are reported as not completed.
        titleLabel.Text = result.Succeeded
            ? "Operazione completata"
            : "Operazione non completata";
        subtitleLabel.Text = result.Succeeded
            ? "Tutte le operazioni richieste sono terminate."
            : "Controlla il messaggio e il log dell'installer.";
        completedConfigurationPath = result.ClientConfigurationPath;
        if (!string.IsNullOrWhiteSpace(completedConfigurationPath))
        {
            completionLabel.Text +=
                "\r\n\r\nFile da copiare sui PC client:\r\n" +
                completedConfigurationPath;
            openConfigurationFolderButton.Visible = true;
        }
        // Next becomes the only way out. NextButtonClickAsync closes because operationStarted is
        // set and the last page is shown.
        nextButton.Text = "Chiudi";
        nextButton.Enabled = true;
        cancelButton.Visible = false;
    }

    /// <summary>
    /// Launches the updated executable without the shell. A null result from Process.Start becomes
    /// InvalidOperationException, which CompleteOperation catches along with Win32Exception.
    /// Disposing the Process object releases only the handle; the started application keeps
    /// running.
    /// </summary>
    private static void StartUpdatedApplication(string directory)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(directory, "Pelnoro.Windows.exe"),
            WorkingDirectory = directory,
            UseShellExecute = false
        }) ?? throw new InvalidOperationException("Impossibile avviare Pelnoro.");
    }

    /// <summary>
    /// Brings a legacy install up to date. Unless the registered mode is Client, the elevated step
    /// runs first, and its failure is returned unchanged. Files are then updated in the fixed
    /// legacy root from a staging folder under the temp path. Exceptions are turned into a failed
    /// InstallerResult instead of propagating.
    /// </summary>
    private async Task<InstallerResult> UpdateLegacyAsync(
        InstallerRequest request,
        IProgress<string> progress)
    {
        try
        {
            if (registeredUpdateMode != InstallationMode.Client)
            {
                var bootstrap = await ElevationService.ExecuteAsync(request, progress);
                if (!bootstrap.Succeeded)
                {
                    return bootstrap;
                }
            }

            var staging = Path.Combine(Path.GetTempPath(), "PelnoroInstaller");
            // Task.Run moves the file update off the UI thread. progress.Report is passed as a
            // plain callback, and messages still reach the UI through the Progress context.
            return await Task.Run(() => ApplicationFileUpdate.ExecuteAsync(
                "C:\\Pelnoro",
                staging,
                progress.Report));
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial gets its own message, asking the user to run the setup as
            // administrator.
            return new InstallerResult(
                false,
                "Accesso negato a C:\\Pelnoro. Avvia PelnoroSetup.exe come " +
                "amministratore e riprova.",
                null,
                false);
        }
        catch (Exception ex)
        {
            return new InstallerResult(false, ex.Message, null, false);
        }
    }

    /// <summary>
    /// Opens the browser flow and waits for the license. The busy flag blocks re-entry. The
    /// cancellation source is published in a field so the stop button and closing the form can end
    /// the wait. Every outcome, including cancel and error, leaves a message in the status label.
    /// </summary>
    private async void ActivateLicenseAsync(object? sender, EventArgs e)
    {
        if (onlineOperationRunning) return;
        // The source is disposed when the method ends, which is after the finally block has
        // unpublished it.
        using var cancellation = new CancellationTokenSource();
        onlineOperationCancellation = cancellation;
        ShowOnlineWaiting(
            activationWaitingPanel,
            activationStatusLabel,
            activationWaitingLabel,
            activationStopWaitingButton,
            "In attesa della conferma nel browser…");
        // Disables the activation, migration, navigation and cancel buttons for the duration of
        // the wait.
        SetOnlineBusy(true);
        // This text is set while the label is hidden. Each outcome below overwrites it before the
        // label is shown again.
        activationStatusLabel.Text = "Preparazione dell'attivazione…";
        var progress = new Progress<string>(message => activationWaitingLabel.Text = message);
        try
        {
            // The id is reused across retries, and LoadOrCreateInstallationId persists it between
            // runs when it can.
            licenseInstallationId ??= LoadOrCreateInstallationId();
            licenseActivation = await onlineService.ActivateLicenseAsync(
                licenseInstallationId,
                progress,
                cancellation.Token);
            // The expiry date, if any, is shown in local time as day/month/year. Without a date,
            // the text only asks the user to continue.
            activationStatusLabel.Text =
                "Licenza attiva" +
                (licenseActivation.ValidUntil is null
                    ? ". Premi Avanti."
                    : $" fino al {licenseActivation.ValidUntil.Value.ToLocalTime():dd/MM/yyyy}. Premi Avanti.");
            activationButton.Text = "Attivazione completata";
        }
        catch (OperationCanceledException)
        {
            activationStatusLabel.Text = "Attesa interrotta. Puoi riprovare quando vuoi.";
        }
        catch (Exception ex)
        {
            activationStatusLabel.Text = "Attivazione non completata.";
            ShowValidation(ex.Message);
        }
        finally
        {
            // The field is cleared only if it still holds this call's source. Later
            // StopOnlineWaiting or OnFormClosing calls then find null instead of a source that is
            // about to be disposed.
            if (ReferenceEquals(onlineOperationCancellation, cancellation))
                onlineOperationCancellation = null;
            HideOnlineWaiting(activationWaitingPanel, activationStatusLabel);
            // With the wait over, the button states are recomputed. A successful activation now
            // leaves the activation button disabled and Next enabled.
            SetOnlineBusy(false);
        }
    }

    /// <summary>
    /// The migration counterpart of ActivateLicenseAsync, with the same re-entry guard, shared
    /// cancellation field and cleanup order. Its result is the downloaded backup that gates the
    /// migration page.
    /// </summary>
    private async void PrepareMigrationAsync(object? sender, EventArgs e)
    {
        if (onlineOperationRunning) return;
        using var cancellation = new CancellationTokenSource();
        onlineOperationCancellation = cancellation;
        ShowOnlineWaiting(
            migrationWaitingPanel,
            migrationStatusLabel,
            migrationWaitingLabel,
            migrationStopWaitingButton,
            "In attesa dell'autorizzazione nella WebApp…");
        SetOnlineBusy(true);
        migrationStatusLabel.Text = "Preparazione della sessione di migrazione…";
        var progress = new Progress<string>(message => migrationWaitingLabel.Text = message);
        try
        {
            // migrationBackup is set as soon as the download returns, so Next is enabled by
            // SetOnlineBusy(false) even if building the text below fails.
            migrationBackup = await onlineService.DownloadCloudBackupAsync(progress, cancellation.Token);
            // Only the first twelve characters of the SHA-256 are shown. When no original file
            // name is known, a generic name is used.
            migrationStatusLabel.Text =
                $"Backup scaricato e verificato.\r\n" +
                $"File: {migrationBackup.OriginalFileName ?? "backup Pelnoro Cloud"}\r\n" +
                $"SHA-256: {migrationBackup.Sha256[..12]}…\r\n\r\nPremi Avanti.";
            migrationButton.Text = "Backup pronto";
        }
        catch (OperationCanceledException)
        {
            migrationStatusLabel.Text = "Attesa interrotta. Puoi riprovare quando vuoi.";
        }
        catch (Exception ex)
        {
            migrationStatusLabel.Text = "Preparazione del backup non completata.";
            ShowValidation(ex.Message);
        }
        finally
        {
            if (ReferenceEquals(onlineOperationCancellation, cancellation))
                onlineOperationCancellation = null;
            HideOnlineWaiting(migrationWaitingPanel, migrationStatusLabel);
            SetOnlineBusy(false);
        }
    }

    /// <summary>
    /// Builds one waiting overlay: status text, marquee bar and stop button. It is used for both
    /// activation and migration. The overlay starts hidden, and both stop buttons share
    /// StopOnlineWaiting, which cancels whichever wait is active.
    /// </summary>
    private void ConfigureWaitingPanel(
        Panel panel,
        Label statusLabel,
        ProgressBar waitingProgressBar,
        Button stopButton,
        Point location)
    {
        panel.Size = new Size(610, 170);
        panel.Location = location;
        panel.BackColor = Color.White;
        panel.BorderStyle = BorderStyle.FixedSingle;
        panel.Visible = false;

        statusLabel.AutoSize = false;
        statusLabel.Size = new Size(558, 42);
        statusLabel.Location = new Point(24, 20);
        statusLabel.Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold);
        statusLabel.ForeColor = Color.FromArgb(55, 49, 67);
        panel.Controls.Add(statusLabel);

        waitingProgressBar.Style = ProgressBarStyle.Marquee;
        waitingProgressBar.MarqueeAnimationSpeed = 28;
        waitingProgressBar.Size = new Size(560, 12);
        waitingProgressBar.Location = new Point(24, 68);
        panel.Controls.Add(waitingProgressBar);

        stopButton.Text = "Interrompi attesa";
        stopButton.Size = new Size(170, 38);
        stopButton.Location = new Point(24, 104);
        stopButton.BackColor = Color.White;
        stopButton.ForeColor = Color.FromArgb(72, 48, 132);
        stopButton.FlatStyle = FlatStyle.Flat;
        stopButton.FlatAppearance.BorderColor = Color.FromArgb(112, 79, 173);
        stopButton.Click += StopOnlineWaiting;
        panel.Controls.Add(stopButton);
    }

    /// <summary>
    /// Resets the stop button, since a previous cancellation may have disabled it and changed its
    /// text. It then hides the result label and shows the overlay in front of it.
    /// </summary>
    private static void ShowOnlineWaiting(
        Control waitingPanel,
        Control resultLabel,
        Label waitingLabel,
        Button stopButton,
        string message)
    {
        waitingLabel.Text = message;
        stopButton.Text = "Interrompi attesa";
        stopButton.Enabled = true;
        resultLabel.Visible = false;
        waitingPanel.Visible = true;
        waitingPanel.BringToFront();
    }

    /// <summary>
    /// Reverses ShowOnlineWaiting so the outcome message written by the caller becomes visible.
    /// </summary>
    private static void HideOnlineWaiting(Control waitingPanel, Control resultLabel)
    {
        waitingPanel.Visible = false;
        resultLabel.Visible = true;
    }

    /// <summary>
    /// Requests cancellation of the current online wait. It does nothing when no wait is running or
    /// cancellation was already requested, so repeated clicks are harmless.
    /// </summary>
    private void StopOnlineWaiting(object? sender, EventArgs e)
    {
        var cancellation = onlineOperationCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        // Both stop buttons are disabled, not only the clicked one, because the two overlays share
        // one cancellation source.
        activationStopWaitingButton.Enabled = false;
        migrationStopWaitingButton.Enabled = false;
        if (sender is Button button)
            button.Text = "Interruzione in corso…";
        // Cancel makes the awaited call end with OperationCanceledException, which the caller
        // reports as an interrupted wait.
        cancellation.Cancel();
    }

    /// <summary>
    /// Recomputes every button after an online wait starts or ends. An action button stays disabled
    /// once its result exists. Back also stays disabled on the activation page after a successful
    /// activation.
    /// </summary>
    private void SetOnlineBusy(bool busy)
    {
        onlineOperationRunning = busy;
        activationButton.Enabled = !busy && licenseActivation is null;
        migrationButton.Enabled = !busy && migrationBackup is null;
        nextButton.Enabled = CanMoveNext(pageIndex);
        backButton.Enabled = !busy && pageIndex > 0 &&
            (pageIndex != ActivationPageIndex || licenseActivation is null);
        cancelButton.Enabled = !busy;
    }

    /// <summary>
    /// Decides whether Next is enabled on a page. For example, an Update with no registered mode
    /// and neither radio checked returns false on the ready page. Checking a radio calls
    /// RefreshUpdateSummary, which enables it. After the operation starts, only the completion page
    /// allows Next.
    /// </summary>
    private bool CanMoveNext(int index)
    {
        if (onlineOperationRunning) return false;
        if (action == InstallerAction.Update && index == pages.Count - 3 && SelectedUpdateMode is null)
            return false;
        if (action == InstallerAction.Install)
        {
            if (index == ActivationPageIndex && licenseActivation is null) return false;
            if (index == MigrationPageIndex && migrationBackup is null) return false;
        }
        return !operationStarted || index == pages.Count - 1;
    }

    /// <summary>
    /// Colours a navigation button from its current Enabled state. Disabled buttons get grey
    /// colours and the default cursor. The primary Next button is filled, and the others are white
    /// with a border.
    /// </summary>
    private static void UpdateNavigationButtonStyle(Button button, bool primary)
    {
        button.UseVisualStyleBackColor = false;
        button.Cursor = button.Enabled ? Cursors.Hand : Cursors.Default;
        if (!button.Enabled)
        {
            button.BackColor = Color.FromArgb(232, 230, 236);
            button.ForeColor = Color.FromArgb(151, 146, 160);
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(218, 214, 225);
            return;
        }
        button.BackColor = primary ? Color.FromArgb(91, 60, 154) : Color.White;
        button.ForeColor = primary ? Color.White : Color.FromArgb(55, 49, 67);
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(210, 205, 220);
    }
    /// <summary>
    /// Hosts the chosen page panel and recomputes the header, visibility, enabled state and text of
    /// the navigation buttons for that index. The caller must pass a valid index into pages.
    /// </summary>
    private void ShowPage(int index)
    {
        pageIndex = index;
        var page = pages[index];
        contentPanel.SuspendLayout();
        // Layout is suspended while the single hosted panel is replaced, so only one layout pass
        // runs. Clearing the content area detaches the old panel without disposing it, so it can
        // be shown again later.
        contentPanel.Controls.Clear();
        contentPanel.Controls.Add(page.Panel);
        contentPanel.ResumeLayout();
        titleLabel.Text = page.Title;
        subtitleLabel.Text = page.Subtitle;
        backButton.Enabled = index > 0 &&
            !operationStarted &&
            (index != ActivationPageIndex || licenseActivation is null);
        // Back is hidden for Update and on the progress and completion pages. It is only disabled,
        // not hidden, on the first page.
        backButton.Visible = action != InstallerAction.Update && index < pages.Count - 2;
        nextButton.Enabled = CanMoveNext(index);
        // The ready page gets an action verb on Next, the completion page gets Close, and every
        // other page gets the usual continue label.
        nextButton.Text = index == pages.Count - 3
            ? action switch
            {
                InstallerAction.Uninstall => "Disinstalla",
                InstallerAction.Repair => "Ripristina",
                InstallerAction.Update => "Aggiorna",
                _ => "Installa"
            }
            : index == pages.Count - 1
                ? "Chiudi"
                : "Avanti";

        // The summary is rebuilt each time the ready page appears, so it reflects any edits made
        // after going back.
        if (index == pages.Count - 3)
            summaryLabel.Text = BuildSummary();
    }

    /// <summary>
    /// The registry mode wins when present. Otherwise the checked update radio decides, and the
    /// result is null until one is checked.
    /// </summary>
    private InstallationMode? SelectedUpdateMode => registeredUpdateMode ??
        (updateServerRadio.Checked
            ? InstallationMode.ServerAndClient
            : updateClientRadio.Checked
                ? InstallationMode.Client
                : null);

    /// <summary>
    /// Called when an update radio changes. It refreshes the summary and enables Next once a mode
    /// exists.
    /// </summary>
    private void RefreshUpdateSummary()
    {
        summaryLabel.Text = BuildSummary();
        nextButton.Enabled = CanMoveNext(pageIndex);
    }

    /// <summary>
    /// Final check before an update starts. A missing mode returns false silently, because Next is
    /// disabled then anyway. Client updates, and non-legacy updates whose registry already says
    /// ServerAndClient, need no database check. The other server cases require the database target
    /// read in the constructor and its upgrade validation.
    /// </summary>
    private bool ValidateUpdateSelection()
    {
        if (SelectedUpdateMode is null)
        {
            return false;
        }

        if (SelectedUpdateMode != InstallationMode.ServerAndClient ||
            (!updateLegacy && registeredUpdateMode == InstallationMode.ServerAndClient))
        {
            return true;
        }

        try
        {
            if (updateDatabaseTarget is null)
            {
                // The missing target is raised as InvalidOperationException so it reaches the same
                // warning path as failures from ValidateForUpgrade.
                throw new InvalidOperationException(
                    "Verifica la connessione Firebird in Pelnoro e riprova.");
            }

            updateDatabaseTarget.ValidateForUpgrade();
            return true;
        }
        catch (InvalidOperationException ex)
        {
            ShowValidation(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Produces the ready-page text. Uninstall and Repair use fixed text, and Update stays empty
    /// until a mode is known. Install describes the selected mode, with server details or the
    /// imported client file.
    /// </summary>
    private string BuildSummary()
    {
        if (action == InstallerAction.Uninstall)
            return
                "Verranno rimossi:\r\n\r\n" +
                "  • applicazione Pelnoro\r\n" +
                "  • collegamenti e registrazione Windows\r\n\r\n" +
                "Database, backup, alias e servizio Firebird non verranno modificati.";
        if (action == InstallerAction.Repair)
            return
                "Verranno verificati e ripristinati:\r\n\r\n" +
                "  • file dell'applicazione\r\n" +
                "  • WebView2 Runtime\r\n" +
                "  • collegamenti e registrazione Windows\r\n\r\n" +
                "Database e configurazioni personali non verranno modificati.";
        if (action == InstallerAction.Update)
        {
            if (SelectedUpdateMode is null) return string.Empty;
            return "Verrà aggiornata questa postazione.";
        }

        // Both server choices count as server here, because only the client radio marks a client
        // install.
        var asServer = !clientModeRadio.Checked;
        var mode = migrationModeRadio.Checked
            ? "Server + client con migrazione da Pelnoro Cloud"
            : asServer
                ? "Server + client nuovo"
                : "Solo client";
        // The destination is always shown under the C:\Pelnoro root.
        return $"Modalità: {mode}\r\n\r\n" +
            $"Destinazione: {InstallerConstants.GetAppDirectory("C:\\Pelnoro")}\r\n" +
            "WebView2: verifica e installazione se necessario\r\n" +
            (asServer
                ? "Firebird: " + ((firebirdServiceInput.SelectedItem as FirebirdInstanceInfo)?.ServiceName ?? "non selezionato") + "\r\n" +
                  "Alias: assegnati automaticamente senza sovrascrivere quelli esistenti\r\n" +
                  $"Database: {InstallerConstants.DatabaseDirectory}\r\n" +
                  (migrationModeRadio.Checked ? "Dati iniziali: backup verificato di Pelnoro Cloud\r\n" : "Dati iniziali: nuovo archivio vuoto\r\n") +
                  "Licenza: attivata tramite il portale Pelnoro\r\n" +
                  $"Primo amministratore: {administratorInput.Text.Trim()}\r\n"
                : $"Configurazione client: {clientConfigurationInput.Text}\r\n" +
                  "Firebird Server: non verrà installato\r\n") +
            "\r\nL'UAC richiederà ora l'autorizzazione di amministratore.";
    }
    /// <summary>
    /// Every page gets a fresh panel that fills the content area with the window background colour.
    /// </summary>
    private static Panel NewPagePanel() =>
        new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(247, 246, 250)
        };

    /// <summary>
    /// Builds a clickable card that hosts the given radio at the given vertical offset. The three
    /// mode cards are placed 135 pixels apart, at offsets 0, 135 and 270, each 120 high.
    /// </summary>
    private static Panel CreateChoiceCard(
        string title,
        string description,
        RadioButton radio,
        int y)
    {
        var panel = new Panel
        {
            Size = new Size(610, 120),
            Location = new Point(0, y),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Cursor = Cursors.Hand
        };
        radio.Location = new Point(24, 24);
        radio.AutoSize = true;
        radio.Cursor = Cursors.Hand;
        panel.Controls.Add(radio);

        var titleLabel = new Label
        {
            Text = title,
            Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(55, 19),
            Cursor = Cursors.Hand
        };
        panel.Controls.Add(titleLabel);

        var descriptionLabel = new Label
        {
            Text = description,
            AutoSize = false,
            Size = new Size(520, 55),
            Location = new Point(56, 53),
            ForeColor = Color.FromArgb(104, 96, 119),
            Cursor = Cursors.Hand
        };
        panel.Controls.Add(descriptionLabel);

        // Clicks on the card background and on its labels check the radio, so the whole card
        // behaves as the selection target.
        var selectChoice = (object? _, EventArgs? _) => radio.Checked = true;
        panel.Click += (sender, e) => selectChoice(sender, e);
        titleLabel.Click += (sender, e) => selectChoice(sender, e);
        descriptionLabel.Click += (sender, e) => selectChoice(sender, e);
        return panel;
    }

    /// <summary>
    /// Adds one labelled row at a fixed height of 58 pixels, with the label in column 0 and the
    /// input in column 1. The server page calls it for rows 0 to 4.
    /// </summary>
    private static void AddField(
        TableLayoutPanel table,
        int row,
        string label,
        Control control)
    {
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        var labelControl = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            ForeColor = Color.FromArgb(55, 49, 67)
        };
        control.Anchor = AnchorStyles.Left;
        table.Controls.Add(labelControl, 0, row);
        table.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Shows a modal warning owned by the wizard. It is used both for validation messages and for
    /// exception text from the online and file steps.
    /// </summary>
    private void ShowValidation(string message)
    {
        MessageBox.Show(
            this,
            message,
            "Pelnoro",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Asks for confirmation, with No as the default button. Closing still passes through
    /// OnFormClosing, which cancels any online wait and cleans up a downloaded backup.
    /// </summary>
    private void CancelButtonClick(object? sender, EventArgs e)
    {
        var result = MessageBox.Show(
            this,
            "Vuoi davvero interrompere l'installazione?",
            "Annulla installazione",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (result == DialogResult.Yes)
            Close();
    }

    /// <summary>
    /// A page panel plus the header texts that ShowPage copies into the title and subtitle labels.
    /// </summary>
    private sealed record WizardPage(Panel Panel, string Title, string Subtitle);

    /// <summary>
    /// A panel that paints its background as a linear gradient between two colours.
    /// </summary>
    private sealed class GradientPanel : Panel
    {
        private Color startColor;
        private Color endColor;

        public GradientPanel(Color startColor, Color endColor)
        {
            this.startColor = startColor;
            this.endColor = endColor;
        }

        /// <summary>
        /// An angle of 90 degrees runs the gradient vertically, from startColor at the top to
        /// endColor at the bottom, across the whole client area.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using var brush = new LinearGradientBrush(
                ClientRectangle,
                startColor,
                endColor,
                90F);
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }

    /// <summary>
    /// Lets the user pick a client configuration file and accepts it only if it decodes. The
    /// details of the decoded connection are shown as confirmation.
    /// </summary>
    private void SelectClientConfigurationFile(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Seleziona la configurazione client Pelnoro",
            Filter = "Configurazione Pelnoro (*.pelnoroconfig)|*.pelnoroconfig|Tutti i file (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            var bytes = File.ReadAllBytes(dialog.FileName);
            var connection = ClientConfigurationPackage.Unprotect(bytes);
            // The raw file bytes are kept as base64, not the decoded connection. CompleteOperation
            // decodes them again for a client install.
            clientConfigurationPackage = Convert.ToBase64String(bytes);
            clientConfigurationInput.Text = dialog.FileName;
            clientConfigurationDetails.Text =
                $"Configurazione verificata\r\n\r\n" +
                $"Server: {connection.Server}\r\n" +
                $"Porta Firebird: {connection.Port}\r\n" +
                $"Database: {connection.Database}";
        }
        catch (Exception ex)
        {
            // On any failure, all three fields are cleared, so a previously accepted file does not
            // stay selected.
            clientConfigurationPackage = string.Empty;
            clientConfigurationInput.Clear();
            clientConfigurationDetails.Text = string.Empty;
            ShowValidation(ex.Message);
        }
    }

    /// <summary>
    /// Opens Explorer with the generated client configuration file selected. The path is quoted so
    /// spaces do not split the argument, and start failures are reported as a warning.
    /// </summary>
    private void OpenConfigurationFolder(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(completedConfigurationPath))
            return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{completedConfigurationPath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowValidation("Impossibile aprire la cartella: " + ex.Message);
        }
    }

    /// <summary>
    /// Closing is refused while an operation is running, meaning it has started and the completion
    /// page is not yet shown. This also covers the window's close box. Any close that is allowed
    /// cancels a pending online wait and removes a downloaded backup.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (operationStarted && pageIndex != pages.Count - 1)
            e.Cancel = true;
        if (!e.Cancel)
        {
            onlineOperationCancellation?.Cancel();
            TryDeletePendingMigrationBackup();
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Deletes the downloaded backup file and then tries to remove its folder. Directory.Delete
    /// with recursive set to false succeeds only on an empty folder. That failure, like any other
    /// error here, is swallowed so closing is never blocked.
    /// </summary>
    private void TryDeletePendingMigrationBackup()
    {
        if (migrationBackup is null || !File.Exists(migrationBackup.Path)) return;
        try
        {
            var fullPath = Path.GetFullPath(migrationBackup.Path);
            // The trailing separator stops a sibling folder such as PelnoroInstallerX from
            // matching the prefix. Paths outside this temp root are never deleted.
            var allowedRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PelnoroInstaller")) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase)) return;
            var directory = Path.GetDirectoryName(fullPath);
            File.Delete(fullPath);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                Directory.Delete(directory, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns a stable id kept in a text file under the local application data folder. A stored
    /// value is reused only if it parses as a GUID. Otherwise a new one in D format (hyphenated,
    /// 8-4-4-4-12 hex digits) is written. If reading or writing fails, a fresh id is returned
    /// without being saved.
    /// </summary>
    private static string LoadOrCreateInstallationId()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnoro");
        var file = Path.Combine(directory, "server-installation-id.txt");
        try
        {
            if (File.Exists(file))
            {
                var existing = File.ReadAllText(file).Trim();
                if (Guid.TryParse(existing, out _)) return existing;
            }

            Directory.CreateDirectory(directory);
            var value = Guid.NewGuid().ToString("D");
            File.WriteAllText(file, value);
            return value;
        }
        catch
        {
            // This fallback id is not persisted, so a later run may create a different one.
            return Guid.NewGuid().ToString("D");
        }
    }
}
