/*
 * The start: loads the config, creates the services and joins them as they expect, then reads one
 * typed command per line until quit or end of input. Each command calls one service method and
 * prints its result; the window that used to do this was WPF and is not part of this program.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using JudgeMonitor.Services;

namespace JudgeMonitor;

/// <summary>
/// The services are static fields so that Main builds them once and RunAsync reaches them for each
/// command. Commands never overlap, because the loop awaits each one before it reads the next line.
/// </summary>
internal static class Program
{
    private static readonly JsonSerializerOptions PrintJson = new()
    {
        WriteIndented = true,
        IncludeFields = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    // 云端负载告警阈值（%）
    private const double CpuWarn = 80, MemWarn = 90, CpuHigh = 95;

    /// <summary>
    /// Usage text per command. Main's catch for UsageError looks up a[0] here, so every command
    /// that can throw UsageError needs an entry in this table.
    /// </summary>
    private static readonly Dictionary<string, string> Usage = new()
    {
        ["load"] = "load", ["list"] = "list", ["matchup"] = "matchup <mid>",
        ["resolve"] = "resolve <code> <court>", ["score"] = "score <left|right> [mid]",
        ["post"] = "post <path> [key=value ...]", ["auto"] = "auto <on|off>",
        ["presence"] = "presence [device_id]", ["pending"] = "pending [mid]", ["decide"] = "decide <id> <action>",
        ["login"] = "login <member_no> <password>", ["venues"] = "venues <keyword>", ["areas"] = "areas",
        ["area-venues"] = "area-venues <city> [district]", ["groups"] = "groups <venue_id>",
        ["group-matches"] = "group-matches <group_id>", ["venue-matches"] = "venue-matches <venue_id>",
        ["info"] = "info <code>", ["password"] = "password <code> <pwd>", ["venue-area"] = "venue-area <venue name>",
        ["rvenues"] = "rvenues [q] [district] [limit]", ["feeds"] = "feeds",
        ["channels"] = "channels", ["meta"] = "meta <court> <match_no> <game_no>", ["meta-default"] = "meta-default",
        ["director"] = "director <cam>（0 = 主机位）", ["reset"] = "reset", ["status"] = "status",
        ["upload"] = "upload <cam> <file.mp4>", ["poster"] = "poster <cam> <file.jpg>",
        ["clip"] = "clip <channel key> <seconds>",
        ["tasks"] = "tasks", ["task"] = "task <id>", ["task-action"] = "task-action <id> <action>",
        ["task-cmd"] = "task-cmd <id> <cmd>",
        ["task-set"] = "task-set <id> <match_code> <court> <action> <upload_to> <upload_type> [note]",
        ["cams"] = "cams", ["cam"] = "cam <index>", ["help"] = "help", ["quit"] = "quit",
    };

    /// <summary>
    /// Stays null when LiverecReceiver.Start gives null. Receiver commands then fail through
    /// Recv(), and other uses go through ?. .
    /// </summary>
    private static LiverecReceiver? _recv;
    private static CloudRelayFetcher? _relay;
    /// <summary>
    /// null! is used because Main assigns these fields before the command loop starts, and RunAsync
    /// is only reached from that loop.
    /// </summary>
    private static CloudStatusService _status = null!;
    private static NetfrontUploader _uploader = null!;
    private static LogReporter _reporter = null!;
    private static RecCtrlService _tasks = null!;
    /// <summary>最近一次显示的对局：score / post / pending 的默认 mid，clip 的比赛与局。</summary>
    private static RefereeSnapshot? _last;

    /// <summary>
    /// Thrown by the argument helpers and by commands that get bad arguments. Main catches it and
    /// prints the usage line for a[0].
    /// </summary>
    private sealed class UsageError : Exception { }

    public static async Task Main(string[] args)
    {
        // The first command-line argument, if there is one, is the config path. cfg is the same
        // object as AppConfig.Current.
        var cfg = AppConfig.Load(args.Length > 0 ? args[0] : null);
        // The reporter is created first because the log delegate below forwards every line to it.
        _reporter = new LogReporter { Endpoint = cfg.LogEndpoint, Token = cfg.LogToken };
        // Services log through this delegate, so each line is printed and also added to the
        // reporter as an event.
        Action<string> log = line => { Console.WriteLine(line); _reporter.AddEvent(line); };
        _reporter.Log = log;

        _recv = LiverecReceiver.Start();
        // Startup goes on even when the receiver fails. In that case "channels" shows receiver as
        // null, and meta, meta-default, director and reset report an error.
        Console.WriteLine(_recv != null ? $"收片服务已启动，端口 {cfg.LiverecPort}" : $"收片服务启动失败（端口 {cfg.LiverecPort}）");
        LanBeacon.Start();
        _status = new CloudStatusService(log);
        // The room-number provider passed here returns null every time.
        _uploader = new NetfrontUploader(() => null, log);   // 房间号：/rooms 或按场地号 + 比赛号拼接
        // The camera count falls back to 4 when the receiver did not start.
        _relay = CloudRelayFetcher.Start(cfg.RecUploadBase, cfg.RecToken, cfg.RecvRootEffective, cfg.Court, _recv?.MaxCam ?? 4);
        _tasks = new RecCtrlService(cfg);
        // Evaluated each time the reporter asks. It reads AppConfig.Current at that moment, so a
        // court and match code saved by resolve appear in the next snapshot. recv is 0 while the
        // receiver is down.
        _reporter.SnapshotProvider = () => new Dictionary<string, object>
        {
            ["court"] = AppConfig.Current.Court,
            ["match_code"] = AppConfig.Current.MatchCode,
            ["recv"] = _recv?.Received ?? 0,
            ["s122_online"] = _status.S122.Online,
            ["s124_online"] = _status.S124.Online,
        };
        // Started only after Log and SnapshotProvider are both set.
        _reporter.Start();
        Console.WriteLine("输入 help 查看命令");

        string? line;
        // ReadLine gives null at end of input, which ends the loop the same way quit does.
        while ((line = Console.ReadLine()) != null)
        {
            // Runs of spaces count as one, so arguments can't contain spaces. Only Rest and the
            // task-set note join the remaining words back together. For example, "venues  Grand
            // Park" gives Rest "Grand Park".
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (a.Length == 0) continue;
            if (a[0] == "quit") break;
            // Any other exception prints its message and the loop continues, so one failing
            // command doesn't end the program.
            try { await RunAsync(a); }
            catch (UsageError) { Console.WriteLine("用法：" + Usage[a[0]]); }
            catch (Exception ex) { Console.WriteLine("出错：" + ex.Message); }
        }

        // Reached after quit or end of input. _relay and _recv may be null, hence the ?. calls.
        _reporter.Dispose();
        _uploader.Dispose();
        _status.Dispose();
        _relay?.Dispose();
        LanBeacon.Stop();
        _recv?.Dispose();
    }

    /// <summary>
    /// A missing argument throws UsageError. Int also throws it for text that isn't an int, so "cam
    /// x" prints the usage line.
    /// </summary>
    private static string Arg(string[] a, int i) => i < a.Length ? a[i] : throw new UsageError();
    /// <summary>
    /// Opt returns null for a missing argument instead of throwing.
    /// </summary>
    private static string? Opt(string[] a, int i) => i < a.Length ? a[i] : null;
    private static int Int(string[] a, int i) => int.TryParse(Arg(a, i), out var n) ? n : throw new UsageError();
    /// <summary>
    /// Joins every word from position i onward with single spaces, and needs at least one word.
    /// </summary>
    private static string Rest(string[] a, int i) => i < a.Length ? string.Join(' ', a[i..]) : throw new UsageError();
    /// <summary>
    /// An explicit mid wins, then the Id of the last shown snapshot; with neither, the command
    /// fails with its usage line. For example, after load shows game 42, "score left" scores game
    /// 42.
    /// </summary>
    private static string LastMid(string[] a, int i) => Opt(a, i) ?? _last?.Id ?? throw new UsageError();
    private static LiverecReceiver Recv() => _recv ?? throw new InvalidOperationException("收片服务未启动");

    /// <summary>
    /// Strings print as they are, without quotes. Everything else is printed as JSON, and null
    /// prints as null.
    /// </summary>
    private static void Print(object? o) => Console.WriteLine(o is string s ? s : JsonSerializer.Serialize(o, PrintJson));

    /// <summary>
    /// Remembers a non-null snapshot as _last and passes it through. A null result keeps the
    /// previous one.
    /// </summary>
    private static RefereeSnapshot? Shown(RefereeSnapshot? s)
    {
        if (s != null) _last = s;
        return s;
    }

    /// <summary>
    /// Each case reads its arguments through the helpers before calling a service, so a missing or
    /// bad argument stops the command before any service is touched.
    /// </summary>
    private static async Task RunAsync(string[] a)
    {
        // cfg is the shared Current instance, so resolve's changes are visible to the reporter
        // snapshot.
        var cfg = AppConfig.Current;
        switch (a[0])
        {
            // ---- 裁判端（IsTestMatch 时为本地测试比赛） ----
            case "load": Print(Shown(await RefereeService.LoadAsync()) ?? (object)("没有对局 " + RefereeService.LastError)); break;
            case "list": Print(await RefereeService.ListMatchupsAsync()); break;
            // The match code comes from the saved config; only the mid is typed.
            case "matchup": Print(Shown(await RefereeService.LoadMatchupAsync(cfg.MatchCode, Arg(a, 1))) ?? (object)("没有对局 " + RefereeService.LastError)); break;
            case "resolve":
            {
                var (ok, name, court, count, msg) = await RefereeService.ResolveMatchAsync(Arg(a, 1), Arg(a, 2));
                // Only on success are the trimmed code and the court returned by the service
                // saved. That court replaces the configured one, even if it differs from the typed
                // court. A failure leaves the config unchanged.
                if (ok) { cfg.MatchCode = a[1].Trim(); cfg.Court = court; cfg.Save(); }
                Print(new { ok, name, court, count, msg });
                break;
            }
            case "score":
            {
                var side = Arg(a, 1);
                if (side is not ("left" or "right")) throw new UsageError();
                // The updated snapshot, when it is not null, becomes the new default game.
                var (ok, matchEnd, net, error, updated) = await RefereeService.ScoreAsync(LastMid(a, 2), side);
                Print(new { ok, matchEnd, net, error, updated = Shown(updated) });
                break;
            }
            case "post":
            {
                var path = Arg(a, 1);
                var fields = new Dictionary<string, string>();
                // Every word after the path must be key=value with a non-empty key. Only the first
                // '=' splits, so "a=b=c" gives key a and value "b=c", and "note=" gives an empty
                // value. A repeated key keeps its last value.
                foreach (var kv in a[2..])
                {
                    int eq = kv.IndexOf('=');
                    if (eq <= 0) throw new UsageError();
                    fields[kv[..eq]] = kv[(eq + 1)..];
                }
                // mid defaults to the last shown game only when no mid field was typed.
                if (!fields.ContainsKey("mid")) fields["mid"] = _last?.Id ?? throw new UsageError();
                var r = await RefereeService.PostStateAsync(path, fields);
                // Recorded before printing so that the snapshot inside the result becomes the
                // default game.
                Shown(r.Snapshot);
                Print(r);
                break;
            }
            case "auto":
            {
                var on = Arg(a, 1);
                if (on is not ("on" or "off")) throw new UsageError();
                // Sends the tournament of the last shown game, or null if no game has been shown
                // yet.
                Print(await RefereeService.RecorderAutoAsync(_last?.TournamentIdRaw, on == "on"));
                break;
            }
            // Sends the last shown game's tournament, the configured court and an optional device
            // id.
            case "presence": Print(await RefereeService.RecorderPresenceAsync(_last?.TournamentIdRaw, cfg.Court, Opt(a, 1))); break;
            case "pending": Print(await RefereeService.RecorderPendingIdsAsync(LastMid(a, 1))); break;
            case "decide": Print(await RefereeService.RecorderDecideAsync(Arg(a, 1), Arg(a, 2))); break;

            // ---- 场馆与比赛 ----
            case "login":
            {
                var (ok, msg) = await TournamentService.LoginAsync(Arg(a, 1), Arg(a, 2));
                Print(new { ok, msg });
                break;
            }
            case "venues": Print(await TournamentService.SearchVenuesAsync(Rest(a, 1))); break;
            case "areas": Print(await TournamentService.LoadAreaTreeAsync()); break;
            case "area-venues": Print(await TournamentService.VenuesInAreaAsync(Arg(a, 1), Opt(a, 2))); break;
            case "groups": Print(await TournamentService.GroupsInVenueAsync(Arg(a, 1))); break;
            case "group-matches": Print(await TournamentService.MatchesInGroupAsync(Arg(a, 1))); break;
            case "venue-matches": Print(await TournamentService.MatchesInVenueAsync(Arg(a, 1))); break;
            case "info": Print(await TournamentService.ResolveAsync(Arg(a, 1))); break;
            case "password": Print(await TournamentService.VerifyPasswordAsync(Arg(a, 1), Arg(a, 2))); break;
            case "venue-area":
            {
                // Rest joins the remaining words, so venue names made of several words work.
                var (province, city, district) = await TournamentService.AreaOfVenueAsync(Rest(a, 1));
                Print(new { province, city, district });
                break;
            }
            case "rvenues":
            {
                // limit stays 0 when it is not given, and a non-number in the third place is a
                // usage error. The arguments are positional: a limit needs both q and district
                // before it, e.g. "rvenues park east 20".
                int limit = 0;
                if (a.Length > 3 && !int.TryParse(a[3], out limit)) throw new UsageError();
                Print(await TournamentService.ReconlineVenuesAsync(Opt(a, 1) ?? "", Opt(a, 2) ?? "", limit));
                break;
            }
            case "feeds": Print(await LiveStreamService.LoadFeedsAsync()); break;

            // ---- 收片 / 云中继 ----
            case "channels":
                // A service that isn't running shows as null rather than failing the command.
                Print(new
                {
                    receiver = _recv == null ? null : new { _recv.Channels, _recv.RecStates, _recv.MainDev, _recv.Received, _recv.LastError },
                    relay = _relay == null ? null : new { _relay.Channels, _relay.RecStates, _relay.LastError },
                });
                break;
            // Court and game number must be ints, while the match number stays text.
            case "meta": Recv().SetMatchMeta(Int(a, 1), Arg(a, 2), Int(a, 3)); Print("ok"); break;
            case "meta-default": Recv().SetMatchDefault(); Print("ok"); break;
            case "director":
            {
                int cam = Int(a, 1);
                // Recv() throws when the receiver is down, so the uploader is then told nothing.
                Recv().SetDirector(cam);
                // The second argument is true only for cam 0.
                _uploader.SendDirector(cam, cam == 0);
                Print("ok");
                break;
            }
            case "reset": Recv().ResetPositions(); Print("ok"); break;

            // ---- 云端状态 / 上传 ----
            case "status":
                Print(new
                {
                    s122 = SnapView(_status.S122),
                    s124 = SnapView(_status.S124),
                    upload = new { _uploader.SegCount, _uploader.PosterCount, _uploader.LastError },
                    report = new { _reporter.LastOk, _reporter.LastError },
                });
                break;
            // Only the path is queued; the file isn't opened or checked here.
            case "upload": _uploader.EnqueueSeg(Int(a, 1), Arg(a, 2)); Print("已入队"); break;
            case "poster":
            {
                int cam = Int(a, 1);
                // The image is read fully here, so a missing file fails the command with the IO
                // message before anything is queued.
                _uploader.EnqueuePoster(cam, File.ReadAllBytes(Arg(a, 2)));
                Print("已入队");
                break;
            }
            case "clip":
            {
                var key = Arg(a, 1);
                int seconds = Int(a, 2);
                // The receiver's channels are searched first, by key and ignoring case. The relay
                // is asked, with the key as typed, when no channel matches or the matching channel
                // has no LatestFile.
                var file = _recv?.Channels.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))?.LatestFile
                           ?? _relay?.LatestFile(key);
                if (string.IsNullOrEmpty(file)) { Print("没有该通道：" + key); break; }
                // The match and game numbers come from the last shown snapshot, or "" if none. The
                // clipper's log lines go only to the console, not to the reporter. A null result
                // prints the failure text.
                Print(ReplayClipper.SaveClip(file, seconds, cfg.RecvRootEffective, cfg.Court, _last?.MatchNo ?? "", _last?.GameNo ?? "", key, Console.WriteLine)
                      ?? "回放保存失败");
                break;
            }

            // ---- rec_tasks ----
            case "tasks": Print(await _tasks.ReadAllAsync()); break;
            // The cast to object lets ?? fall back to a string when no task is found.
            case "task": Print((object?)await _tasks.ReadByIdAsync(Int(a, 1)) ?? "没有该任务"); break;
            case "task-action": await _tasks.UpdateActionOnlyAsync(Int(a, 1), Arg(a, 2)); Print("ok"); break;
            case "task-cmd": await _tasks.UpdateSessionCmdAsync(Int(a, 1), Arg(a, 2)); Print("ok"); break;
            case "task-set":
            {
                // IssuedBy is always "referee", and Note is the rest of the line or null. Court
                // must be an int. All arguments, including Int(a, 1), are checked before
                // UpdateByIdAsync runs.
                var t = new RecTask
                {
                    MatchCode = Arg(a, 2), Court = Int(a, 3), Action = Arg(a, 4), UploadTo = Arg(a, 5), UploadType = Arg(a, 6),
                    IssuedBy = "referee", Note = a.Length > 7 ? string.Join(' ', a[7..]) : null,
                };
                await _tasks.UpdateByIdAsync(Int(a, 1), t);
                Print("ok");
                break;
            }

            // ---- 摄像头 ----
            case "cams": Print(CameraCapture.EnumerateDevices()); break;
            case "cam":
            {
                // using disposes the capture when the case ends, including after a failed Open.
                using var cap = new CameraCapture();
                if (!cap.Open(Int(a, 1))) { Print("摄像头打开失败"); break; }
                // BGRA uses 4 bytes per pixel, so width is stride / 4 and height is bytes /
                // stride. For example, stride 5120 and 3,686,400 bytes give 1280x720.
                Print(cap.TryReadBgra(out var px, out var stride) ? $"一帧 {stride / 4}x{px.Length / stride}" : "读帧失败");
                break;
            }

            case "help": Print(string.Join(Environment.NewLine, Usage.Values)); break;
            // An unknown command prints a hint instead of throwing, so no usage lookup happens.
            default: Print("未知命令：" + a[0] + "（输入 help 查看）"); break;
        }
    }

    /// <summary>
    /// Adds hot and critical using this class's thresholds (80 % CPU or 90 % memory for hot, 95 %
    /// CPU for critical) next to the raw Snap values.
    /// </summary>
    private static object SnapView(CloudStatusService.Snap s) => new
    {
        s.Online, s.CpuText, s.MemText, hot = s.IsHot(CpuWarn, MemWarn), critical = s.IsCritical(CpuHigh),
        s.Load1, s.Cores, s.ActiveJobs, s.MaxJobs, s.Err,
    };
}
