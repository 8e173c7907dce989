// STAND-IN for Microsoft.AspNetCore.Components.WebView.Wpf (see BlazorWebView.cs): the bridge
// between the served WebViewManager and a WebView2, and the WPF dispatcher the renderer runs on.
using System.Diagnostics;
using System.IO;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

internal sealed class WebView2WebViewManager : WebViewManager
{
    /// <summary>The app's pages are served from this origin by WebResourceRequested, never fetched.</summary>
    private const string AppOrigin = "https://0.0.0.1/";

    private readonly CoreWebView2 coreWebView;

    public WebView2WebViewManager(
        CoreWebView2 coreWebView,
        IServiceProvider services,
        Dispatcher dispatcher,
        IFileProvider fileProvider,
        JSComponentConfigurationStore jsComponents,
        string hostPageRelativePath)
        : base(services, dispatcher, new Uri(AppOrigin), fileProvider, jsComponents, hostPageRelativePath)
    {
        this.coreWebView = coreWebView;
    }

    public async Task AttachAsync()
    {
        coreWebView.AddWebResourceRequestedFilter(AppOrigin + "*", CoreWebView2WebResourceContext.All);
        coreWebView.WebResourceRequested += OnWebResourceRequested;
        coreWebView.WebMessageReceived += (_, e) => MessageReceived(new Uri(e.Source), e.TryGetWebMessageAsString());
        coreWebView.NavigationStarting += (_, e) => e.Cancel = LeavesApp(e.Uri);
        coreWebView.NewWindowRequested += (_, e) => e.Handled = LeavesApp(e.Uri);
        // blazor.webview.js talks to the host through window.external.
        await coreWebView.AddScriptToExecuteOnDocumentCreatedAsync("""
            window.external = {
                sendMessage: message => window.chrome.webview.postMessage(message),
                receiveMessage: callback => window.chrome.webview.addEventListener('message', e => callback(e.data))
            };
            """);
    }

    protected override void NavigateCore(Uri absoluteUri) => coreWebView.Navigate(absoluteUri.AbsoluteUri);

    protected override void SendMessage(string message) => coreWebView.PostWebMessageAsString(message);

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var allowFallbackOnHostPage = e.ResourceContext == CoreWebView2WebResourceContext.Document;
        if (TryGetResponseContent(e.Request.Uri, allowFallbackOnHostPage, out var statusCode, out var statusMessage, out var content, out var headers))
        {
            var headerText = string.Join("\r\n", headers.Select(header => $"{header.Key}: {header.Value}"));
            e.Response = coreWebView.Environment.CreateWebResourceResponse(content, statusCode, statusMessage, headerText);
        }
    }

    /// <summary>
    /// Links outside the app open in the default browser; other schemes (a dropped file) are
    /// blocked, so the page is never replaced.
    /// </summary>
    private static bool LeavesApp(string uri)
    {
        // Unlike the package, this stub has no UrlLoading event on BlazorWebView for the app to
        // decide how links outside the app are handled. It always decides here: app and about:
        // addresses load, http, https and mailto links open through the shell, and everything else
        // is cancelled.
        if (uri.StartsWith(AppOrigin, StringComparison.OrdinalIgnoreCase) || uri.StartsWith("about:", StringComparison.Ordinal))
            return false;
        if (Uri.TryCreate(uri, UriKind.Absolute, out var target) && target.Scheme is "http" or "https" or "mailto")
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        return true;
    }
}

internal sealed class WpfDispatcher(System.Windows.Threading.Dispatcher dispatcher) : Dispatcher
{
    public override bool CheckAccess() => dispatcher.CheckAccess();

    public override Task InvokeAsync(Action workItem) =>
        CheckAccess() ? RunInline(workItem) : dispatcher.InvokeAsync(workItem).Task;

    public override Task InvokeAsync(Func<Task> workItem) =>
        CheckAccess() ? workItem() : dispatcher.InvokeAsync(workItem).Task.Unwrap();

    public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) =>
        CheckAccess() ? Task.FromResult(workItem()) : dispatcher.InvokeAsync(workItem).Task;

    public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) =>
        CheckAccess() ? workItem() : dispatcher.InvokeAsync(workItem).Task.Unwrap();

    private static Task RunInline(Action workItem)
    {
        workItem();
        return Task.CompletedTask;
    }
}
