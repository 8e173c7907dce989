/*
 * Runs an admin page for user accounts: it searches users, creates and edits them, activates or
 * deactivates them, resets passwords and MFA, unlocks accounts, and switches demo mode with a
 * six-digit code. Search results come from ApiClient.SearchAsync into users, and each action that
 * changes an account calls the service, puts any failure into pageError or editorError, then
 * reloads through LoadAsync. The nullable statusUser, passwordUser and mfaUser fields hold the
 * target of a pending confirmation, and matching busy flags stop it from being cleared while its
 * request runs. Create and password reset return a temporary password, which stays in fields until
 * it is closed or the component is disposed. The demo code input listens for ten seconds, under a
 * background timer that StopDemoCodeListening cancels.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Pelnoro.Shared.Amministrazione;
using Pelnoro.UI.Components.Shared;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Pages;

[Authorize(Roles = "ADMIN")]
[Route("/amministrazione")]
public partial class Amministrazione : ComponentBase, IDisposable
{
    [Inject] private IPelnoroUiNavigation Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JavaScript { get; set; } = null!;
    [Inject] private IPelnoroUiSession AuthState { get; set; } = null!;
    /// <summary>
    /// CanToggle decides the default demo flag for new users and whether an edit to one's own
    /// account also updates the session's demo flag.
    /// </summary>
    [Inject] private IDemoModeUiService DemoModeApiClient { get; set; } = null!;
    [Inject] private IAdministrationUiService ApiClient { get; set; } = null!;

    /// <summary>
    /// Each successful load replaces the list as a whole, and a failed load leaves the previous
    /// rows in place next to pageError.
    /// </summary>
    private IReadOnlyList<UtenteAmministrazioneDto> users = [];
    /// <summary>
    /// Debounces typing in the search box: each change cancels the delay started by the previous
    /// change.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    private SalvaUtenteAmministrazioneRequest editModel = NewEditModel(false);
    private UtenteAmministrazioneDto? editingUser;
    private UtenteAmministrazioneDto? statusUser;
    private UtenteAmministrazioneDto? passwordUser;
    private UtenteAmministrazioneDto? mfaUser;
    private string search = string.Empty;
    private string roleFilter = string.Empty;
    private string? pageError;
    private string? editorError;
    private string? temporaryPassword;
    private string? temporaryPasswordUserName;
    private string? copyMessage;
    private bool includeInactive;
    private bool loading;
    /// <summary>
    /// Counter raised by every LoadAsync call, used to tell whether a finishing load is still the
    /// newest one.
    /// </summary>
    private int loadGeneration;
    private bool editorOpen;
    private bool saving;
    private bool changingStatus;
    private bool resettingPassword;
    private bool resettingMfa;
    /// <summary>
    /// Holds the Oid of the user being unlocked, and a non-null value counts as busy in
    /// operationBusy.
    /// </summary>
    private int? unlockingUserOid;
    private ElementReference demoCodeInput;
    private string? demoModeResultMessage;
    private string demoCode = string.Empty;
    private bool togglingDemoMode;
    private bool demoCodeListening;
    /// <summary>
    /// Cancels the ten-second timer that disarms the demo code input.
    /// </summary>
    private CancellationTokenSource? demoCodeListeningCancellation;

    /// <summary>
    /// True while any of the four row operations is running; saving and togglingDemoMode are not
    /// part of it.
    /// </summary>
    private bool operationBusy =>
        changingStatus || resettingPassword || resettingMfa || unlockingUserOid.HasValue;

    private bool IsEditingCurrentUser =>
        editingUser is not null && IsCurrentUser(editingUser);

    /// <summary>
    /// The wording follows the current Attivo value: an active user gets the deactivation warning,
    /// an inactive one gets the reactivation text.
    /// </summary>
    private string StatusMessage => statusUser is null
        ? string.Empty
        : statusUser.Attivo
            ? $"L'utente “{DisplayName(statusUser)}” non potrà più accedere a Pelnoro e le sue sessioni verranno revocate."
            : $"L'utente “{DisplayName(statusUser)}” potrà nuovamente accedere a Pelnoro.";

    private string PasswordResetMessage => passwordUser is null
        ? string.Empty
        : $"Verrà generata una nuova password temporanea per “{DisplayName(passwordUser)}”. Le sessioni attive saranno revocate.";

    private string MfaResetMessage => mfaUser is null
        ? string.Empty
        : $"La MFA di “{DisplayName(mfaUser)}” verrà azzerata. Le sessioni attive saranno revocate e al prossimo accesso dovrà configurare nuovamente l'app.";

    protected override Task OnInitializedAsync()
    {
        // In demo mode nothing is loaded at start, so users stays empty until a handler calls
        // LoadAsync.
        return AuthState.IsDemoMode ? Task.CompletedTask : LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Only the latest load applies its response and clears the loading flag, so a slower
        // search for older text can't overwrite the rows of a newer one.
        var generation = ++loadGeneration;
        loading = true;
        pageError = null;

        try
        {
            // The search returns at most 100 rows.
            var response = await ApiClient.SearchAsync(search, roleFilter, includeInactive, 100);
            if (generation != loadGeneration) return;
            if (response.Success && response.Value is not null)
            {
                users = response.Value;
            }
            else
            {
                pageError = response.ErrorMessage;
            }
        }
        finally
        {
            if (generation == loadGeneration) loading = false;
        }
    }

    private async Task SearchChangedAsync(ChangeEventArgs args)
    {
        search = args.Value?.ToString() ?? string.Empty;
        // The old source is cancelled before it is disposed, so its pending delay ends with
        // OperationCanceledException, which the catch below swallows.
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        searchCancellation = new CancellationTokenSource();
        var cancellationToken = searchCancellation.Token;

        try
        {
            // Waits 250 ms before loading, so typing "abc" quickly leads to a single load for
            // "abc". Cancelling only stops the delay; loads that have already started are sorted
            // out by the generation check in LoadAsync.
            await Task.Delay(250, cancellationToken);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RoleChangedAsync(ChangeEventArgs args)
    {
        roleFilter = args.Value?.ToString() ?? string.Empty;
        await LoadAsync();
    }

    private async Task IncludeInactiveChangedAsync(ChangeEventArgs args)
    {
        // Only a boxed boolean true turns the flag on; null or any non-boolean value leaves it
        // off.
        includeInactive = args.Value is true;
        await LoadAsync();
    }

    private void OpenCreate()
    {
        editingUser = null;
        // A new user starts in demo mode only when the current session may toggle demo mode.
        editModel = NewEditModel(DemoModeApiClient.CanToggle);
        editorError = null;
        editorOpen = true;
    }

    private void OpenEdit(UtenteAmministrazioneDto user)
    {
        editingUser = user;
        // A blank role becomes OPERATIVO, and Versione is copied so the update carries the version
        // read when the row was loaded.
        editModel = new SalvaUtenteAmministrazioneRequest
        {
            NomeUtente = user.NomeUtente,
            Nome = user.Nome,
            Cognome = user.Cognome,
            Alias = user.Alias,
            Email = user.Email,
            Ruolo = string.IsNullOrWhiteSpace(user.Ruolo) ? "OPERATIVO" : user.Ruolo,
            ModalitaDemo = user.ModalitaDemo,
            Versione = user.Versione
        };
        editorError = null;
        editorOpen = true;
    }

    private void CloseEditor()
    {
        // Closing does nothing while a save is running, so editingUser is still set when that
        // save's result arrives.
        if (saving)
        {
            return;
        }

        editorOpen = false;
        editingUser = null;
        editorError = null;
    }

    private async Task SaveAsync()
    {
        // Validation runs before any request, and when it fails the editor stays open with the
        // message.
        editorError = ValidateEditor();
        if (editorError is not null)
        {
            return;
        }

        saving = true;
        try
        {
            if (editingUser is null)
            {
                var create = await ApiClient.CreateAsync(editModel);
                if (!create.Success || create.Value is null)
                {
                    editorError = create.ErrorMessage;
                    return;
                }

                editorOpen = false;
                // A successful create closes the editor and shows the temporary password returned
                // for the new user.
                ShowTemporaryPassword(create.Value);
            }
            else
            {
                var update = await ApiClient.UpdateAsync(editingUser.Oid, editModel);
                if (!update.Success || update.Value is null)
                {
                    editorError = update.ErrorMessage;
                    return;
                }

                editorOpen = false;
                // When admins change the demo flag on their own account, the session flag is
                // updated and the method returns before LoadAsync.
                if (DemoModeApiClient.CanToggle
                    && IsCurrentUser(editingUser)
                    && AuthState.IsDemoMode != update.Value.ModalitaDemo)
                {
                    AuthState.SetDemoMode(update.Value.ModalitaDemo);
                    demoModeResultMessage = update.Value.ModalitaDemo ? "DEMO ON" : "DEMO OFF";
                    editingUser = null;
                    return;
                }
            }

            editingUser = null;
            await LoadAsync();
        }
        finally
        {
            saving = false;
        }
    }

    private string? ValidateEditor()
    {
        // A username is required, and a non-empty email only needs to contain '@', so "x@" passes.
        if (string.IsNullOrWhiteSpace(editModel.NomeUtente))
        {
            return "Il nome utente è obbligatorio.";
        }

        if (!string.IsNullOrWhiteSpace(editModel.Email)
            && !editModel.Email.Contains("@", StringComparison.Ordinal))
        {
            return "L'indirizzo email non è valido.";
        }

        return null;
    }

    private void AskStatusChange(UtenteAmministrazioneDto user)
    {
        statusUser = user;
        pageError = null;
    }

    private void CloseStatusDialog()
    {
        if (!changingStatus)
        {
            statusUser = null;
        }
    }

    private async Task ApplyStatusChangeAsync()
    {
        if (statusUser is null)
        {
            return;
        }

        changingStatus = true;
        pageError = null;

        try
        {
            // Sends the opposite of the current Attivo value together with the version read for
            // that row.
            var response = await ApiClient.SetActiveAsync(statusUser.Oid, new AggiornaStatoUtenteRequest
            {
                Attivo = !statusUser.Attivo,
                Versione = statusUser.Versione
            });

            // Cleared before the result is checked, so the pending confirmation ends on success
            // and on failure alike.
            statusUser = null;
            if (!response.Success)
            {
                pageError = response.ErrorMessage;
                return;
            }

            await LoadAsync();
        }
        finally
        {
            changingStatus = false;
        }
    }

    private void AskPasswordReset(UtenteAmministrazioneDto user)
    {
        passwordUser = user;
        pageError = null;
    }

    private void ClosePasswordDialog()
    {
        if (!resettingPassword)
        {
            passwordUser = null;
        }
    }

    private async Task ApplyPasswordResetAsync()
    {
        if (passwordUser is null)
        {
            return;
        }

        resettingPassword = true;
        pageError = null;

        try
        {
            var response = await ApiClient.ResetPasswordAsync(passwordUser.Oid,
                new OperazioneUtenteRequest { Versione = passwordUser.Versione });

            // Cleared before the result is checked, so the pending confirmation ends whether the
            // reset worked or not.
            passwordUser = null;
            if (!response.Success || response.Value is null)
            {
                pageError = response.ErrorMessage;
                return;
            }

            // The password is stored before the reload, so a failed reload only sets pageError and
            // the password stays available.
            ShowTemporaryPassword(response.Value);
            await LoadAsync();
        }
        finally
        {
            resettingPassword = false;
        }
    }

    private void AskMfaReset(UtenteAmministrazioneDto user)
    {
        mfaUser = user;
        pageError = null;
    }

    private void CloseMfaDialog()
    {
        if (!resettingMfa)
        {
            mfaUser = null;
        }
    }

    private async Task ApplyMfaResetAsync()
    {
        if (mfaUser is null)
        {
            return;
        }

        resettingMfa = true;
        pageError = null;

        try
        {
            var response = await ApiClient.ResetMfaAsync(mfaUser.Oid,
                new OperazioneUtenteRequest { Versione = mfaUser.Versione });

            // Cleared before the result is checked, in the same way as the status and password
            // flows.
            mfaUser = null;
            if (!response.Success)
            {
                pageError = response.ErrorMessage;
                return;
            }

            await LoadAsync();
        }
        finally
        {
            resettingMfa = false;
        }
    }

    private async Task UnlockAsync(UtenteAmministrazioneDto user)
    {
        // Set before the request so operationBusy turns true and the affected row is known while
        // the call runs.
        unlockingUserOid = user.Oid;
        pageError = null;

        try
        {
            var response = await ApiClient.UnlockAsync(user.Oid,
                new OperazioneUtenteRequest { Versione = user.Versione });

            if (!response.Success)
            {
                pageError = response.ErrorMessage;
                return;
            }

            await LoadAsync();
        }
        finally
        {
            unlockingUserOid = null;
        }
    }

    private void ShowTemporaryPassword(PasswordTemporaneaUtenteResponse response)
    {
        // The password stays in this field until CloseTemporaryPassword or Dispose clears it.
        temporaryPassword = response.PasswordTemporanea;
        temporaryPasswordUserName = DisplayName(response.Utente);
        copyMessage = null;
    }

    private async Task CopyTemporaryPasswordAsync()
    {
        if (string.IsNullOrWhiteSpace(temporaryPassword))
        {
            return;
        }

        try
        {
            // Calls the browser Clipboard API's writeText. A JSException from the browser side is
            // turned into a fallback message instead of being raised.
            await JavaScript.InvokeVoidAsync(
                "navigator.clipboard.writeText",
                temporaryPassword);

            copyMessage = "Password copiata.";
        }
        catch (JSException)
        {
            copyMessage = "Copia automatica non disponibile: seleziona e copia la password.";
        }
    }

    private void CloseTemporaryPassword()
    {
        temporaryPassword = null;
        temporaryPasswordUserName = null;
        copyMessage = null;
    }

    /// <summary>
    /// With no current user the left side is null, and the comparison is false for every row.
    /// </summary>
    private bool IsCurrentUser(UtenteAmministrazioneDto user) =>
        AuthState.CurrentUser?.Oid == user.Oid;

    /// <summary>
    /// BloccatoFinoAl is compared with DateTime.UtcNow, so a lock time that has passed counts as
    /// unlocked, and the value has to be in UTC for the check to hold.
    /// </summary>
    private static bool IsLocked(UtenteAmministrazioneDto user) =>
        user.BloccatoFinoAl > DateTime.UtcNow;

    /// <summary>
    /// Alias comes first, then "Nome Cognome" trimmed, then NomeUtente. With only Nome set, the
    /// trailing space is trimmed away, and with both parts blank the username is used.
    /// </summary>
    private static string DisplayName(UtenteAmministrazioneDto user)
    {
        if (!string.IsNullOrWhiteSpace(user.Alias))
        {
            return user.Alias;
        }

        var fullName = $"{user.Nome} {user.Cognome}".Trim();
        return string.IsNullOrWhiteSpace(fullName) ? user.NomeUtente : fullName;
    }

    /// <summary>
    /// Any role outside the three known codes, the empty string included, shows as "Nessun ruolo".
    /// </summary>
    private static string RoleLabel(string role) => role switch
    {
        "ADMIN" => "Amministratore",
        "OPERATIVO" => "Utente operativo",
        "SOLA_LETTURA" => "Utente sola lettura",
        _ => "Nessun ruolo"
    };

    /// <summary>
    /// Deactivation takes precedence over a lock, so a deactivated user who is also locked shows as
    /// "Disattivato".
    /// </summary>
    private static string StatusLabel(UtenteAmministrazioneDto user)
    {
        if (!user.Attivo)
        {
            return "Disattivato";
        }

        return IsLocked(user) ? "Bloccato" : "Attivo";
    }

    /// <summary>
    /// Uses the same precedence as StatusLabel, so the class always matches the label.
    /// </summary>
    private static string StatusClass(UtenteAmministrazioneDto user)
    {
        if (!user.Attivo)
        {
            return "inactive";
        }

        return IsLocked(user) ? "locked" : "active";
    }

    private static string FormatLastAccess(DateTime? value)
    {
        if (value is null)
        {
            return "Mai";
        }

        // Converts to the local time zone of the process running the component and uses a 24-hour
        // day/month/year format.
        return value.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    }

    private static SalvaUtenteAmministrazioneRequest NewEditModel(bool demoMode) => new()
    {
        Ruolo = "OPERATIVO",
        ModalitaDemo = demoMode
    };

    /// <summary>
    /// Any earlier listening session is stopped first, so its timer can't disarm this new one. The
    /// ten-second timer then starts without being awaited.
    /// </summary>
    private async Task ArmDemoCodeAsync()
    {
        StopDemoCodeListening();
        demoCode = string.Empty;
        pageError = null;

        demoCodeListening = true;
        demoCodeListeningCancellation = new CancellationTokenSource();
        _ = DisarmDemoCodeAfterTimeoutAsync(demoCodeListeningCancellation.Token);

        // Yields before focusing, which gives the component a chance to render after the listening
        // state changes.
        await Task.Yield();
        await demoCodeInput.FocusAsync();
    }

    private async Task DemoCodeChangedAsync(ChangeEventArgs args)
    {
        if (!demoCodeListening)
        {
            return;
        }

        // Keeps only ASCII digits and at most six of them, so "12a34-567" becomes "123456".
        demoCode = new string(
            (args.Value?.ToString() ?? string.Empty)
                .Where(char.IsAsciiDigit)
                .Take(6)
                .ToArray());

        // A request is sent only once there are exactly six digits and no toggle is already
        // running.
        if (demoCode.Length != 6 || togglingDemoMode)
        {
            return;
        }

        // Copied first because StopDemoCodeListening empties demoCode.
        var completeCode = demoCode;
        StopDemoCodeListening();
        togglingDemoMode = true;

        try
        {
            var response = await DemoModeApiClient.ToggleAsync(completeCode);
            if (!response.Success || response.Value is null)
            {
                pageError = response.ErrorMessage;
                return;
            }

            AuthState.SetDemoMode(response.Value.Attiva);
            demoModeResultMessage = response.Value.Attiva ? "DEMO ON" : "DEMO OFF";
        }
        finally
        {
            togglingDemoMode = false;
        }
    }

    private async Task DisarmDemoCodeAfterTimeoutAsync(CancellationToken cancellationToken)
    {
        try
        {
            // If no cancel arrives within ten seconds, the input is disarmed and its state
            // cleared.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            demoCode = string.Empty;
            demoCodeListening = false;
            demoCodeListeningCancellation?.Dispose();
            demoCodeListeningCancellation = null;
            // The timer's continuation can run outside the renderer's context, so the re-render is
            // sent through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void StopDemoCodeListening()
    {
        // Cancelling stops a pending timer, so it can't later clear a session that has been armed
        // again.
        demoCodeListeningCancellation?.Cancel();
        demoCodeListeningCancellation?.Dispose();
        demoCodeListeningCancellation = null;
        demoCodeListening = false;
        demoCode = string.Empty;
    }

    private void ReloadAfterDemoModeChange()
    {
        // Navigates to the current page again, so the page starts over with the session's updated
        // demo mode.
        Navigation.Reload();
    }

    public void Dispose()
    {
        // Stops the search debounce and the demo timer, and drops the temporary password held in
        // memory.
        searchCancellation?.Cancel();
        searchCancellation?.Dispose();
        StopDemoCodeListening();
        temporaryPassword = null;
    }
}
