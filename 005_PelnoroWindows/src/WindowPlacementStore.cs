using System.Globalization;
using System.Windows;
using Microsoft.Win32;

namespace Pelnoro.Windows;

/// <summary>
/// Remembers the main window's bounds and state in the registry of the current Windows user.
/// </summary>
public sealed class WindowPlacementStore
{
    private const string RegistryPath = @"Software\Pelnoro\Windows\Window";

    public void Restore(Window window)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        // Nothing saved yet, or a value that is not a rectangle: the window keeps its own size.
        if (key?.GetValue("Bounds") is not string text
            || !TryParseRect(text, out var bounds)
            || bounds.Width <= 0
            || bounds.Height <= 0)
        {
            return;
        }

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = bounds.Width;
        window.Height = bounds.Height;
        if (key.GetValue("Maximized") is int maximized && maximized == 1)
            window.WindowState = WindowState.Maximized;
    }

    public void Save(Window window)
    {
        // RestoreBounds holds the normal bounds also while the window is maximized or minimized.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        if (bounds.IsEmpty)
            return;

        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
        key.SetValue("Bounds", bounds.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
        key.SetValue("Maximized", window.WindowState == WindowState.Maximized ? 1 : 0, RegistryValueKind.DWord);
    }

    private static bool TryParseRect(string text, out Rect bounds)
    {
        try
        {
            bounds = Rect.Parse(text);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException)
        {
            bounds = Rect.Empty;
            return false;
        }
    }
}
