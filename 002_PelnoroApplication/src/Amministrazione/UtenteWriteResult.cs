namespace Pelnoro.Application.Amministrazione;

/// <summary>
/// Outcome of a user write. Value is set only on Success; ErrorMessage carries the text of a
/// ValidationError and is null otherwise.
/// </summary>
public sealed record UtenteWriteResult<T>(UtenteWriteStatus Status, T? Value, string? ErrorMessage = null)
{
    public static UtenteWriteResult<T> Succeeded(T value) => new(UtenteWriteStatus.Success, value);

    public static UtenteWriteResult<T> Failed(UtenteWriteStatus status, string? errorMessage = null) =>
        new(status, default, errorMessage);
}
