using System.Runtime.InteropServices;
using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Services;

public sealed class WindowsUiHostInfo : IPelnoroUiHostInfo
{
    public string Version { get; } =
        typeof(WindowsUiHostInfo).Assembly.GetName().Version?.ToString(3) ?? "non disponibile";

    public string BuildDescription { get; } = "Applicazione Windows · " + RuntimeInformation.FrameworkDescription;
}
