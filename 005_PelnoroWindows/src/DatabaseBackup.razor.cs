/*
 * Runs a backup of the Target database through DatabaseBackupService and shows the outcome on the
 * page. StartBackupAsync passes the service the RequestPasswordAsync callback, which the service
 * can await to get a SYSDBA password. That callback publishes a TaskCompletionSource in
 * passwordRequest, and the next render shows a password form. SubmitPassword, CancelPassword, the
 * end of StartBackupAsync and Dispose all settle that request through CompletePasswordRequest. The
 * lifetime token ties both the service call and the password wait to the component's life. On
 * render, a pending prompt takes precedence over the busy message, which takes precedence over the
 * last result.
 */
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Installazione;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;

namespace Pelnoro.Windows;

public class DatabaseBackup : ComponentBase, IDisposable
{
    /// <summary>
    /// Cancelled in Dispose, which stops a running backup call and any pending password wait.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private string password = string.Empty;
    private WindowsDatabaseBackupResult? result;
    /// <summary>
    /// Non-null only while a password prompt is pending. Its presence is what makes the form
    /// render.
    /// </summary>
    private TaskCompletionSource<string?>? passwordRequest;
    private bool busy;

    [Inject] private DatabaseBackupService BackupService { get; set; } = null!;
    [Parameter, EditorRequired] public FirebirdClientSettings Target { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "content-panel");
        builder.AddAttribute(2, "aria-labelledby", "database-backup-title");

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "page-heading");
        builder.AddMarkupContent(5, "<div><h1 id=\"database-backup-title\">Backup database</h1></div>");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "primary-button inline");
        builder.AddAttribute(9, "disabled", busy);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartBackupAsync));
        builder.AddContent(11, "Crea backup");
        builder.CloseElement();
        builder.CloseElement();

        if (passwordRequest != null)
        {
            builder.OpenElement(12, "form");
            builder.AddAttribute(13, "autocomplete", "off");
            builder.AddAttribute(14, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitPassword));
            builder.AddEventPreventDefaultAttribute(15, "onsubmit", true);
            builder.AddMarkupContent(16, "<p>Inserisci la password SYSDBA per creare il backup.</p>");
            builder.AddMarkupContent(17, "<label for=\"backup-sysdba-password\">Password SYSDBA</label>");
            builder.OpenElement(18, "input");
            builder.AddAttribute(19, "id", "backup-sysdba-password");
            builder.AddAttribute(20, "type", "password");
            builder.AddAttribute(21, "value", BindConverter.FormatValue(password));
            builder.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, value => password = value ?? string.Empty, password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "form-actions");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "submit");
            builder.AddAttribute(27, "class", "primary-button inline");
            builder.AddAttribute(28, "disabled", string.IsNullOrEmpty(password));
            builder.AddContent(29, "Continua");
            builder.CloseElement();
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "secondary-button inline");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPassword));
            builder.AddContent(34, "Annulla");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (busy)
        {
            builder.AddMarkupContent(35, "<p class=\"status-message\" role=\"status\">Backup in corso…</p>");
        }
        else if (result != null)
        {
            // A failure gets role "alert" so it is announced, while other outcomes use a polite
            // status message.
            bool failed = result.Status == WindowsDatabaseBackupStatus.Failed;
            builder.OpenElement(36, "p");
            builder.AddAttribute(37, "role", failed ? "alert" : "status");
            builder.AddAttribute(38, "class", failed ? "alert" : "status-message");
            builder.AddContent(39, result.Message);
            builder.CloseElement();
            if (result.Path != null)
            {
                builder.OpenElement(40, "p");
                builder.OpenElement(41, "code");
                builder.AddContent(42, result.Path);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private async Task StartBackupAsync()
    {
        // Disables the "Crea backup" button until the finally block runs, and clears the previous
        // outcome so a stale message isn't shown.
        busy = true;
        result = null;
        CancellationToken cancellationToken = lifetime.Token;
        try
        {
            result = await BackupService.StartAsync(Target, RequestPasswordAsync, cancellationToken);
        }
        catch (Exception exception)
        {
            // A failing service is reported on the page instead of escaping the click handler.
            result = new WindowsDatabaseBackupResult(WindowsDatabaseBackupStatus.Failed, exception.Message);
        }
        finally
        {
            // If the service ends while a prompt is still open, for example after a timeout or a
            // failure, this closes the form and releases anything still waiting on the request
            // with null.
            CompletePasswordRequest(null);
            busy = false;
        }
    }

    private async Task<string?> RequestPasswordAsync()
    {
        // RunContinuationsAsynchronously keeps the service's continuation from running inline
        // inside the click handler that calls TrySetResult.
        TaskCompletionSource<string?> request = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationToken cancellationToken = lifetime.Token;
        // The service may call this off the render dispatcher, so the state change is marshalled
        // through InvokeAsync. Checking the token there keeps a disposed component from showing a
        // new prompt.
        await InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            passwordRequest = request;
            StateHasChanged();
        });
        try
        {
            // The wait is capped at 4.5 minutes, and a timeout returns null, the same as
            // cancelling. Cancelling lifetime instead throws OperationCanceledException back to
            // the service.
            return await request.Task.WaitAsync(TimeSpan.FromMinutes(4.5), cancellationToken);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    private void SubmitPassword()
    {
        // An empty password is ignored, matching the disabled "Continua" button.
        if (!string.IsNullOrEmpty(password))
        {
            CompletePasswordRequest(password);
        }
    }

    private void CancelPassword()
    {
        CompletePasswordRequest(null);
    }

    /// <summary>
    /// Clears passwordRequest before completing it, so repeated calls find null and do nothing. The
    /// typed password is wiped on every completion, whether it was submitted or cancelled.
    /// </summary>
    private void CompletePasswordRequest(string? value)
    {
        TaskCompletionSource<string?>? request = passwordRequest;
        passwordRequest = null;
        password = string.Empty;
        request?.TrySetResult(value);
    }

    /// <summary>
    /// Cancels first so pending waits end with cancellation, then disposes the source, then clears
    /// any open prompt.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        lifetime.Dispose();
        CompletePasswordRequest(null);
    }
}
