namespace Pelnoro.Shared.Pratiche;

/// <summary>Fase già riconosciuta dal dominio pratica che il client può presentare.</summary>
public sealed record FasePraticaDto(int Oid, string Codice, string Descrizione, int OrdineAvanzamento);
