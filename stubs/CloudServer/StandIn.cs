/*
 * Stand-in for the outside servers that JudgeMonitor talks to: the match server, the
 * venue/tournament API, reconline, the recorder cloud (relay, uploads, status), the video list and
 * the log endpoint. One ASP.NET Core minimal-API program; every reply is computed from data.json,
 * the stored files, the state that earlier requests changed, and the request.
 *   dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
 *     [--Data path] [--Store folder] [--Token token] [--ActiveSec 30]
 */
namespace CloudServer;

public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var cfg = builder.Configuration;
        var app = builder.Build();
        var data = Data.Load(cfg["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
        MatchServer.Map(app, data);
        VenueApi.Map(app, data);
        RecorderCloud.Map(app, cfg["Store"] ?? Path.Combine(Path.GetTempPath(), "judgemonitor-cloud"),
            cfg["Token"] ?? "standin-token", int.TryParse(cfg["ActiveSec"], out var sec) ? sec : 30);
        return app;
    }
}
