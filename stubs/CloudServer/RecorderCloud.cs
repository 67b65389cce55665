/*
 * Stand-in for the recorder cloud (RecUploadBase, SysStat124Base), the video list (VideoBaseUrl)
 * and the log endpoint (LogEndpoint): the relay keeps the segments phones post, uploads land in the
 * store folder, status is read from this machine's /proc, and log reports are kept per host.
 */
using System.Globalization;
using System.Text.Json;

namespace CloudServer;

public static class RecorderCloud
{
    private const int KeepPerCam = 10;

    public static void Map(WebApplication app, string store, string key, int activeSec)
    {
        var gate = new object();
        var relay = new Dictionary<(int Court, int Cam), (int Seq, DateTime At)>();
        var rooms = new Dictionary<string, DateTime>();          // room → last upload
        var directors = new Dictionary<string, string>();        // room → cam viewers follow
        var reports = new Dictionary<string, JsonElement>();
        (long Total, long Idle) cpuPrev = (0, 0);

        string CamDir(int court, int cam) => Path.Combine(store, "live", court.ToString(), cam.ToString());
        List<(int Court, int Cam)> Active(int? court)
        {
            lock (gate)
                return relay.Where(kv => (court == null || kv.Key.Court == court) && (DateTime.Now - kv.Value.At).TotalSeconds <= activeSec)
                    .Select(kv => kv.Key).OrderBy(k => k).ToList();
        }

        // ---- relay: phones post segments, the referee desk pulls the newest ----
        app.MapPost("/recorder/live/seg", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (!int.TryParse(form["court"], out var court) || !int.TryParse(form["cam"], out var cam) || form.Files.Count == 0)
                return Results.Json(new { ok = false, error = "court, cam and file are needed" }, statusCode: 400);
            var dir = CamDir(court, cam);
            Directory.CreateDirectory(dir);
            int seq;
            lock (gate) seq = relay.GetValueOrDefault((court, cam)).Seq + 1;
            await using (var fs = File.Create(Path.Combine(dir, seq + ".mp4")))
                await form.Files[0].CopyToAsync(fs);
            lock (gate) relay[(court, cam)] = (seq, DateTime.Now);
            File.Delete(Path.Combine(dir, (seq - KeepPerCam) + ".mp4"));
            return Results.Json(new { ok = true, seq });
        });

        app.MapGet("/recorder/live/ports", (int court, string? k) =>
            k != key ? Results.StatusCode(403) : Results.Json(new { active = Active(court).Select(a => a.Cam) }));

        app.MapGet("/recorder/live/seg", (int court, int cam, string? meta, int? seq, string? k) =>
        {
            if (k != key) return Results.StatusCode(403);
            if (meta == "1") { lock (gate) return Results.Json(new { seq = relay.GetValueOrDefault((court, cam)).Seq }); }
            var file = Path.Combine(CamDir(court, cam), seq + ".mp4");
            return File.Exists(file) ? Results.File(File.ReadAllBytes(file), "video/mp4") : Results.NotFound();
        });

        // ---- status: both endpoints read this machine ----
        IResult SysStat(string? t)
        {
            if (t != key) return Results.Json(new { ok = false });
            var f = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            long total = f.Sum(), idle = f[3] + f[4];
            double cpu;
            lock (gate)
            {
                cpu = total > cpuPrev.Total ? 100.0 * (1 - (double)(idle - cpuPrev.Idle) / (total - cpuPrev.Total)) : 0;
                cpuPrev = (total, idle);
            }
            var mi = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(p => p[0], p => double.Parse(p[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture));
            double load1 = double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], CultureInfo.InvariantCulture);
            return Results.Json(new
            {
                ok = true, cpu = Math.Round(cpu, 1), mem = Math.Round(100 * (1 - mi["MemAvailable"] / mi["MemTotal"]), 1), load1,
                cores = Environment.ProcessorCount, active_jobs = 0, max_jobs = 0,
            });
        }
        app.MapGet("/sysstat", (string? token) => SysStat(token));
        app.MapGet("/edge/sysstat", (string? token) => SysStat(token));

        // ---- uploads from the referee desk ----
        object TokenFail() => new { ok = false, error = "token" };
        async Task<object> Store(HttpRequest req, string? t, string room, string cam, string file)
        {
            if (t != key) return TokenFail();
            var dir = Path.Combine(store, room, cam);
            Directory.CreateDirectory(dir);
            await using (var fs = File.Create(Path.Combine(dir, file))) await req.Body.CopyToAsync(fs);
            lock (gate) rooms[room] = DateTime.Now;
            return new { ok = true };
        }
        app.MapPost("/live_seg", (HttpRequest req, string? token, string room, string cam, long idx) => Store(req, token, room, cam, idx + ".mp4"));
        app.MapPost("/poster", (HttpRequest req, string? token, string room, string cam) => Store(req, token, room, cam, "poster.jpg"));

        app.MapPost("/director", (string? token, string room, string cam) =>
        {
            if (token != key) return TokenFail();
            lock (gate) directors[room] = cam;
            Console.WriteLine($"[director] {room} → {cam}");
            return new { ok = true };
        });

        app.MapGet("/rooms", () =>
        {
            lock (gate)
                return new { rooms = rooms.Select(r => new { room = r.Key, ended = false, age = Math.Round((DateTime.Now - r.Value).TotalSeconds) }).ToList() };
        });

        // ---- video list: the relay's active cams ----
        app.MapGet("/api/video/live_streams", (HttpRequest req) => new
        {
            ok = true,
            courts = Active(null).GroupBy(a => a.Court).Select(g => new
            {
                court = g.Key,
                records = g.Select(a => new
                {
                    id = $"c{a.Court}_cam{a.Cam}", title = $"{a.Court}号场 cam{a.Cam}",
                    m3u8 = $"{req.Scheme}://{req.Host}/hls/c{a.Court}_cam{a.Cam}.m3u8", court = a.Court, cam = a.Cam,
                }),
            }),
        });

        // ---- log reports: the last one per host ----
        app.MapPost("/referee-log", (string? token, JsonElement body) =>
        {
            if (token != key) return Results.StatusCode(403);
            var host = MatchServer.Str(body, "host");
            lock (gate) reports[host] = body.Clone();
            Console.WriteLine($"[log] {host} seq={MatchServer.Str(body, "seq")} events={(body.TryGetProperty("events", out var ev) ? ev.GetArrayLength() : 0)}");
            return Results.Json(new { ok = true });
        });
        app.MapGet("/referee-log", () => { lock (gate) return new { reports = reports.Values.ToList() }; });
    }
}
