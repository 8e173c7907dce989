using System.IO;
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Installazione;
using Pelnoro.Windows.Services;

namespace Pelnoro.Windows;

/// <summary>
/// Announces a newer Pelnoro release from the portal's manifest and lets the user start the
/// update. Renders nothing while the app is up to date or the portal cannot be reached.
/// </summary>
public class WindowsUpdateNotice : ComponentBase, IDisposable
{
    /// <summary>
    /// Cancelled on dispose; ends a pending manifest check or download.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private WindowsRelease? release;
    private string? error;
    private bool busy;

    [Inject] private WindowsUpdateService UpdateService { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        release = await UpdateService.FindNewerReleaseAsync(lifetime.Token);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (release is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert update-notice");
        builder.AddAttribute(2, "role", "status");
        builder.OpenElement(3, "span");
        builder.AddContent(4, $"È disponibile Pelnoro {release.Version}.");
        builder.CloseElement();
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "primary-button inline");
        builder.AddAttribute(8, "disabled", busy);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartUpdateAsync));
        builder.AddContent(10, busy ? "Download in corso…" : "Aggiorna ora");
        builder.CloseElement();
        if (error is not null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "message error-message");
            builder.AddContent(13, error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task StartUpdateAsync()
    {
        if (release is null || busy)
            return;

        busy = true;
        error = null;
        try
        {
            var installerPath = await UpdateService.DownloadAsync(release, lifetime.Token);
            UpdateService.StartUpdate(installerPath);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
        }
        catch (Exception)
        {
            error = "Impossibile scaricare o avviare l'aggiornamento. Riprova più tardi.";
        }
        finally
        {
            busy = false;
        }
    }

    public void Dispose()
    {
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
