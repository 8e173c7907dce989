using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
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
using Pelnoro.Windows.Data;
using Pelnoro.Windows.Services;

namespace Pelnoro.Windows;

/// <summary>
/// The services of the desktop app. MainWindow adds those tied to the window and its web view.
/// </summary>
public static class WindowsServiceRegistration
{
    public static IServiceCollection AddPelnoroWindows(this IServiceCollection services)
    {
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

        return services;
    }
}
