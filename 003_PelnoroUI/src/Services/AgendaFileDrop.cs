/*
 * Holds a settable async handler that takes a read-only list of strings; it starts null.
 */
namespace Pelnoro.UI.Services;

public sealed class AgendaFileDrop
{
    public Func<IReadOnlyList<string>, Task>? Handler { get; set; }
}
