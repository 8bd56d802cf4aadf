// The host every stand-in runs on: a web server on 127.0.0.1 with a port the system picks.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace VideoWorkbench.Stubs;

public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication app;

    private StandIn(WebApplication app, Uri address) { this.app = app; Address = address; }

    /// <summary>The stand-in's base address, ending with "/".</summary>
    public Uri Address { get; }

    public static async Task<StandIn> StartAsync(Action<WebApplication> routes)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        routes(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandIn(app, new Uri(address.TrimEnd('/') + "/"));
    }

    /// <summary>Serves the mp4 files of a stand-in's folder under the route's {name}.</summary>
    public static void MapVideos(WebApplication app, string route, string folder) => app.MapGet(route, (string name) =>
    {
        var path = Path.Combine(folder, Path.GetFileName(name));
        return File.Exists(path) ? Results.File(path, "video/mp4") : Results.NotFound();
    });

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
