/*
 * Hosts the portal app from PortaleSostitutivo.Build inside the test process. Port 0 lets the OS
 * pick a free port, so the constructor reads the bound URL back from app.Urls once StartAsync has
 * run. Extra arguments follow the URL option, and DisposeAsync stops the app before disposing it.
 */
using Microsoft.AspNetCore.Builder;
using Pelnoro.Stubs.Portal;

namespace Pelnoro.Tests.Online;

/// <summary>
/// Runs the portal stand-in (stubs/PelnoroPortal) in this process on 127.0.0.1 with a free port.
/// </summary>
internal sealed class PortaleInProva : IAsyncDisposable
{
    private readonly WebApplication app;

    private PortaleInProva(WebApplication app)
    {
        this.app = app;
        Address = new Uri(app.Urls.Single());
    }

    public Uri Address { get; }

    public static async Task<PortaleInProva> StartAsync(params string[] args)
    {
        var app = PortaleSostitutivo.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return new PortaleInProva(app);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
