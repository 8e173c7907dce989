/*
 * Code-behind for a page that either creates a new ricorso or shows an existing one, identified by
 * Oid. When Oid is zero or less it prepares a blank creation form, optionally preselecting a
 * fascicolo from the query string; otherwise it loads the record through the injected service.
 * Creation either attaches to the selected fascicolo or, when none is selected, sends a new
 * fascicolo request that must pass local validation first. A navigation guard registered at
 * initialization asks the user to confirm before leaving while edits are unsaved. It suspends the
 * navigation on a TaskCompletionSource until a dialog button resolves it, and Dispose removes the
 * guard.
 */
using Pelnoro.Shared.Fascicoli;
using Pelnoro.Shared.Ricorsi;
using Pelnoro.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace Pelnoro.UI.Pages;

[Authorize]
[Route("/ricorsi/nuovo")]
[Route("/ricorsi/{Oid:int}")]
public partial class RicorsoDettaglio : ComponentBase, IDisposable
{
    [Inject]
    private IPelnoroUiSession AuthState { get; set; } = default!;

    [Inject]
    private IPelnoroUiNavigation Navigation { get; set; } = default!;

    [Inject]
    private IRicorsiUiService ApiClient { get; set; } = default!;

    [Parameter]
    public int Oid { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "fascicoloOid")]
    public int FascicoloOid { get; set; }

    private RicorsoDettaglioDto? detail;
    private int selectedFascicoloOid;
    private bool allowFascicoloSwitch;
    private CreaFascicoloRequest newFascicolo = new();
    private bool loading;
    private bool saving;
    private bool dirty;
    private bool navigationDialogOpen;
    private string? loadError;
    private string? saveError;
    /// <summary>
    /// Pending answer from the leave-page dialog; null whenever no dialog is waiting.
    /// </summary>
    private TaskCompletionSource<bool>? navigationDecision;
    private IDisposable? navigationGuard;

    protected override void OnInitialized()
    {
        // The handle is kept so Dispose can unregister the guard when the component goes away.
        navigationGuard = Navigation.RegisterGuard(ConfirmNavigationIfDirtyAsync);
    }

    protected override async Task OnParametersSetAsync()
    {
        loading = true;
        loadError = null;
        saveError = null;
        try
        {
            // The "/ricorsi/nuovo" route binds no Oid, so it arrives as 0 and takes the creation
            // branch.
            if (Oid <= 0)
            {
                detail = null;
                selectedFascicoloOid = FascicoloOid;
                // The fascicolo can be changed only when none came from the query, so
                // "?fascicoloOid=7" locks the selection to 7.
                allowFascicoloSwitch = FascicoloOid <= 0;
                newFascicolo = new CreaFascicoloRequest();
                dirty = false;
                if (!AuthState.CanWriteData)
                {
                    // Read-only profiles still get the blank form, but with this message;
                    // CreateAsync repeats the same check before saving.
                    loadError = "Il tuo profilo è abilitato alla sola consultazione.";
                }
                return;
            }

            var result = await ApiClient.GetAsync(Oid);
            if (result.Success && result.Value is not null)
            {
                detail = result.Value;
                selectedFascicoloOid = detail.FascicoloOid;
                allowFascicoloSwitch = false;
                dirty = false;
            }
            else
            {
                loadError = result.ErrorMessage;
            }
        }
        finally
        {
            loading = false;
        }
    }

    private void MarkDirty()
    {
        dirty = true;
        saveError = null;
    }

    private void FascicoloSelectionChanged(int oid)
    {
        selectedFascicoloOid = oid;
        MarkDirty();
    }

    private void ReturnToList()
    {
        Navigation.NavigateTo("/?tipo=RICORSO_DECRETO_INGIUNTIVO");
    }

    private async Task CreateAsync()
    {
        if (!AuthState.CanWriteData)
        {
            saveError = "Il tuo profilo è abilitato alla sola consultazione.";
            return;
        }

        // Validation runs only on the new-fascicolo path, because a positive selection refers to
        // an existing fascicolo.
        if (selectedFascicoloOid <= 0 && !ValidateNewFascicolo(out var validationMessage))
        {
            saveError = validationMessage;
            return;
        }

        saving = true;
        saveError = null;
        try
        {
            var result = await ApiClient.CreateAsync(new CreaRicorsoRequest
            {
                FascicoloOid = selectedFascicoloOid,
                NuovoFascicolo = selectedFascicoloOid <= 0 ? newFascicolo : null
            });

            if (!result.Success || result.Value is null)
            {
                saveError = result.ErrorMessage;
                return;
            }

            dirty = false;
            // dirty is cleared first so the guard lets this navigation through, and replace drops
            // the creation URL from history.
            Navigation.NavigateTo($"/ricorsi/{result.Value.Oid}", replace: true);
        }
        finally
        {
            saving = false;
        }
    }

    private bool ValidateNewFascicolo(out string error)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(newFascicolo.NumeroArchivio))
        {
            errors.Add("Il numero archivio è obbligatorio.");
        }

        if (newFascicolo.DebitoriOid.Count == 0)
        {
            errors.Add("Seleziona almeno un debitore.");
        }

        if (newFascicolo.CreditoriOid.Count == 0)
        {
            errors.Add("Seleziona almeno un creditore.");
        }

        if (newFascicolo.PosizioneOid <= 0)
        {
            errors.Add("Seleziona una posizione.");
        }

        if (newFascicolo.Affidi.Count == 0)
        {
            errors.Add("Inserisci almeno un Affido.");
        }
        else if (newFascicolo.Affidi.Any(item => string.IsNullOrWhiteSpace(item.IdAffido) || item.DataAffido is null))
        {
            errors.Add("Ogni Affido deve avere ID Affido e data.");
        }

        // Blank IDs are skipped here because the check above already reports them; " A1" and "a1"
        // count as duplicates after trimming and the case-insensitive comparison.
        if (newFascicolo.Affidi
            .Where(item => !string.IsNullOrWhiteSpace(item.IdAffido))
            .GroupBy(item => item.IdAffido!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1))
        {
            errors.Add("Gli ID Affido devono essere univoci all'interno del Fascicolo.");
        }

        // Every failed rule is reported at once, joined by spaces; the result is an empty string
        // when nothing failed.
        error = string.Join(" ", errors);
        return errors.Count == 0;
    }

    private async Task ConfirmInternalNavigationAsync(LocationChangingContext context)
    {
        if (!await ConfirmNavigationIfDirtyAsync())
        {
            // Cancels the pending location change when the user declines in the dialog or the
            // guard reports unsaved changes.
            context.PreventNavigation();
        }
    }

    private async Task<bool> ConfirmNavigationIfDirtyAsync()
    {
        if (!dirty)
        {
            return true;
        }

        // Continuations run asynchronously, so the awaiting navigation does not resume inline
        // inside the button handler that sets the result.
        navigationDecision = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        navigationDialogOpen = true;
        // Re-renders through the component's dispatcher so the dialog is visible before the method
        // waits for an answer.
        await InvokeAsync(StateHasChanged);
        var decision = await navigationDecision.Task;
        navigationDecision = null;
        return decision;
    }

    private void ConfirmNavigation()
    {
        CompleteNavigation(true);
    }

    private void CancelNavigation()
    {
        CompleteNavigation(false);
    }

    private void CompleteNavigation(bool confirmed)
    {
        navigationDialogOpen = false;
        // TrySetResult leaves a second click, or a click with no pending decision, without effect.
        navigationDecision?.TrySetResult(confirmed);
    }

    public void Dispose()
    {
        navigationGuard?.Dispose();
    }
}
