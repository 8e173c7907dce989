using System.Collections.Generic;

namespace Pelnoro.Shared.Pratiche;

/// <summary>
/// One page of list rows, with HasMore telling whether further rows follow.
/// </summary>
public sealed record PratichePageDto(IReadOnlyList<PraticaElencoDto> Items, bool HasMore);
