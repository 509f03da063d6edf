// Builds the local stand-in backend: the sign-in service, the cloud functions and the app-version
// endpoint the program calls, all on one loopback address. Program.cs starts it from the command line;
// tests start it in-process with StartAsync.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace AFOQTTBASPrep.Stubs;

public static class StubServer
{
    /// <summary>The sample content and app-version files shipped beside the stub.</summary>
    public static string DataFolder => Path.Combine(AppContext.BaseDirectory, "data");

    public static WebApplication Build(string url, string storeFolder, string[]? args = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args ?? Array.Empty<string>());
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new StubStore(storeFolder);

        // The program's version check (AFOQT_APP_UPDATE_VERSION_ENDPOINT).
        app.MapGet("/api/windows/afoqt-app-version", () =>
            Results.Text(File.ReadAllText(Path.Combine(DataFolder, "app-version.json")), "application/json"));
        SignInRoutes.Map(app, store);
        FullRunRoutes.Map(app, store);
        FunctionRoutes.Map(app, store, new ContentRoutes(Path.Combine(DataFolder, "content"), store));
        return app;
    }

    /// <summary>Starts the stub on a free loopback port and returns it with its base address.</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(string storeFolder)
    {
        var app = Build("http://127.0.0.1:0", storeFolder);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address.TrimEnd('/'));
    }
}
