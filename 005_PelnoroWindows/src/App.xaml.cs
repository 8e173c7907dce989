using System.Windows;

namespace Pelnoro.Windows;

/// <summary>
/// The process start: opens the main window; the app ends when it closes.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The first window created becomes the application's MainWindow.
        new MainWindow().Show();
    }
}
