// STAND-IN for Microsoft.AspNetCore.Components.WebView.Wpf (see BlazorWebView.cs).
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the Blazor web view services (NavigationManager, IJSRuntime, ...).</summary>
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
