using System.Text.Json.Serialization;
using Pelnoro.Shared.Agenda;

namespace Pelnoro.Shared.Generated;

/// <summary>
/// Source-generated JSON metadata. It keeps the default options (property names as declared), so
/// what it writes reads back with the plain JsonSerializer defaults.
/// </summary>
[JsonSerializable(typeof(AgendaColori))]
public sealed partial class PelnoroJsonContext : JsonSerializerContext;
