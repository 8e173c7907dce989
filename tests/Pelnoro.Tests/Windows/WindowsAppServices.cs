using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelnoro.UI.Services;
using Pelnoro.Windows;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Tests.Windows;

internal static class WindowsAppServices
{
    /// <summary>
    /// WindowsApp's services as MainWindow registers them (minus the web view's own), with the
    /// given settings store; the update service keeps its files in <paramref name="folder"/>.
    /// </summary>
    public static BunitContext AddWindowsAppServices(this BunitContext context, WindowsSettingsStore store, string folder)
    {
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddPelnoroWindows();
        context.Services.AddSingleton(store);
        context.Services.AddSingleton(new AgendaFileDrop());
        context.Services.AddSingleton<IStampanteGriglia>(new WindowsStampanteGriglia(() => null!));
        // The update notice asks a closed port on this machine, never the portal the code names.
        context.Services.AddSingleton(new WindowsUpdateService(new Uri("http://127.0.0.1:9/"), folder));
        return context;
    }
}
