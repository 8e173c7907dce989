/*
 * Hosts a Blazor web view in a WPF window and owns the dependency-injection container it runs on.
 * The container is built first, published as the "services" resource and only then is the XAML
 * loaded; it is disposed when the window closes. Window placement is restored once the window
 * handle exists and saved on close unless closing was cancelled. Files dragged onto the agenda are
 * accepted as a copy only while the shared AgendaFileDrop has a handler, and the dropped paths are
 * passed to that handler.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Pelnoro.Application.Agenda;
using Pelnoro.Application.Anagrafiche;
using Pelnoro.Application.Amministrazione;
using Pelnoro.Application.Auth;
using Pelnoro.Application.Data;
using Pelnoro.Application.Fascicoli;
using Pelnoro.Application.Pratiche;
using Pelnoro.Application.Preferenze;
using Pelnoro.Application.Ricorsi;
using Pelnoro.Shared.Auth;
using Pelnoro.UI.Services;
using Pelnoro.Windows.Auth;
using Pelnoro.Windows.Configuration;
using Pelnoro.Windows.Services;
using Pelnoro.Windows.Data;
using Microsoft.Web.WebView2.Core;

namespace Pelnoro.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Owned by this window and disposed in OnClosed, so nothing may resolve services from it
    /// afterwards.
    /// </summary>
    private readonly ServiceProvider serviceProvider;
    private readonly AgendaFileDrop agendaFileDrop = new();
    private readonly WindowPlacementStore windowPlacementStore = new();

    public MainWindow()
    {
        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddPelnoroWindows();
        // This is the same instance the drag handlers read, so a Handler set through the container
        // is seen by them.
        services.AddSingleton(agendaFileDrop);
        // The lambda is needed because PelnoroWebView is still null here (InitializeComponent has
        // not run) and CoreWebView2 only exists once the web view has initialised, so it is read
        // at print time.
        services.AddSingleton<IStampanteGriglia>(_ =>
            new WindowsStampanteGriglia(() => PelnoroWebView.WebView.CoreWebView2));

        serviceProvider = services.BuildServiceProvider();
        // Must come before InitializeComponent, which loads the XAML that may refer to this
        // resource.
        Resources.Add("services", serviceProvider);
        InitializeComponent();
    }

    private void OnBlazorWebViewInitializing(object? sender, BlazorWebViewInitializingEventArgs e)
    {
        // WebView2 keeps its profile beside the exe by default, in the install folder that users
        // cannot write, so it is kept per user instead.
        e.UserDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnoro", "WebView2");
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs once the window handle exists, before the window is first shown.
        windowPlacementStore.Restore(this);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // base.OnClosing raises Closing first, so a listener that cancels closing also prevents
        // the save.
        if (!e.Cancel)
            windowPlacementStore.Save(this);
    }

    private void OnAgendaDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop, false))
            return;

        // Only copy is offered: if the source allows Move but not Copy, the AND yields None and
        // the drop is refused.
        e.Effects = agendaFileDrop.Handler is null
            ? DragDropEffects.None
            : e.AllowedEffects & DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void OnAgendaDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop, false))
            return;

        // Read once so that the null check and the call both use the same handler.
        var handler = agendaFileDrop.Handler;
        e.Handled = true;
        e.Effects = handler is null ? DragDropEffects.None : e.AllowedEffects & DragDropEffects.Copy;
        if (handler is null || e.Effects != DragDropEffects.Copy)
            return;

        // Data that is not an array of paths is ignored.
        if (e.Data.GetData(DataFormats.FileDrop, false) is string[] paths)
            await handler(paths);
    }

    protected override void OnClosed(EventArgs e)
    {
        serviceProvider.Dispose();
        base.OnClosed(e);
    }
}
