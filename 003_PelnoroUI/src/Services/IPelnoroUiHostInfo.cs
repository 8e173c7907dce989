/*
 * Gives the UI the host's version and build description strings.
 */
namespace Pelnoro.UI.Services;

public interface IPelnoroUiHostInfo
{
    string Version { get; }
    string BuildDescription { get; }
}
