/*
 * Runs the multi-factor page. On load it keeps the user here only while the session needs MFA
 * setup or verification, and otherwise redirects. Confirming setup returns recovery codes, which
 * stay on screen until CompleteSetup acknowledges them. Verification accepts an authenticator code
 * or, after toggling, a recovery code. Each action sets busy, clears errorMessage, calls the
 * session service and on failure shows its LastError or a default message. Every redirect goes
 * through Destination, which accepts returnUrl only as a local path.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Pelnoro.UI.Layout;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

[Layout(typeof(AuthLayout))]
[Route("/mfa")]
public partial class Mfa : ComponentBase
{
    [Inject] private IJSRuntime JavaScript { get; set; } = null!;
    [Inject] private IAuthenticationUiSession AuthState { get; set; } = null!;
    [Inject] private IPelnoroUiNavigation Navigation { get; set; } = null!;
    [SupplyParameterFromQuery(Name = "returnUrl")] public string? ReturnUrl { get; set; }

    private string code = string.Empty;
    private string? errorMessage;
    private string? copyMessage;
    private System.Collections.Generic.IReadOnlyList<string>? recoveryCodes;
    private bool usingRecoveryCode;
    private bool busy;

    protected override void OnInitialized()
    {
        recoveryCodes = AuthState.RecoveryCodes;
        if (AuthState.RequiresMfaSetup || AuthState.RequiresMfaVerification)
        {
            return;
        }

        // A signed-out user goes to login carrying the return destination, and a signed-in user
        // with nothing pending goes straight to it.
        Navigation.NavigateTo(
            AuthState.CurrentUser is null ? WithReturnUrl("/login") : Destination(),
            forceLoad: false,
            replace: true);
    }

    private async Task ConfirmSetupAsync()
    {
        busy = true;
        errorMessage = null;
        var setupRecoveryCodes = await AuthState.ConfirmMfaSetupAsync(code);
        // A non-null list means success, and the page stays to display the codes instead of
        // navigating.
        if (setupRecoveryCodes is not null)
        {
            recoveryCodes = setupRecoveryCodes;
            code = string.Empty;
            busy = false;
            return;
        }

        errorMessage = AuthState.LastError ?? "Codice non valido.";
        busy = false;
    }

    private async Task VerifyAsync()
    {
        busy = true;
        errorMessage = null;
        var ok = usingRecoveryCode
            ? await AuthState.BeginMfaRecoveryAsync(code)
            : await AuthState.VerifyMfaAsync(code);
        if (ok)
        {
            // A successful recovery code leaves the user on the page with the field cleared and
            // the authenticator form restored, while an authenticator code navigates away.
            if (usingRecoveryCode)
            {
                usingRecoveryCode = false;
                code = string.Empty;
                busy = false;
            }
            else
            {
                Navigation.NavigateTo(Destination(), forceLoad: false, replace: true);
            }

            return;
        }

        errorMessage = AuthState.LastError ?? "Codice non valido.";
        busy = false;
    }

    private void ToggleRecoveryCode()
    {
        usingRecoveryCode = !usingRecoveryCode;
        code = string.Empty;
        errorMessage = null;
    }

    private async Task CopyRecoveryCodesAsync()
    {
        if (recoveryCodes is null) return;
        try
        {
            var text = string.Join(System.Environment.NewLine, recoveryCodes);
            await JavaScript.InvokeVoidAsync("navigator.clipboard.writeText", text);
            copyMessage = "Codici copiati.";
        }
        catch (JSException)
        {
            // A clipboard failure in the browser surfaces as JSException and becomes a hint to
            // copy by hand.
            copyMessage = "Copia automatica non disponibile: seleziona e copia i codici.";
        }
    }

    private void CompleteSetup()
    {
        recoveryCodes = null;
        AuthState.CompleteMfaSetupAcknowledgement();
        Navigation.NavigateTo(Destination(), forceLoad: false, replace: true);
    }

    private string Destination() => string.IsNullOrWhiteSpace(ReturnUrl) ||
                                    !ReturnUrl.StartsWith("/", System.StringComparison.Ordinal) ||
                                    ReturnUrl.StartsWith("//", System.StringComparison.Ordinal) ||
                                    ReturnUrl.StartsWith("/\\", System.StringComparison.Ordinal)
        ? "/"
        : ReturnUrl!;

    /// <summary>
    /// returnUrl "/a b" yields "/login?returnUrl=%2Fa%20b"; with no usable returnUrl the bare path
    /// is returned.
    /// </summary>
    private string WithReturnUrl(string path) =>
        Destination() == "/" ? path : path + "?returnUrl=" + System.Uri.EscapeDataString(Destination());
}
