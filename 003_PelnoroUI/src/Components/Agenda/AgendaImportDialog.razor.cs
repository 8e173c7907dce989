/*
 * Runs a multi-step import of a Kleos Excel file inside a modal whose render tree is built by
 * hand. A file comes in through the picker or through the optional AgendaFileDrop handler, and
 * CaricaFileAsync reads it into memory under a size cap. It then asks
 * IAgendaUiService.LeggiClientiAsync for the clients in the file, and the user picks which ones to
 * import. VerificaAsync sends the file, the chosen clients and the accumulated row decisions to
 * ImportaAsync, first without confirmation. It repeats while the server returns rows to verify,
 * then once more with confirmation. The occupato flag is shared by every step: it blocks
 * concurrent actions and disables the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Pelnoro.Shared.Agenda;
using Pelnoro.UI.Services;

namespace Pelnoro.UI.Components.Agenda;

/// <summary>
/// Assistente di importazione Kleos con conferma separata e scelta esplicita per i conflitti.
/// </summary>
public class AgendaImportDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// One message reused by all three size checks in CaricaFileAsync: before opening, after
    /// opening and while copying.
    /// </summary>
    private const string ErroreFileTroppoGrande = "Il file Excel supera il limite di 5 MB.";
    /// <summary>
    /// The same limit is used for the pre-check, for OpenReadStream on picked files and for the
    /// chunked copy loop.
    /// </summary>
    private const long DimensioneMassimaExcel = AgendaImportLimiti.MaxFileBytes;

    /// <summary>
    /// Client names the user ticked, compared case-insensitively. Going back to the client list
    /// keeps them; only AzzeraFile clears them.
    /// </summary>
    private readonly HashSet<string> selezionati = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decisions keyed by Kleos row number, accumulated across verification rounds so earlier
    /// answers are sent again with every request. TornaAiClienti clears it, and so does a completed
    /// import.
    /// </summary>
    private readonly Dictionary<int, AgendaDecisioneImportDto> decisioni = [];
    /// <summary>
    /// Null while the user is still choosing clients; once set, it holds the server's latest answer
    /// and drives which step is shown.
    /// </summary>
    private AgendaEsitoImportDto? esito;
    /// <summary>
    /// Set only after LeggiClientiAsync succeeds and reused for every ImportaAsync call; cleared
    /// once the import is done.
    /// </summary>
    private byte[]? fileExcel;
    private string? nomeFile;
    private IReadOnlyList<AgendaClienteImportDto> clienti = [];
    /// <summary>
    /// One editable entry per row the last answer asked to verify; rebuilt from scratch after each
    /// server reply.
    /// </summary>
    private Revisione[] righe = [];
    private string? errore;
    /// <summary>
    /// True while a read or import call is awaited. Controls render disabled, and CaricaFileAsync
    /// and VerificaAsync return early.
    /// </summary>
    private bool occupato;
    /// <summary>
    /// Optional drag-and-drop hook resolved in OnInitialized; it stays null when no AgendaFileDrop
    /// service is registered.
    /// </summary>
    private AgendaFileDrop? fileDrop;

    /// <summary>Viene chiamato dopo un’importazione confermata.</summary>
    [Parameter]
    public EventCallback OnImportato { get; set; }

    /// <summary>Chiude l’assistente e rilascia il file temporaneo.</summary>
    [Parameter]
    public EventCallback OnChiudi { get; set; }

    /// <summary>
    /// Used only for an optional lookup, because GetService returns null instead of throwing when
    /// the service is missing.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private IAgendaUiService Agenda { get; set; } = null!;

    /// <summary>
    /// Files are accepted only when idle, with no file loaded and no completed import. The same
    /// gate controls the picker path and the drop handler.
    /// </summary>
    private bool AccettaFile => !occupato && fileExcel is null && esito?.Importato != true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var importato = esito?.Importato == true;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.AddAttribute(2, "role", "presentation");
        builder.OpenElement(3, "section");
        // The extra class is added only in the client-selection step, when a file is loaded but no
        // answer has come back yet.
        builder.AddAttribute(4, "class", "modal-card agenda-modal agenda-import-modal " +
            (fileExcel is not null && esito is null ? "agenda-import-selezione" : null));
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "agenda-import-title");

        builder.OpenElement(8, "header");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddMarkupContent(10, "<h2 id=\"agenda-import-title\">Importa da Kleos</h2> ");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "icon-button");
        builder.AddAttribute(14, "aria-label", "Chiudi");
        builder.AddAttribute(15, "disabled", occupato);
        // Closing is delegated to the parent through OnChiudi; the dialog itself does not remove
        // anything.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnChiudi));
        builder.AddMarkupContent(17, "×");
        builder.CloseElement();
        builder.CloseElement();

        // The error paragraph sits above the body, so any step can show the last failure.
        if (errore is not null)
        {
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "alert compact");
            builder.AddAttribute(20, "role", "alert");
            builder.AddContent(21, errore);
            builder.CloseElement();
        }

        // The body has three states: completed import, empty dropzone, or loaded file. A loaded
        // file shows the client list before the first answer and the review rows afterwards.
        if (importato)
        {
            builder.AddMarkupContent(22, "<p role=\"status\">Importazione completata</p>");
        }
        else if (fileExcel is null)
        {
            builder.OpenElement(23, "label");
            builder.AddAttribute(24, "class", "agenda-dropzone");
            // InputFile sits inside the label, so a click anywhere on the drop zone opens the
            // picker and OnChange routes to ApriFileAsync.
            builder.OpenComponent<InputFile>(25);
            builder.AddComponentParameter(26, nameof(InputFile.OnChange),
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ApriFileAsync));
            // The accept filter only guides the browser dialog; CaricaFileAsync checks the .xlsx
            // extension itself.
            builder.AddComponentParameter(27, "accept", ".xlsx");
            builder.AddComponentParameter(28, "disabled", occupato);
            builder.AddComponentParameter(29, "aria-label", "Seleziona l’Excel di Kleos");
            builder.CloseComponent();
            builder.AddMarkupContent(30, " ");
            builder.AddMarkupContent(31, "<strong>Trascina qui l’Excel di Kleos</strong> ");
            builder.AddMarkupContent(32, "<span>oppure fai clic per scegliere un file .xlsx</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "agenda-import-file");
            builder.OpenElement(35, "strong");
            builder.AddContent(36, nomeFile);
            builder.CloseElement();
            builder.CloseElement();

            // When an answer exists but has no rows left, nothing is rendered here and the summary
            // below takes over.
            if (esito is null)
                RenderClienti(builder);
            else if (righe.Length != 0)
                RenderRevisioni(builder);
        }

        // The summary appears when the server has nothing left to verify, as a preview before
        // confirming, and again after the import completes.
        if (esito is not null && (righe.Length == 0 || esito.Importato))
            RenderRiepilogo(builder, esito.Riepilogo);

        if (occupato)
            builder.AddMarkupContent(184, "<p class=\"status-message\" role=\"status\">Elaborazione in corso…</p>");

        RenderAzioni(builder, importato);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists every client read from the file with its deadline count, plus bulk select and deselect
    /// buttons; checked state comes from selezionati.
    /// </summary>
    private void RenderClienti(RenderTreeBuilder builder)
    {
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "agenda-clienti");
        builder.AddAttribute(39, "role", "group");
        builder.AddAttribute(40, "aria-labelledby", "agenda-clienti-titolo");
        builder.AddMarkupContent(41, "<p id=\"agenda-clienti-titolo\" class=\"agenda-clienti-titolo\">Clienti da importare</p> ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "agenda-clienti-azioni");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "text-button");
        builder.AddAttribute(47, "disabled", occupato);
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelezionaTutti));
        builder.AddContent(49, "Seleziona tutti");
        builder.CloseElement();
        builder.AddMarkupContent(50, " ");
        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "type", "button");
        builder.AddAttribute(53, "class", "text-button");
        builder.AddAttribute(54, "disabled", occupato);
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeselezionaTutti));
        builder.AddContent(56, "Deseleziona tutti");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, " ");

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "agenda-clienti-elenco");
        foreach (var cliente in clienti)
        {
            builder.OpenElement(60, "label");
            builder.AddAttribute(61, "class", "checkbox-field");
            // Keying by client name keeps each checkbox element tied to its client when the list
            // changes between renders.
            builder.SetKey(cliente.Cliente);
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "type", "checkbox");
            builder.AddAttribute(64, "checked", selezionati.Contains(cliente.Cliente));
            builder.AddAttribute(65, "disabled", occupato);
            builder.AddAttribute(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                args => SelezionaCliente(cliente.Cliente, args.Value is true)));
            builder.CloseElement();
            builder.AddMarkupContent(67, " ");
            builder.OpenElement(68, "span");
            // A client with an empty name is shown as "Senza cliente" but is still selected under
            // the empty string.
            builder.AddContent(69, cliente.Cliente.Length == 0 ? "Senza cliente" : cliente.Cliente);
            builder.AddContent(70, " (");
            builder.AddContent(71, cliente.Scadenze);
            builder.AddContent(72, ")");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one fieldset per row the server flagged. Each shows the reason, the key data, the
    /// full raw Kleos row and a decision select, plus correction inputs when "correggi" is chosen.
    /// </summary>
    private void RenderRevisioni(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(73, "<h3>Righe da verificare</h3>");
        foreach (var riga in righe)
        {
            builder.OpenElement(74, "fieldset");
            builder.AddAttribute(75, "class", "agenda-review-row");
            builder.AddAttribute(76, "disabled", occupato);
            // Row numbers key the fieldsets so input state stays with the right row.
            builder.SetKey(riga.Esito.Riga);
            builder.OpenElement(77, "legend");
            builder.AddContent(78, "Riga ");
            builder.AddContent(79, riga.Esito.Riga);
            builder.CloseElement();
            builder.AddMarkupContent(80, " ");
            builder.OpenElement(81, "p");
            builder.AddContent(82, riga.Esito.Motivo);
            builder.CloseElement();
            builder.AddMarkupContent(83, " ");
            builder.OpenElement(84, "p");
            builder.OpenElement(85, "strong");
            builder.AddContent(86, riga.Esito.Dati.Posizione);
            builder.CloseElement();
            builder.AddMarkupContent(87, "<br>");
            builder.AddContent(88, riga.Esito.Dati.Oggetto);
            builder.CloseElement();
            builder.AddMarkupContent(89, " ");

            builder.OpenElement(90, "details");
            builder.AddMarkupContent(91, "<summary>Riga completa di Kleos</summary> ");
            builder.OpenElement(92, "dl");
            builder.AddAttribute(93, "class", "agenda-source-fields");
            foreach (var campo in riga.Esito.Campi)
            {
                builder.OpenElement(94, "dt");
                builder.AddContent(95, campo.Colonna);
                builder.CloseElement();
                builder.AddMarkupContent(96, " ");
                builder.OpenElement(97, "dd");
                // Blank source values show as a dash so empty columns remain visible in the list.
                builder.AddContent(98, string.IsNullOrWhiteSpace(campo.Valore) ? "—" : campo.Valore);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, " ");

            builder.OpenElement(100, "label");
            builder.AddAttribute(101, "class", "field");
            builder.AddMarkupContent(102, "<span>Decisione</span> ");
            builder.OpenElement(103, "select");
            // Manual two-way binding: value plus a change binder plus SetUpdatesAttributeName, so
            // each choice updates Scelta and triggers a re-render.
            builder.AddAttribute(104, "value", BindConverter.FormatValue(riga.Scelta));
            builder.AddAttribute(105, "onchange",
                EventCallback.Factory.CreateBinder(this, value => riga.Scelta = value, riga.Scelta));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(106, "option");
            // The placeholder has an empty value, leaving Scelta empty so Pronta stays false until
            // a real action is picked.
            builder.AddAttribute(107, "value");
            builder.AddMarkupContent(108, "Scegli un’azione");
            builder.CloseElement();
            // Rows with a conflict version offer keep or Kleos, which Decisione maps to
            // sostituisci false or true. Other rows offer correction instead. Skipping is always
            // available.
            if (riga.Esito.VersioneConflitto.HasValue)
            {
                builder.OpenElement(109, "option");
                builder.AddAttribute(110, "value", "mantieni");
                builder.AddContent(111, "Mantieni Non eseguita");
                builder.CloseElement();
                builder.AddMarkupContent(112, " ");
                builder.OpenElement(113, "option");
                builder.AddAttribute(114, "value", "kleos");
                builder.AddContent(115, "Imposta Non iniziata");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(116, "option");
                builder.AddAttribute(117, "value", "correggi");
                builder.AddContent(118, "Correggi i dati");
                builder.CloseElement();
            }
            builder.OpenElement(119, "option");
            builder.AddAttribute(120, "value", "salta");
            builder.AddContent(121, "Salta la riga");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Correction inputs appear only for "correggi", the only choice whose readiness
            // depends on edited data.
            if (riga.Scelta == "correggi")
                RenderCorrezione(builder, riga);

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Edits the copies held in Revisione, which start from the server's parsed data. The maxlength
    /// attributes cap input only in the browser.
    /// </summary>
    private void RenderCorrezione(RenderTreeBuilder builder, Revisione riga)
    {
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "agenda-fields");

        builder.OpenElement(124, "label");
        builder.AddAttribute(125, "class", "field");
        builder.AddMarkupContent(126, "<span>Posizione</span> ");
        builder.OpenElement(127, "input");
        builder.AddAttribute(128, "type", "text");
        builder.AddAttribute(129, "maxlength", "250");
        builder.AddAttribute(130, "value", BindConverter.FormatValue(riga.Posizione));
        builder.AddAttribute(131, "onchange",
            EventCallback.Factory.CreateBinder(this, value => riga.Posizione = value, riga.Posizione));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(132, " ");

        builder.OpenElement(133, "label");
        builder.AddAttribute(134, "class", "field");
        builder.AddMarkupContent(135, "<span>Oggetto</span> ");
        builder.OpenElement(136, "textarea");
        builder.AddAttribute(137, "rows", "2");
        builder.AddAttribute(138, "maxlength", "2000");
        builder.AddAttribute(139, "value", BindConverter.FormatValue(riga.Oggetto));
        builder.AddAttribute(140, "onchange",
            EventCallback.Factory.CreateBinder(this, value => riga.Oggetto = value, riga.Oggetto));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(141, " ");

        builder.OpenElement(142, "label");
        builder.AddAttribute(143, "class", "field");
        builder.AddMarkupContent(144, "<span>Termine reale</span> ");
        builder.OpenElement(145, "input");
        builder.AddAttribute(146, "type", "date");
        // Date inputs exchange yyyy-MM-dd strings, so the invariant format is used both ways. A
        // cleared field binds back as null, which keeps Pronta false.
        builder.AddAttribute(147, "value",
            BindConverter.FormatValue(riga.Termine, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this,
            value => riga.Termine = value, riga.Termine, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(149, " ");

        builder.OpenElement(150, "label");
        builder.AddAttribute(151, "class", "field");
        builder.AddMarkupContent(152, "<span>Stato</span> ");
        builder.OpenElement(153, "select");
        builder.AddAttribute(154, "value", BindConverter.FormatValue(riga.Stato));
        builder.AddAttribute(155, "onchange",
            EventCallback.Factory.CreateBinder(this, value => riga.Stato = value, riga.Stato));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(156, "option");
        builder.AddAttribute(157, "value");
        builder.AddContent(158, "Scegli uno stato");
        builder.CloseElement();
        // Each option uses the state name as both value and label, and the empty placeholder keeps
        // Stato empty until one is chosen.
        foreach (var stato in AgendaStati.Tutti)
        {
            builder.OpenElement(159, "option");
            builder.AddAttribute(160, "value", stato);
            builder.AddContent(161, stato);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the five counters from the server summary: new positions, new deadlines, updated
    /// states, unchanged deadlines and skipped rows.
    /// </summary>
    private static void RenderRiepilogo(RenderTreeBuilder builder, AgendaRiepilogoImportDto riepilogo)
    {
        builder.OpenElement(162, "dl");
        builder.AddAttribute(163, "class", "agenda-source-fields agenda-import-summary");
        builder.AddAttribute(164, "aria-label", "Riepilogo importazione");
        builder.AddMarkupContent(165, "<dt>Nuove posizioni</dt>");
        builder.OpenElement(166, "dd");
        builder.AddContent(167, riepilogo.PosizioniCreate);
        builder.CloseElement();
        builder.AddMarkupContent(168, " ");
        builder.AddMarkupContent(169, "<dt>Nuove scadenze</dt>");
        builder.OpenElement(170, "dd");
        builder.AddContent(171, riepilogo.ScadenzeInserite);
        builder.CloseElement();
        builder.AddMarkupContent(172, " ");
        builder.AddMarkupContent(173, "<dt>Stati aggiornati</dt>");
        builder.OpenElement(174, "dd");
        builder.AddContent(175, riepilogo.StatiAggiornati);
        builder.CloseElement();
        builder.AddMarkupContent(176, " ");
        builder.AddMarkupContent(177, "<dt>Scadenze invariate</dt>");
        builder.OpenElement(178, "dd");
        builder.AddContent(179, riepilogo.Invariate);
        builder.CloseElement();
        builder.AddMarkupContent(180, " ");
        builder.AddMarkupContent(181, "<dt>Righe saltate</dt>");
        builder.OpenElement(182, "dd");
        builder.AddContent(183, riepilogo.Saltate);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Cancel/close is always rendered. The selection step adds "Cambia file" and a verify button
    /// that needs at least one client. The review step adds "Cambia clienti" plus either verify
    /// decisions or confirm.
    /// </summary>
    private void RenderAzioni(RenderTreeBuilder builder, bool importato)
    {
        builder.OpenElement(185, "footer");
        builder.AddAttribute(186, "class", "modal-actions");
        builder.OpenElement(187, "button");
        builder.AddAttribute(188, "type", "button");
        builder.AddAttribute(189, "class", "secondary-button");
        builder.AddAttribute(190, "disabled", occupato);
        builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnChiudi));
        // Once the import is done the same button just closes, since there is nothing left to
        // cancel.
        builder.AddContent(192, importato ? "Chiudi" : "Annulla");
        builder.CloseElement();

        if (fileExcel is not null && esito?.Importato != true)
        {
            if (esito is null)
            {
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "type", "button");
                builder.AddAttribute(195, "class", "secondary-button");
                builder.AddAttribute(196, "disabled", occupato);
                builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AzzeraFile));
                builder.AddContent(198, "Cambia file");
                builder.CloseElement();
                builder.AddMarkupContent(199, " ");
                builder.OpenElement(200, "button");
                builder.AddAttribute(201, "type", "button");
                builder.AddAttribute(202, "class", "primary-button inline");
                builder.AddAttribute(203, "disabled", occupato || selezionati.Count == 0);
                builder.AddAttribute(204, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => VerificaAsync()));
                builder.AddContent(205, "Verifica importazione");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(206, "button");
                builder.AddAttribute(207, "type", "button");
                builder.AddAttribute(208, "class", "secondary-button");
                builder.AddAttribute(209, "disabled", occupato);
                builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TornaAiClienti));
                builder.AddContent(211, "Cambia clienti");
                builder.CloseElement();
                if (righe.Length != 0)
                {
                    builder.OpenElement(212, "button");
                    builder.AddAttribute(213, "type", "button");
                    builder.AddAttribute(214, "class", "primary-button inline");
                    // Stays disabled until every review row is ready, matching the guard in
                    // VerificaAsync.
                    builder.AddAttribute(215, "disabled", occupato || righe.Any(riga => !riga.Pronta));
                    builder.AddAttribute(216, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => VerificaAsync()));
                    builder.AddContent(217, "Verifica le decisioni");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(218, "button");
                    builder.AddAttribute(219, "type", "button");
                    builder.AddAttribute(220, "class", "primary-button inline");
                    builder.AddAttribute(221, "disabled", occupato);
                    // This is the only call that passes conferma true, and it appears only when
                    // the last answer had no rows to verify.
                    builder.AddAttribute(222, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => VerificaAsync(true)));
                    builder.AddContent(223, "Conferma importazione");
                    builder.CloseElement();
                }
            }
        }

        builder.CloseElement();
    }

    protected override void OnInitialized() =>
        fileDrop = Services.GetService(typeof(AgendaFileDrop)) as AgendaFileDrop;

    /// <summary>
    /// The shared drop handler is re-evaluated after every render so it tracks AccettaFile. It is
    /// cleared while busy, after a file is loaded and after import, so later drops are ignored.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (fileDrop is not null)
            fileDrop.Handler = AccettaFile ? ApriFileTrascinatoAsync : null;
    }

    public void Dispose()
    {
        // Delegate equality checks both target and method, so the handler is cleared only if it
        // still points at this instance, leaving any other owner's handler alone.
        if (fileDrop?.Handler == (Func<IReadOnlyList<string>, Task>)ApriFileTrascinatoAsync)
            fileDrop.Handler = null;
    }

    /// <summary>
    /// Exactly one picked file is accepted. Otherwise the name is null and CaricaFileAsync reports
    /// the single-file error before the opener runs.
    /// </summary>
    private Task ApriFileAsync(InputFileChangeEventArgs args)
    {
        var file = args.FileCount == 1 ? args.File : null;
        // The opener is invoked only after the name check passed, so file is not null there. Its
        // size is passed along to allow rejection before opening.
        return CaricaFileAsync(file?.Name, () => file!.OpenReadStream(DimensioneMassimaExcel), file?.Size);
    }

    /// <summary>
    /// Dropped paths arrive from outside the render cycle, so the work is marshalled with
    /// InvokeAsync. The first StateHasChanged shows the busy state, and the second shows the
    /// outcome.
    /// </summary>
    private Task ApriFileTrascinatoAsync(IReadOnlyList<string> percorsi) =>
        InvokeAsync(async () =>
        {
            var percorso = percorsi.Count == 1 ? percorsi[0] : null;
            var caricamento = CaricaFileAsync(
                Path.GetFileName(percorso),
                () => File.Open(percorso!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            StateHasChanged();
            await caricamento;
            StateHasChanged();
        });

    /// <summary>
    /// Validates name and size, copies the stream into memory, and keeps the bytes only if the
    /// service can read clients from them. On failure the dropzone stays and errore explains why.
    /// </summary>
    private async Task CaricaFileAsync(string? nome, Func<Stream> apri, long? dimensione = null)
    {
        // Repeated here because drops reach this method without going through the rendered,
        // disabled controls.
        if (!AccettaFile)
            return;

        errore = null;
        // The extension check ignores case, so "Agenda.XLSX" passes. A null name from zero or
        // several files gets the same message.
        if (nome is null || !nome.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            errore = "Seleziona un solo file .xlsx.";
            return;
        }
        // With a null size the lifted comparison is false, so dragged files skip this check and
        // rely on the stream length.
        if (dimensione > DimensioneMassimaExcel)
        {
            errore = ErroreFileTroppoGrande;
            return;
        }

        occupato = true;
        try
        {
            await using var stream = apri();
            // Picked files reuse the browser-reported size; dragged files use the stream length.
            if ((dimensione ?? stream.Length) > DimensioneMassimaExcel)
            {
                errore = ErroreFileTroppoGrande;
                return;
            }

            using var buffer = new MemoryStream();
            var blocco = new byte[64 * 1024];
            // Copies in 64 KB blocks and checks before each write, so the buffer never grows past
            // the limit even if the reported length was wrong.
            while (await stream.ReadAsync(blocco) is var letti && letti > 0)
            {
                if (buffer.Length + letti > DimensioneMassimaExcel)
                {
                    errore = ErroreFileTroppoGrande;
                    return;
                }

                buffer.Write(blocco, 0, letti);
            }

            var file = buffer.ToArray();
            // State is committed only when the service returns a client list. A failed parse
            // leaves no file loaded, so the user can pick again.
            var risultato = await Agenda.LeggiClientiAsync(new AgendaFileRequest(file));
            if (risultato.Success && risultato.Value is { } clientiLetti)
            {
                fileExcel = file;
                nomeFile = nome;
                clienti = clientiLetti;
            }
            else
            {
                errore = risultato.ErrorMessage;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            errore = "Impossibile leggere il file selezionato.";
        }
        finally
        {
            // Runs on every exit, including the early size returns, so the dialog never stays
            // stuck busy.
            occupato = false;
        }
    }

    private void SelezionaCliente(string cliente, bool selezionato)
    {
        if (selezionato)
            selezionati.Add(cliente);
        else
            selezionati.Remove(cliente);
    }

    /// <summary>
    /// Adds every client name to the existing set; names already ticked stay ticked.
    /// </summary>
    private void SelezionaTutti() => selezionati.UnionWith(clienti.Select(cliente => cliente.Cliente));

    private void DeselezionaTutti() => selezionati.Clear();

    /// <summary>
    /// Returns to client selection while keeping the file and the ticked clients. It drops the
    /// server answer, the review rows and all stored decisions.
    /// </summary>
    private void TornaAiClienti()
    {
        esito = null;
        errore = null;
        righe = [];
        decisioni.Clear();
    }

    /// <summary>
    /// Fully resets to the empty dropzone, which makes AccettaFile true again.
    /// </summary>
    private void AzzeraFile()
    {
        TornaAiClienti();
        fileExcel = null;
        nomeFile = null;
        clienti = [];
        selezionati.Clear();
    }

    /// <summary>
    /// Used for every round, verification and final confirmation alike; only the conferma flag
    /// changes what the server is asked to do.
    /// </summary>
    private async Task VerificaAsync(bool conferma = false)
    {
        // Repeats the button conditions so a stale click or a call during a pending request does
        // nothing.
        if (occupato || fileExcel is null || selezionati.Count == 0 || righe.Any(riga => !riga.Pronta))
            return;

        // Merges the current rows into the stored decisions. A row not shown this round keeps its
        // older decision. If row 12 was corrected earlier and now comes back as a conflict
        // answered "kleos", it is sent with the previous correction plus sostituisci true.
        foreach (var riga in righe)
        {
            decisioni.TryGetValue(riga.Esito.Riga, out var precedente);
            decisioni[riga.Esito.Riga] = riga.Decisione(precedente?.Correzione);
        }

        occupato = true;
        errore = null;
        try
        {
            // The selection and decisions are copied into arrays, so later UI changes do not alter
            // the request.
            var request = new AgendaImportRequest(fileExcel, [.. selezionati], [.. decisioni.Values]);
            var risultato = await Agenda.ImportaAsync(request, conferma);
            // On failure the rows and choices stay as they were, so the user can retry without
            // re-entering anything.
            if (!risultato.Success || risultato.Value is null)
            {
                errore = risultato.ErrorMessage;
                return;
            }

            esito = risultato.Value;
            // New Revisione objects start with an empty choice, so every row in the new answer
            // needs a fresh decision.
            righe = esito.RigheDaVerificare.Select(riga => new Revisione(riga)).ToArray();
            // After a completed import the file bytes and decisions are released, and the parent
            // is notified only once the dialog state reflects the finished import.
            if (esito.Importato)
            {
                fileExcel = null;
                decisioni.Clear();
                await OnImportato.InvokeAsync();
            }
        }
        finally
        {
            occupato = false;
        }
    }

    /// <summary>
    /// Holds the editable state for one flagged row: the chosen action and correction fields
    /// prefilled from the server's parsed data.
    /// </summary>
    private sealed class Revisione
    {
        public Revisione(AgendaRigaDaVerificareDto esito)
        {
            Esito = esito;
            Scelta = string.Empty;
            Posizione = esito.Dati.Posizione;
            Oggetto = esito.Dati.Oggetto;
            Termine = esito.Dati.TermineReale;
            // A missing state becomes empty, which Pronta treats as not chosen.
            Stato = esito.Dati.Stato ?? string.Empty;
        }

        public AgendaRigaDaVerificareDto Esito { get; }
        public string Scelta { get; set; }
        public string Posizione { get; set; }
        public string Oggetto { get; set; }
        public DateOnly? Termine { get; set; }
        public string Stato { get; set; }
        /// <summary>
        /// Ready means an action is chosen and, for "correggi", every correction field is filled.
        /// For example, "correggi" with a blank Oggetto is not ready, while "salta" is ready on its
        /// own.
        /// </summary>
        public bool Pronta => Scelta.Length > 0 && (Scelta != "correggi" ||
            (!string.IsNullOrWhiteSpace(Posizione) && !string.IsNullOrWhiteSpace(Oggetto) &&
             Termine is not null && Stato.Length > 0));

        /// <summary>
        /// Turns the choice into the request DTO. "salta" sets the skip flag, and "correggi" sends
        /// the edited data, otherwise the earlier correction. "kleos" and "mantieni" become
        /// sostituisci true or false, and the conflict version and record id are passed through
        /// unchanged.
        /// </summary>
        public AgendaDecisioneImportDto Decisione(AgendaDatiImportDto? precedente)
        {
            var salta = Scelta == "salta";
            var correzione = Scelta == "correggi"
                ? new AgendaDatiImportDto(Posizione, Oggetto, Termine, Stato)
                : precedente;
            bool? sostituisci = Scelta switch
            {
                "kleos" => true,
                "mantieni" => false,
                _ => null
            };
            return new AgendaDecisioneImportDto(Esito.Riga, salta, correzione, sostituisci,
                Esito.VersioneConflitto, Esito.ScadenzaOid);
        }
    }
}
