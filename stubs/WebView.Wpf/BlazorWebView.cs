// STAND-IN: a plain replacement for the NuGet package Microsoft.AspNetCore.Components.WebView.Wpf,
// which no registry here serves. It keeps the package's assembly name, namespace and the members
// Pelnoro.Windows uses (BlazorWebView with HostPage, Services, RootComponents, WebView and
// BlazorWebViewInitializing; AddWpfBlazorWebView), and does the work itself over the served
// packages Microsoft.AspNetCore.Components.WebView (WebViewManager) and Microsoft.Web.WebView2.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>
/// A WPF control that hosts a WebView2 and renders Blazor root components in it.
/// </summary>
public class BlazorWebView : Control, IAsyncDisposable
{
    public static readonly DependencyProperty HostPageProperty = DependencyProperty.Register(
        nameof(HostPage), typeof(string), typeof(BlazorWebView),
        new PropertyMetadata(null, (d, _) => ((BlazorWebView)d).StartIfPossible()));

    public static readonly DependencyProperty ServicesProperty = DependencyProperty.Register(
        nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView),
        new PropertyMetadata(null, (d, _) => ((BlazorWebView)d).StartIfPossible()));

    private readonly WebView2 webView = new();
    private WebView2WebViewManager? manager;
    private bool loaded;
    private bool started;

    public BlazorWebView()
    {
        AddVisualChild(webView);
        Loaded += (_, _) =>
        {
            loaded = true;
            StartIfPossible();
        };
    }

    /// <summary>Path of the host page, relative to the application folder.</summary>
    public string? HostPage
    {
        get => (string?)GetValue(HostPageProperty);
        set => SetValue(HostPageProperty, value);
    }

    public IServiceProvider? Services
    {
        get => (IServiceProvider?)GetValue(ServicesProperty);
        set => SetValue(ServicesProperty, value);
    }

    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>Path the web view opens first.</summary>
    public string StartPath { get; set; } = "/";

    /// <summary>The WebView2 control inside; its CoreWebView2 is null until it has initialised.</summary>
    public WebView2 WebView => webView;

    /// <summary>Raised before the WebView2 environment is created, to choose its folders.</summary>
    public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => webView;

    protected override Size MeasureOverride(Size constraint)
    {
        webView.Measure(constraint);
        return webView.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        webView.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private async void StartIfPossible()
    {
        if (started || !loaded || HostPage is null || Services is null)
            return;

        started = true;

        var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage);
        var contentRoot = Path.GetDirectoryName(Path.GetFullPath(hostPage))!;
        var initializing = new BlazorWebViewInitializingEventArgs();
        BlazorWebViewInitializing?.Invoke(this, initializing);
        var environment = await CoreWebView2Environment.CreateAsync(
            initializing.BrowserExecutableFolder, initializing.UserDataFolder, initializing.EnvironmentOptions);
        await webView.EnsureCoreWebView2Async(environment);

        manager = new WebView2WebViewManager(
            webView.CoreWebView2,
            Services,
            new WpfDispatcher(Dispatcher),
            new PhysicalFileProvider(contentRoot),
            RootComponents.JSComponents,
            Path.GetRelativePath(contentRoot, hostPage));
        await manager.AttachAsync();
        foreach (var component in RootComponents)
        {
            await manager.AddRootComponentAsync(
                component.ComponentType,
                component.Selector,
                ParameterView.FromDictionary(component.Parameters ?? new Dictionary<string, object?>()));
        }
        manager.Navigate(StartPath);
    }

    public async ValueTask DisposeAsync()
    {
        if (manager is not null)
            await manager.DisposeAsync();
        webView.Dispose();
        GC.SuppressFinalize(this);
    }
}

public sealed class BlazorWebViewInitializingEventArgs : EventArgs
{
    public string? BrowserExecutableFolder { get; set; }
    public string? UserDataFolder { get; set; }
    public CoreWebView2EnvironmentOptions? EnvironmentOptions { get; set; }
}

/// <summary>A component rendered in the element matched by <see cref="Selector"/>.</summary>
public sealed class RootComponent
{
    public string Selector { get; set; } = default!;
    public Type ComponentType { get; set; } = default!;
    public IDictionary<string, object?>? Parameters { get; set; }
}

public sealed class RootComponentsCollection : System.Collections.ObjectModel.ObservableCollection<RootComponent>, IJSComponentConfiguration
{
    public JSComponentConfigurationStore JSComponents { get; } = new();
}
