/*
 * Lists printers and caratteri, reads a named printer's non-printable margins for the orizzontale
 * flag, and prints asynchronously.
 */
namespace Pelnoro.UI.Services;

public interface IStampanteGriglia
{
    StampantiDisponibili Elenca();

    string[] ElencaCaratteri();

    MarginiStampante AreaNonStampabile(string nome, bool orizzontale);

    Task StampaAsync(string nome, ModalitaStampa modalita);
}
