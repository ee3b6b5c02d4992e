// Stand-in for the backend and identity server: the entry point. `dotnet run --project stubs/Server`
// listens on http://127.0.0.1:5080 (`--urls` overrides); tests call StandInServer.Build with a free
// loopback port and start it in their own process.
using BelreLia.StandIn.Server.Identity;
using BelreLia.StandIn.Server.Rpc;
using BelreLia.StandIn.Server.Services;

namespace BelreLia.StandIn.Server;

public static class StandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The server on <paramref name="url"/>, or on the <c>--urls</c> given in <paramref name="args"/>.
    /// Its in-memory state is reached through <c>app.Services</c>, e.g. <see cref="StandInUsers"/>.
    /// </summary>
    public static WebApplication Build(string url, params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls(new ConfigurationBuilder().AddCommandLine(args).Build()["urls"] ?? url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        builder.Services.AddStandInIdentity();
        builder.Services.AddRemoteServiceDispatcher();
        builder.Services.AddStandInServices();

        var app = builder.Build();
        app.MapStandInIdentity();
        app.MapRemoteServices();
        app.MapStandInAdmin();
        return app;
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        var app = StandInServer.Build(StandInServer.DefaultUrl, args);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var user = app.Services.GetRequiredService<StandInUsers>().Seeded;
            Console.WriteLine($"Stand-in server on {string.Join(", ", app.Urls)}; sign-in approves '{user.UserName}' at once.");
        });
        app.Run();
    }
}
