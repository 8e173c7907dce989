using System.Runtime.InteropServices;
using Pelnoro.UI.Services;

namespace Pelnoro.Windows.Services;

public sealed class WindowsUiHostInfo : IPelnoroUiHostInfo
{
    public string Version => WindowsApp.DesktopVersion;

    public string BuildDescription { get; } = "Applicazione Windows · " + RuntimeInformation.FrameworkDescription;
}
