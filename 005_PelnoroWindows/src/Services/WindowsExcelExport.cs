/*
 * Builds an Excel export, lets the user pick a .xlsx path, writes the bytes there and opens the
 * file with the shell's registered handler. The export is produced before the dialog appears, so a
 * data failure never asks for a path. Saving and opening sit in separate try blocks, so after the
 * file is written, a failed open still reports where it was saved.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Pelnoro.Application;
using Pelnoro.Application.Agenda;
using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Services;

/// <summary>Raccoglie i dati, li scrive nel percorso scelto e lo apre nell'applicazione registrata.</summary>
internal static class WindowsExcelExport
{
    public static async Task<UiOperationResult<bool>> SalvaEApriAsync(
        string titolo,
        Func<Task<ExcelExportFile>> creaFile)
    {
        string percorso;
        try
        {
            var file = await Task.Run(creaFile);
            var dialogo = new SaveFileDialog
            {
                Title = titolo,
                FileName = file.FileName,
                DefaultExt = ".xlsx",
                Filter = "Cartella di lavoro Excel (*.xlsx)|*.xlsx"
            };
            // ShowDialog returns bool?, so both false and null count as a cancel. A cancel is
            // reported as success with false rather than as an error.
            if (dialogo.ShowDialog() != true)
            {
                return UiOperationResult<bool>.Ok(false);
            }

            percorso = dialogo.FileName;
            // The comparison ignores case, so "agenda.XLSX" passes, while "agenda.csv" is refused
            // and nothing is written.
            if (!string.Equals(Path.GetExtension(percorso), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                return UiOperationResult<bool>.Failed("Scegli un nome file con estensione .xlsx.");
            }

            await File.WriteAllBytesAsync(percorso, file.Content);
        }
        catch (AgendaException exception)
        {
            return UiOperationResult<bool>.Failed(exception.Message);
        }
        catch (Exception)
        {
            return UiOperationResult<bool>.Failed(
                "Impossibile creare il file Excel. Verifica la connessione e il percorso scelto.");
        }

        try
        {
            // Disposing releases only the Process handle, and the opened application keeps
            // running.
            using var _ = Process.Start(new ProcessStartInfo(percorso) { UseShellExecute = true, Verb = "open" });
            return UiOperationResult<bool>.Ok(true);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            return UiOperationResult<bool>.Failed(
                $"File salvato in «{percorso}». Windows non è riuscito ad aprirlo.");
        }
    }
}
