using System;
using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Pelnoro.Application.Agenda;
using Pelnoro.Application.Anagrafiche;
using Pelnoro.Application.Amministrazione;
using Pelnoro.Application.Auth;
using Pelnoro.Application.Data;
using Pelnoro.Application.Fascicoli;
using Pelnoro.Application.Pratiche;
using Pelnoro.Application.Preferenze;
using Pelnoro.Application.Ricorsi;
using Pelnoro.Shared.Auth;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;
using Pelnoro.Windows.Data;
using Microsoft.Web.WebView2.Core;

namespace Pelnoro.Windows;

public partial class MainWindow : Window
{
    private readonly ServiceProvider serviceProvider;
    private readonly AgendaFileDrop agendaFileDrop = new();
    private readonly WindowPlacementStore windowPlacementStore = new();

    public MainWindow()
    {
        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddAuthorizationCore();
        services.AddLogging();
        services.AddSingleton<WindowsSettingsStore>();
        services.AddSingleton<WindowsUpdateService>();
        services.AddSingleton<FirebirdConnectionDiagnostic>();
        services.AddSingleton<DatabaseImportService>();
        services.AddSingleton<DatabaseBackupService>();
        services.AddSingleton<WindowsFirebirdConnectionFactory>();
        // Interfaces are forwarded to the concrete singleton so both resolve to one shared
        // instance; the same pattern is used below.
        services.AddSingleton<IFirebirdConnectionFactory>(
            provider => provider.GetRequiredService<WindowsFirebirdConnectionFactory>());
        services.AddSingleton<PasswordHasher>();
        services.AddSingleton<TokenHasher>();
        services.AddSingleton<AuthRepository>();
        services.AddSingleton<DesktopAuthenticationService>();
        services.AddSingleton<WindowsRememberedSessionStore>();
        services.AddSingleton<PreferenzeUtenteRepository>();
        services.AddSingleton<WindowsDomainFirebirdConnectionFactory>();
        services.AddSingleton<IDomainFirebirdConnectionFactory>(
            provider => provider.GetRequiredService<WindowsDomainFirebirdConnectionFactory>());
        services.AddSingleton<DebitoreRepository>();
        services.AddSingleton<PosizioneRepository>();
        services.AddSingleton<AgendaService>();
        services.AddSingleton<IAgendaUiService, WindowsAgendaUiService>();
        // The same instance the drag handlers read, so a Handler assigned through DI is seen by
        // the window. The container does not dispose instances passed in directly.
        services.AddSingleton(agendaFileDrop);
        // The lambda is needed because PelnoroWebView is still null here (InitializeComponent has
        // not run) and CoreWebView2 only exists once the web view has initialised, so it is read
        // at print time.
        services.AddSingleton<IStampanteGriglia>(_ =>
            new WindowsStampanteGriglia(() => PelnoroWebView.WebView.CoreWebView2));
        services.AddSingleton<FascicoloRepository>();
        services.AddSingleton<PraticaService>();
        services.AddSingleton<PraticaRepository>();
        services.AddSingleton<PraticheExcelExportService>();
        services.AddSingleton<RicorsoRepository>();
        services.AddSingleton<WindowsAnagraficheUiService>();
        services.AddSingleton<IAnagraficheUiService>(
            provider => provider.GetRequiredService<WindowsAnagraficheUiService>());
        services.AddSingleton<IPosizioniUiService>(
            provider => provider.GetRequiredService<WindowsAnagraficheUiService>());
        services.AddSingleton<WindowsPraticheUiService>();
        services.AddSingleton<IPraticheUiService>(
            provider => provider.GetRequiredService<WindowsPraticheUiService>());
        services.AddSingleton<WindowsFascicoliUiService>();
        services.AddSingleton<IFascicoliUiService>(
            provider => provider.GetRequiredService<WindowsFascicoliUiService>());
        services.AddSingleton<WindowsRicorsiUiService>();
        services.AddSingleton<IRicorsiUiService>(
            provider => provider.GetRequiredService<WindowsRicorsiUiService>());
        services.AddSingleton<WindowsPreferenzeUiService>();
        services.AddSingleton<IPreferenzeUiService>(
            provider => provider.GetRequiredService<WindowsPreferenzeUiService>());
        services.AddScoped<ThemeService>();
        services.AddSingleton<WindowsUiNavigation>();
        services.AddSingleton<IPelnoroUiNavigation>(
            provider => provider.GetRequiredService<WindowsUiNavigation>());
        services.AddSingleton<UtenteAmministrazioneRepository>();
        services.AddSingleton<UtenteAmministrazioneService>();
        services.AddSingleton<WindowsAdministrationUiService>();
        services.AddSingleton<IAdministrationUiService>(
            provider => provider.GetRequiredService<WindowsAdministrationUiService>());
        services.AddSingleton<WindowsDemoModeUiService>();
        services.AddSingleton<IDemoModeUiService>(
            provider => provider.GetRequiredService<WindowsDemoModeUiService>());
        services.AddSingleton<DesktopAuthSession>();
        services.AddSingleton<IPelnoroUiSession>(
            provider => provider.GetRequiredService<DesktopAuthSession>());
        services.AddSingleton<IAuthenticationUiSession>(
            provider => provider.GetRequiredService<DesktopAuthSession>());
        services.AddSingleton<IPelnoroUiHostInfo, WindowsUiHostInfo>();
        services.AddSingleton<AuthenticationStateProvider>(
            provider => provider.GetRequiredService<DesktopAuthSession>());

        serviceProvider = services.BuildServiceProvider();
        // Must run before InitializeComponent: the BlazorWebView's Services property is bound to
        // the "services" resource, so the provider has to exist when the XAML builds the view.
        Resources.Add("services", serviceProvider);
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists here but the window is not yet shown, so restoring avoids a
        // visible jump.
        windowPlacementStore.Restore(this);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // base.OnClosing runs the Closing handlers, which may cancel; placement is saved only when
        // the window really closes.
        if (!e.Cancel)
            windowPlacementStore.Save(this);
    }

    private void OnAgendaDragOver(object sender, DragEventArgs e)
    {
        // Non-file drags are left unhandled and pass through to the web view.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop, false))
            return;

        e.Effects = agendaFileDrop.Handler is null
            ? DragDropEffects.None
            : e.AllowedEffects & DragDropEffects.Copy;
        // Marked handled in the preview phase so the bubbling drag events are not raised for the
        // elements inside.
        e.Handled = true;
    }

    private async void OnAgendaDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop, false))
            return;

        // Read once so the null check and the call use the same handler.
        var handler = agendaFileDrop.Handler;
        e.Handled = true;
        e.Effects = handler is null ? DragDropEffects.None : e.AllowedEffects & DragDropEffects.Copy;
        // Also returns when the source does not allow Copy.
        if (handler is null || e.Effects != DragDropEffects.Copy)
            return;

        if (e.Data.GetData(DataFormats.FileDrop, false) is string[] paths)
            await handler(paths);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposes the singletons the container created, after the window has closed.
        serviceProvider.Dispose();
        base.OnClosed(e);
    }
}
