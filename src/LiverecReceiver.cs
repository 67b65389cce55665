/*
 * Runs an HTTP service that takes live video segments uploaded by recording devices, saves them
 * per camera position, and hands out camera positions on each court. Start binds the listener and
 * launches two background loops, one that accepts requests and one that sweeps silent devices,
 * both stopped by the same token. HandleAsync routes each request by method and path. Segment
 * uploads are parsed as multipart, checked against the current owner of their position, written to
 * disk, and recorded in the shared state. The reply may carry one recording command for the
 * device. The ports, reserve and heartbeat routes, together with Sweep, keep the owner and
 * reservation tables current, and every shared table is read and written under _stateLock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace JudgeMonitor.Services;

public sealed class LiverecReceiver : IDisposable
{
    /// <summary>
    /// Route prefixes. HandleAsync lowercases the request path and tests each prefix with
    /// StartsWith, so any path that continues past a prefix still reaches that handler.
    /// </summary>
    public const string PathSeg = "/recorder/live/seg";
    public const string PathHandshake = "/api/handshake";
    public const string PathPorts = "/recorder/live/ports";
    public const string PathReserve = "/recorder/live/reserve";
    public const string PathShot = "/recorder/live/shot";
    public const string PathDirector = "/recorder/live/director";
    public const int ShotKeep = 40;

    public const string PathHeartbeat = "/recorder/live/heartbeat";
    private const string Crlf = "\r\n";

    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _stateLock = new();
    /// <summary>
    /// Latest segment per tag, where a tag looks like "c2_cam3". _channelOrder records each tag
    /// once, when it is first seen, so Channels and RecStates list tags in a stable order.
    /// </summary>
    private readonly Dictionary<string, LiveChannelItem> _channels = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _channelOrder = new();

    private readonly Dictionary<string, (string Path, DateTime At)> _shots = new(StringComparer.OrdinalIgnoreCase);

    private Task? _loop, _sweep;

    private string _sessionDir = "";
    private DateTime _sessionStart;

    /// <summary>
    /// Maps a tag such as "c1_cam2" to the device that owns that position. Uploading a segment
    /// claims ownership; reserve, heartbeat, Sweep, ResetPositions and a stale check in
    /// OwnedByOther remove it.
    /// </summary>
    private readonly Dictionary<string, string> _owners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reservations use the key "{court}:{cam}", a different format from the owner tags, so code
    /// that relates the two tables converts between them (see DropReserve). An entry counts only
    /// until its Until time, which is ReserveTtlSec after it was made.
    /// </summary>
    private readonly Dictionary<string, (string Dev, DateTime Until)> _reserves = new(StringComparer.OrdinalIgnoreCase);
    private const int ReserveTtlSec = 300;
    /// <summary>
    /// Holds the last time each device was touched. Sweep frees the positions of any device that
    /// has been silent longer than HeartbeatTimeoutSec.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastSeen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds whether each device's last segment reported rec=1. RecStates reads it.
    /// </summary>
    private readonly Dictionary<string, bool> _recActual = new(StringComparer.OrdinalIgnoreCase);
    private const int StaleSec = 600;
    private const int HeartbeatTimeoutSec = 60;

    /// <summary>
    /// Every device id that has uploaded a segment. The code here only ever adds to this set.
    /// SetMatchDefault and MainDev read it.
    /// </summary>
    private readonly HashSet<string> _knownDevs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented by ResetPositions and echoed in the ports and heartbeat replies, so a device can
    /// detect a reset by comparing the number with the one it saw last.
    /// </summary>
    private long _resetSeq;

    /// <summary>
    /// Devices owed a single "rec_default" command, which is delivered in the reply to their next
    /// segment.
    /// </summary>
    private readonly HashSet<string> _recDefaultPending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The court|match|game signature last sent to each device in a rec_start command, so the
    /// command is sent only once per change of match data.
    /// </summary>
    private readonly Dictionary<string, string> _lastMetaSig = new(StringComparer.OrdinalIgnoreCase);
    private MatchMeta? _matchMeta;

    /// <summary>
    /// An empty value means no camera is selected; the director route reports this as "main".
    /// </summary>
    private string _directorCam = "";

    private string _root = @"D:\裁判录像";
    private string _name = "裁判端";

    public event Action<string, string>? SegmentReceived;

    /// <summary>
    /// Valid camera numbers run from 1 to MaxCam. MainDev separately looks at the cam0 tag.
    /// </summary>
    public int MaxCam { get; set; } = 4;

    private sealed record MatchMeta(int Court, string MatchNo, int GameNo);

    public string? LatestShot(string tag) => null;

    public const int LiveKeepFiles = 10;

    public string? LatestFile { get; private set; }
    public string? LatestLabel { get; private set; }

    /// <summary>
    /// Returns a copy made under the lock, in first-seen order. Keys that have no channel entry are
    /// skipped.
    /// </summary>
    public IReadOnlyList<LiveChannelItem> Channels { get { lock (_stateLock) { var list = new List<LiveChannelItem>(_channelOrder.Count); foreach (var k in _channelOrder) if (_channels.TryGetValue(k, out var c)) list.Add(c); return list; } } }

    /// <summary>
    /// Clearing _lastMetaSig makes every device receive a fresh rec_start with the new data on its
    /// next segment. Clearing the pending set cancels any rec_default still queued.
    /// </summary>
    public void SetMatchMeta(int court, string matchNo, int gameNo)
    {
        lock (_stateLock) { _matchMeta = new MatchMeta(court, matchNo ?? "", gameNo); _recDefaultPending.Clear(); _lastMetaSig.Clear(); }
        Log($"[recv] SetMatchMeta court={court} mt={matchNo} g={gameNo}");
    }

    /// <summary>
    /// Queues rec_default for every known device. Clearing _lastMetaSig means that if SetMatchMeta
    /// is called again, even with the same values, rec_start is sent again.
    /// </summary>
    public void SetMatchDefault()
    {
        lock (_stateLock)
        {
            _matchMeta = null;
            foreach (var d in _knownDevs) if (d.Length > 0) _recDefaultPending.Add(d);
            _lastMetaSig.Clear();
        }
        Log("[recv] SetMatchDefault（比赛结束/换局，手机切回默认目录）");
    }

    /// <summary>
    /// Any number outside 1..MaxCam clears the selection. With the default MaxCam of 4, both 0 and
    /// 5 give "" and are reported as "main".
    /// </summary>
    public void SetDirector(int camNo)
    {
        string cur = camNo >= 1 && camNo <= MaxCam ? $"cam{camNo}" : "";
        lock (_stateLock) { _directorCam = cur; }
        Log($"[recv] SetDirector cam={(cur.Length > 0 ? cur : "main")}");
    }

    /// <summary>
    /// Drops every ownership and reservation, plus any queued commands. The larger _resetSeq lets
    /// polling devices notice the reset.
    /// </summary>
    public void ResetPositions()
    {
        lock (_stateLock) { _owners.Clear(); _reserves.Clear(); _lastMetaSig.Clear(); _recDefaultPending.Clear(); _resetSeq++; }
        Log($"[recv] ResetPositions → 已清空全部机位占用，resetSeq={_resetSeq}");
    }

    /// <summary>
    /// Empty device ids are never recorded, so anonymous requests never enter _lastSeen and Sweep
    /// never considers them.
    /// </summary>
    private void Touch(string dev)
    {
        if (dev.Length == 0) return;
        lock (_stateLock) { _lastSeen[dev] = DateTime.Now; }
    }

    /// <summary>
    /// Sweeps every 10 s. Cancelling the token makes Task.Delay throw; the catch turns that into
    /// the end of the loop.
    /// </summary>
    private async Task SweepLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(10000, ct); } catch { break; }
            if (ct.IsCancellationRequested) break;
            Sweep();
        }
    }

    /// <summary>
    /// Example: a device last touched 61 s ago exceeds the 60 s limit, so it is removed from
    /// _lastSeen and loses every owned tag and every reservation. The list of dead devices is built
    /// inside the lock but logged after the lock is released.
    /// </summary>
    private void Sweep()
    {
        List<string> dead;
        lock (_stateLock)
        {
            var now = DateTime.Now;
            // ToList materialises the keys first, because the loop below removes entries from the
            // dictionaries being queried.
            dead = _lastSeen.Where(kv => (now - kv.Value).TotalSeconds > HeartbeatTimeoutSec).Select(kv => kv.Key).ToList();
            foreach (var dev in dead)
            {
                _lastSeen.Remove(dev);
                // ToList here also takes a snapshot of the matching keys before _owners is
                // modified.
                foreach (var o in _owners.Where(o => o.Value == dev).Select(o => o.Key).ToList()) _owners.Remove(o);
                foreach (var r in _reserves.Where(r => r.Value.Dev == dev).Select(r => r.Key).ToList()) _reserves.Remove(r);
            }
        }
        if (dead.Count > 0) Log($"[recv] Sweep 释放僵尸设备: {string.Join(",", dead)}（超时 {HeartbeatTimeoutSec}s 无握手）");
    }

    /// <summary>
    /// Turns "c1_cam3" into "cam3" for the p= field of rec_start. Any tag that does not fit that
    /// form, for example one built from a negative court number, is returned unchanged.
    /// </summary>
    private static string CamOf(string tag)
    {
        var m = Regex.Match(tag, @"^c\d+_cam(\d+)$");
        return m.Success ? "cam" + m.Groups[1].Value : tag;
    }

    public int Received { get; private set; }
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Returns the owner of the configured court's cam0 tag. If there is none, it returns the first
    /// known device in HashSet enumeration order, or "" when no device is known. The court defaults
    /// to "1" when the config value is null.
    /// </summary>
    public string MainDev
    {
        get
        {
            lock (_stateLock)
            {
                string court = (AppConfig.Current.Court ?? "1").Trim();
                if (_owners.TryGetValue($"c{court}_cam0", out var d) && d.Length > 0) return d;
                foreach (var dd in _knownDevs) if (dd.Length > 0) return dd;
                return "";
            }
        }
    }

    /// <summary>
    /// A channel counts as recording only if it has an owner and that owner's most recent segment
    /// carried rec=1.
    /// </summary>
    public IReadOnlyList<RecChannelState> RecStates
    {
        get
        {
            lock (_stateLock)
            {
                var list = new List<RecChannelState>(_channelOrder.Count);
                foreach (var key in _channelOrder)
                {
                    if (!_channels.TryGetValue(key, out var _)) continue;
                    string dev = _owners.TryGetValue(key, out var d) ? d : "";
                    // Channels with no owner get dev "" and are reported as not recording.
                    bool rec = dev.Length > 0 && _recActual.TryGetValue(dev, out var v) && v;
                    list.Add(new RecChannelState(key, dev, rec));
                }
                return list;
            }
        }
    }

    /// <summary>
    /// Returns null when binding fails, so callers must check the result. Both loops share _cts,
    /// which lets Dispose stop them together.
    /// </summary>
    public static LiverecReceiver? Start(int port, string rootDir, string name)
    {
        var recv = new LiverecReceiver
        {
            _root = string.IsNullOrWhiteSpace(rootDir) ? @"D:\裁判录像" : rootDir,
            _name = name
        };
        if (!recv.Bind(port)) return null;
        recv._loop = Task.Run(() => recv.ListenLoopAsync(recv._cts.Token));
        recv._sweep = Task.Run(() => recv.SweepLoopAsync(recv._cts.Token));
        return recv;
    }

    public static LiverecReceiver? Start() => Start(AppConfig.Current.LiverecPort, AppConfig.Current.RecvRootEffective, AppConfig.Current.RecvName);

    /// <summary>
    /// Each prefix is added inside its own try, so a prefix that is rejected does not stop the
    /// others. The specific LAN-address and loopback prefixes are added only on Windows. The
    /// wildcard prefix is added on every platform.
    /// </summary>
    private bool Bind(int port)
    {
        var added = new List<string>();
        try
        {
            _listener.Prefixes.Clear();
            var lan = FirstLanIp();
            if (lan != null && OperatingSystem.IsWindows()) { try { _listener.Prefixes.Add($"http://{lan}:{port}/"); } catch { } }
            try { _listener.Prefixes.Add($"http://*:{port}/"); } catch { }
            if (OperatingSystem.IsWindows()) { try { _listener.Prefixes.Add($"http://127.0.0.1:{port}/"); } catch { } }
            _listener.Start();
            // Copies the prefixes actually registered, for the startup log line.
            added.AddRange(_listener.Prefixes);
            Log($"[recv] 收片服务已启动 端口={port} 前缀=[{string.Join(",", added)}]");
            return true;
        }
        catch (Exception ex)
        {
            LastError = $"收片服务启动失败：{ex.GetType().Name} {ex.Message}";
            Log($"[recv] ★ 收片服务启动失败：{ex.GetType().Name} {ex.Message}");
            // Closes the listener on failure, so a failed instance holds no port.
            try { _listener.Close(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Cancelling first ends the sweep loop. Stopping the listener makes the pending
    /// GetContextAsync throw, which ends ListenLoopAsync through its catch.
    /// </summary>
    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        try { _listener.Close(); } catch { }
    }

    /// <summary>
    /// Each request runs on its own task and is not awaited, so a slow upload does not block new
    /// connections. Because requests run concurrently, every handler reaches shared state through
    /// _stateLock. The token is checked only between requests.
    /// </summary>
    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch { break; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    /// <summary>
    /// Byte values that MultiPart uses to find boundaries, part separators and the blank line
    /// ending each part header.
    /// </summary>
    private const byte CR = (byte)'\r', LF = (byte)'\n', DASH = (byte)'-';
    private static readonly byte[] CrlfCrlf = { CR, LF, CR, LF };

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            // Lowercasing makes route matching case-insensitive. A request without a URL gets an
            // empty path and falls through to 404.
            string path = (req.Url?.AbsolutePath ?? "").ToLowerInvariant();

            // The handshake reply reports the LAN URL, the port, the receiver name, the configured
            // court and how many segments have been stored so far.
            if (req.HttpMethod == "GET" && path.StartsWith(PathHandshake))
                await WriteJsonAsync(ctx, 200, "{\"ok\":true,\"role\":\"liverec-recv\"" +
                    ",\"url\":" + Str(HandshakeUrl()) + ",\"port\":" + AppConfig.Current.LiverecPort +
                    ",\"name\":" + Str(_name) + ",\"court\":" + AppConfig.Current.Court +
                    ",\"recv\":" + Received + "}").ConfigureAwait(false);
            else if (req.HttpMethod == "GET" && path.StartsWith(PathPorts))
                await HandlePortsAsync(ctx).ConfigureAwait(false);
            else if (req.HttpMethod == "POST" && path.StartsWith(PathReserve))
                await HandleReserveAsync(ctx).ConfigureAwait(false);
            else if (req.HttpMethod == "POST" && path.StartsWith(PathHeartbeat))
                await HandleHeartbeatAsync(ctx).ConfigureAwait(false);
            else if (req.HttpMethod == "POST" && path.StartsWith(PathSeg))
                await HandleSegAsync(ctx).ConfigureAwait(false);
            else if (req.HttpMethod == "POST" && path.StartsWith(PathShot))
                await HandleShotAsync(ctx).ConfigureAwait(false);
            else if (req.HttpMethod == "GET" && path.StartsWith(PathDirector))
            {
                string dc;
                // The director camera is read under the lock because SetDirector may change it
                // from another thread.
                lock (_stateLock) { dc = _directorCam.Length > 0 ? _directorCam : "main"; }
                await WriteJsonAsync(ctx, 200, "{\"ok\":true,\"cam\":" + Str(dc) + "}").ConfigureAwait(false);
            }
            else await WriteJsonAsync(ctx, 404, "{\"ok\":false,\"error\":\"not found\"}").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception in a handler becomes a 500 reply. The inner try absorbs the case where
            // the response has already been closed.
            LastError = ex.Message;
            Log($"[recv] 处理异常 {ex}");
            try { await WriteJsonAsync(ctx, 500, "{\"ok\":false,\"error\":\"internal\"}").ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Buffers the upload, parses it, rejects it if another active device owns the position, saves
    /// the file, then updates shared state. The reply echoes seq and may carry one command.
    /// </summary>
    private async Task HandleSegAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string? boundary = ExtractBoundary(req.ContentType ?? "");
        if (boundary == null) { LastError = "没有 multipart boundary"; await WriteJsonAsync(ctx, 400, "{\"ok\":false,\"error\":\"bad content-type\"}").ConfigureAwait(false); return; }

        byte[] body;
        using (var ms = new MemoryStream())
        {
            // The whole body is held in memory before parsing, because MultiPart works on a byte
            // array.
            await req.InputStream.CopyToAsync(ms).ConfigureAwait(false);
            body = ms.ToArray();
        }
        // An empty body is answered with ok and changes no state.
        if (body.Length == 0) { await WriteJsonAsync(ctx, 200, "{\"ok\":true}").ConfigureAwait(false); return; }

        var parts = MultiPart.Parse(body, boundary);
        var file = parts.FirstOrDefault(p => p.IsFile);
        // Part is a struct, so FirstOrDefault gives a default value with null Data when no part
        // has a filename.
        if (file.Data == null || file.Data.Length == 0)
        {
            LastError = "分片里没有 file 段（multipart 解析失败）";
            Log($"[recv] 收到一片但没 file 段，长度={body.Length}");
            await WriteJsonAsync(ctx, 200, "{\"ok\":true}").ConfigureAwait(false); return;
        }
        var fields = MultiPart.ToFieldMap(parts);

        string title = TitleOf(fields);
        // Example: court=2 and cam=3 give "c2_cam3". Missing or non-numeric fields become 0,
        // giving "c0_cam0".
        string tag = TagOf(fields);
        string dev = fields.TryGetValue("device_id", out var d) ? d.Trim() : "";

        // A rejected upload still gets HTTP 200, with ok=false, reason "cam_taken", and the
        // current owner in "by".
        if (OwnedByOther(tag, dev))
        {
            string? own = null; lock (_stateLock) { _owners.TryGetValue(tag, out own); }
            Log($"[recv] 机位被占用拒收 tag={tag} 现主={own} 来主={dev}");
            await WriteJsonAsync(ctx, 200, "{\"ok\":false,\"reason\":\"cam_taken\",\"error\":\"cam_taken\",\"by\":" + Str(own ?? "") + "}").ConfigureAwait(false);
            return;
        }

        // SaveSegment returns null when the cam number is out of range or the write fails. The
        // device still gets ok, but no state changes.
        string? path = SaveSegment(fields, file.Data, tag);
        if (path == null) { await WriteJsonAsync(ctx, 200, "{\"ok\":true}").ConfigureAwait(false); return; }

        string cmd = "";
        lock (_stateLock)
        {
            Received++;
            LatestFile = path;
            LatestLabel = title;
            // Records the tag's position in the order before the entry is written, so that only
            // new tags are appended.
            if (!_channels.ContainsKey(tag)) _channelOrder.Add(tag);
            _channels[tag] = new LiveChannelItem(tag, title, path, DateTime.Now);
            // Uploading claims the position. Once OwnedByOther has passed, the latest uploader
            // becomes the owner, and any reservation it held for that position is dropped.
            if (dev.Length > 0) _owners[tag] = dev;
            if (dev.Length > 0) DropReserve(tag, dev);
            LastError = "";

            if (dev.Length > 0)
            {
                _knownDevs.Add(dev);
                // Touch takes _stateLock again. This works because C# lock is re-entrant on the
                // same thread.
                Touch(dev);
                bool recOn = fields.TryGetValue("rec", out var ro) && ro.Trim() == "1";
                _recActual[dev] = recOn;
                // Only one command fits in a reply, and a queued rec_default takes precedence. Any
                // rec_start then waits for the following segment.
                if (_recDefaultPending.Contains(dev))
                {
                    cmd = "rec_default";
                    _recDefaultPending.Remove(dev);
                }
                else if (_matchMeta != null)
                {
                    // Example: court 1, match "A12", game 2 give the signature "1|A12|2". For tag
                    // c1_cam3 the command is "rec_start|c=1|mt=A12|g=2|p=cam3".
                    string sig = $"{_matchMeta.Court}|{_matchMeta.MatchNo}|{_matchMeta.GameNo}";
                    if (!_lastMetaSig.TryGetValue(dev, out var old) || old != sig)
                    {
                        cmd = $"rec_start|c={_matchMeta.Court}|mt={Uri.EscapeDataString(_matchMeta.MatchNo)}|g={_matchMeta.GameNo}|p={CamOf(tag)}";
                        _lastMetaSig[dev] = sig;
                    }
                }
            }
        }

        // The event is raised after the lock is released, so handlers run without holding
        // _stateLock.
        SegmentReceived?.Invoke(title, path);
        // seq is copied from the form field as it stands, and "-1" is used when the field is
        // missing.
        string jr = "{\"ok\":true,\"seq\":" + (fields.TryGetValue("seq", out var s) ? s : "-1") + (cmd.Length > 0 ? ",\"cmd\":\"" + cmd + "\"" : "") + "}";
        await WriteJsonAsync(ctx, 200, jr).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads and discards the request body, and always replies that shots are disabled.
    /// </summary>
    private async Task HandleShotAsync(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            using (var ms = new MemoryStream()) { await req.InputStream.CopyToAsync(ms).ConfigureAwait(false); }
        }
        catch { }
        await WriteJsonAsync(ctx, 200, "{\"ok\":true,\"shot\":\"disabled\"}").ConfigureAwait(false);
    }

    /// <summary>
    /// Example: court 1, MaxCam 4, another active device owns c1_cam2, and the caller holds
    /// reservation "1:3". The reply is taken [2], free [1,3,4] and myCam 3.
    /// </summary>
    private async Task HandlePortsAsync(HttpListenerContext ctx)
    {
        string q = (ctx.Request.Url?.Query ?? "").TrimStart('?');
        // A missing court becomes 0, and the positions are then checked as "c0_camN".
        int court = QInt(q, "court");
        string dev = QStr(q, "device_id").Trim();
        var taken = new List<int>();
        for (int cam = 1; cam <= MaxCam; cam++)
        {
            string tag = $"c{court}_cam{cam}";
            string resKey = $"{court}:{cam}";
            bool busy = OwnedByOther(tag, dev);
            // A reservation blocks a position only while it has not expired and only when it
            // belongs to someone else.
            lock (_stateLock) { if (!busy && _reserves.TryGetValue(resKey, out var r) && r.Until > DateTime.Now && r.Dev != dev) busy = true; }
            if (busy) taken.Add(cam);
        }
        var free = new List<int>();
        for (int cam = 1; cam <= MaxCam; cam++) if (!taken.Contains(cam)) free.Add(cam);

        int mine = 0;
        lock (_stateLock)
        {
            // myCam is the number of the first owned tag found. If the device owns nothing, its
            // first reservation is used instead. 0 means the device holds nothing.
            foreach (var o in _owners) if (o.Value == dev) { var m = Regex.Match(o.Key, @"cam(\d+)$"); if (m.Success) { mine = int.Parse(m.Groups[1].Value); break; } }
            if (mine == 0) foreach (var r in _reserves) if (r.Value.Dev == dev) { var m = Regex.Match(r.Key, @":(\d+)$"); if (m.Success) { mine = int.Parse(m.Groups[1].Value); break; } }
        }
        Touch(dev);
        await WriteJsonAsync(ctx, 200, "{\"ok\":true,\"court\":" + court + ",\"maxCam\":" + MaxCam + ",\"taken\":" + Arr(taken) + ",\"free\":" + Arr(free) + ",\"myCam\":" + mine + ",\"reset\":" + _resetSeq + "}").ConfigureAwait(false);
    }

    /// <summary>
    /// The device first gives up every position and reservation it holds. A request that is then
    /// refused leaves it holding nothing, and the reply lists the free cameras.
    /// </summary>
    private async Task HandleReserveAsync(HttpListenerContext ctx)
    {
        string body;
        using (var ms = new MemoryStream()) { await ctx.Request.InputStream.CopyToAsync(ms).ConfigureAwait(false); body = Encoding.UTF8.GetString(ms.ToArray()); }
        int court = JInt(body, "court"), cam = JInt(body, "cam");
        string dev = JStr(body, "device_id").Trim();
        // The court must be positive, the cam must be in 1..MaxCam, and the device id must not be
        // empty; otherwise the reply is 400.
        if (court <= 0 || cam < 1 || cam > MaxCam || dev.Length == 0) { await WriteJsonAsync(ctx, 400, "{\"ok\":false,\"error\":\"bad params\"}").ConfigureAwait(false); return; }
        string tag = $"c{court}_cam{cam}";
        string resKey = $"{court}:{cam}";

        lock (_stateLock)
        {
            foreach (var k in _owners.Where(o => o.Value == dev).Select(o => o.Key).ToList()) _owners.Remove(k);
            foreach (var k in _reserves.Where(r => r.Value.Dev == dev).Select(r => r.Key).ToList()) _reserves.Remove(k);
        }
        // The check and the write happen under one lock, so two devices racing for the same
        // position cannot both succeed.
        bool busy; lock (_stateLock) { busy = OwnedByOther(tag, dev) || (_reserves.TryGetValue(resKey, out var r) && r.Until > DateTime.Now && r.Dev != dev); if (!busy) _reserves[resKey] = (dev, DateTime.Now.AddSeconds(ReserveTtlSec)); }
        if (busy) { var free = FreeCams(court, dev); await WriteJsonAsync(ctx, 200, $"{{\"ok\":false,\"reason\":\"taken\",\"free\":{Arr(free)}}}").ConfigureAwait(false); return; }

        Touch(dev);
        await WriteJsonAsync(ctx, 200, "{\"ok\":true,\"cam\":" + cam + "}").ConfigureAwait(false);
    }

    /// <summary>
    /// The heartbeat keeps the device alive and releases every position except the one it reports.
    /// Example: court 1, cam 2 keeps "c1_cam2" and "1:2". A cam of 0 releases everything.
    /// </summary>
    private async Task HandleHeartbeatAsync(HttpListenerContext ctx)
    {
        string body;
        using (var ms = new MemoryStream()) { await ctx.Request.InputStream.CopyToAsync(ms).ConfigureAwait(false); body = Encoding.UTF8.GetString(ms.ToArray()); }
        string dev = JStr(body, "device_id").Trim();
        int cam = JInt(body, "cam");
        int court = JInt(body, "court");
        Touch(dev);
        if (dev.Length > 0)
        {
            string keepOwner = cam > 0 ? $"c{court}_cam{cam}" : "";
            string keepReserve = cam > 0 ? $"{court}:{cam}" : "";
            lock (_stateLock)
            {
                foreach (var k in _owners.Where(o => o.Value == dev && o.Key != keepOwner).Select(o => o.Key).ToList()) _owners.Remove(k);
                foreach (var k in _reserves.Where(r => r.Value.Dev == dev && r.Key != keepReserve).Select(r => r.Key).ToList()) _reserves.Remove(k);
            }
        }
        // myCam is found the same way as in HandlePortsAsync: first an owned tag, then a
        // reservation, otherwise 0.
        int myCam = 0;
        lock (_stateLock)
        {
            foreach (var o in _owners) if (o.Value == dev) { var m = Regex.Match(o.Key, @"cam(\d+)$"); if (m.Success) { myCam = int.Parse(m.Groups[1].Value); break; } }
            if (myCam == 0) foreach (var r in _reserves) if (r.Value.Dev == dev) { var m = Regex.Match(r.Key, @":(\d+)$"); if (m.Success) { myCam = int.Parse(m.Groups[1].Value); break; } }
        }
        await WriteJsonAsync(ctx, 200, $"{{\"ok\":true,\"reset\":{_resetSeq},\"myCam\":{myCam}}}").ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when a different device owns the tag and that tag's channel received a
    /// segment within StaleSec. A stale owner, or one with no channel entry, is removed here as a
    /// side effect. An empty caller id is never blocked.
    /// </summary>
    private bool OwnedByOther(string tag, string dev)
    {
        if (string.IsNullOrEmpty(dev)) return false;
        lock (_stateLock)
        {
            if (_owners.TryGetValue(tag, out var cur) && cur != dev)
            {
                if (_channels.TryGetValue(tag, out var ch) && (DateTime.Now - ch.UpdatedAt).TotalSeconds < StaleSec) return true;
                _owners.Remove(tag);
            }
        }
        return false;
    }

    /// <summary>
    /// Lists the cameras the caller could take, using the same test as the reserve check: owned by
    /// another active device, or holding an unexpired reservation from someone else.
    /// </summary>
    private List<int> FreeCams(int court, string dev)
    {
        var free = new List<int>();
        for (int cam = 1; cam <= MaxCam; cam++)
        {
            string tag = $"c{court}_cam{cam}";
            string resKey = $"{court}:{cam}";
            bool busy;
            lock (_stateLock) { busy = OwnedByOther(tag, dev) || (_reserves.TryGetValue(resKey, out var r) && r.Until > DateTime.Now && r.Dev != dev); }
            if (!busy) free.Add(cam);
        }
        return free;
    }

    /// <summary>
    /// Converts a tag to a reservation key, for example "c2_cam3" to "2:3", and removes the
    /// reservation only if it belongs to dev. The only caller already holds _stateLock.
    /// </summary>
    private void DropReserve(string tag, string dev)
    {
        var m = Regex.Match(tag, @"^c(\d+)_cam(\d+)$");
        if (!m.Success) return;
        string resKey = $"{m.Groups[1].Value}:{m.Groups[2].Value}";
        if (_reserves.TryGetValue(resKey, out var r) && r.Dev == dev) _reserves.Remove(resKey);
    }

    /// <summary>
    /// These helpers use regular expressions and take the first match. Missing keys give 0 or "".
    /// The digit-only patterns read "-1" as missing. A run of digits too large for an int makes
    /// int.Parse throw, which HandleAsync turns into a 500 reply.
    /// </summary>
    private static int QInt(string q, string key) { var m = Regex.Match(q, $@"(?:^|&){key}=(\d+)"); return m.Success ? int.Parse(m.Groups[1].Value) : 0; }
    private static string QStr(string q, string key) { var m = Regex.Match(q, $@"(?:^|&){key}=([^&]*)"); return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : ""; }
    private static int JInt(string json, string key) { var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\\d+)"); return m.Success ? int.Parse(m.Groups[1].Value) : 0; }
    /// <summary>
    /// Only the \" and \\ escapes are undone. Other escape sequences are kept as literal text.
    /// </summary>
    private static string JStr(string json, string key) { var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""); return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\") : ""; }
    /// <summary>
    /// Example: [1,3] becomes "[1,3]", and an empty list becomes "[]".
    /// </summary>
    private static string Arr(List<int> xs) { if (xs.Count == 0) return "[]"; var sb = new StringBuilder("["); for (int i = 0; i < xs.Count; i++) { if (i > 0) sb.Append(','); sb.Append(xs[i]); } sb.Append(']'); return sb.ToString(); }

    /// <summary>
    /// The "cam" field chooses the folder. If it is out of range, the number parsed from the tag is
    /// used instead, and if that is also out of range nothing is saved.
    /// </summary>
    private string? SaveSegment(Dictionary<string, string> fields, byte[] data, string tag)
    {
        try
        {
            int cam = Num(fields, "cam");
            if (cam < 1 || cam > MaxCam) cam = CamNoFromTag(tag);
            if (cam < 1 || cam > MaxCam) return null;

            var dir = Path.Combine(AppConfig.Current.SidelineRootEffective, "实时目录", cam.ToString());
            Directory.CreateDirectory(dir);
            // The current tick count makes names whose order follows arrival time, which is the
            // order PruneLive relies on.
            string seq = DateTime.Now.Ticks.ToString("D15");
            string path = Path.Combine(dir, $"{cam}_{seq}.mp4");
            string tmp = path + ".tmp";
            // Writing to a .tmp file and then renaming means the folder never shows a half-written
            // .mp4.
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path);
            PruneLive(dir);
            return path;
        }
        catch (Exception ex) { LastError = "写盘失败：" + ex.Message; Log($"[recv] 写盘失败 {ex.Message}"); return null; }
    }

    /// <summary>
    /// Keeps only the last LiveKeepFiles names in ordinal order, which are the newest because of
    /// the tick-based names. Example: 13 files leave the 10 newest and delete the first 3. Errors
    /// are ignored file by file.
    /// </summary>
    private void PruneLive(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            var files = Directory.GetFiles(dir, "*.mp4");
            if (files.Length <= LiveKeepFiles) return;
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < files.Length - LiveKeepFiles; i++)
                try { File.Delete(files[i]); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Parses the text after the last "_cam". Example: "c1_cam3" gives 3. "c1_cam", a missing
    /// marker, or non-numeric text give 0.
    /// </summary>
    private static int CamNoFromTag(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return 0;
        int k = tag.LastIndexOf("_cam", StringComparison.OrdinalIgnoreCase);
        if (k < 0 || k + 4 >= tag.Length) return 0;
        return int.TryParse(tag.Substring(k + 4), out var cam) ? cam : 0;
    }

    private static string TagOf(Dictionary<string, string> f) => $"c{Num(f, "court")}_cam{Num(f, "cam")}";

    /// <summary>
    /// A device id is cut to 8 characters. Without a device id the label uses the camera number
    /// instead. The court part is left out when court is 0 or missing.
    /// </summary>
    private static string TitleOf(Dictionary<string, string> f)
    {
        string dev = f.TryGetValue("device_id", out var d) ? d.Trim() : "";
        int cam = Num(f, "cam");
        int court = Num(f, "court");
        if (dev.Length > 8) dev = dev.Substring(0, 8);
        string who = string.IsNullOrWhiteSpace(dev) ? "机位" + cam : dev;
        return court > 0 ? $"{who} · {court}号场 cam{cam}" : $"{who} · cam{cam}";
    }

    private static string HandshakeUrl()
    {
        var lan = FirstLanIp();
        return $"http://{lan?.ToString() ?? "127.0.0.1"}:{AppConfig.Current.LiverecPort}";
    }

    /// <summary>
    /// Skips loopback and 169.254/16 link-local addresses. Returns the first private address
    /// (192.168/16, 10/8 or 172.16/12) at once. An address in 100.64/10, or any other address, is
    /// kept only as a fallback, and the first one seen wins. Lookup errors give null.
    /// </summary>
    private static IPAddress? FirstLanIp()
    {
        IPAddress? best = null;
        try
        {
            foreach (var addr in HostAddresses())
            {
                if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                var b = addr.GetAddressBytes();
                if (b[0] == 127) continue;
                if (b[0] == 169 && b[1] == 254) continue;
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) { if (best == null) best = addr; continue; }
                bool prefer = (b[0] == 192 && b[1] == 168) || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31);
                if (prefer) return addr;
                if (best == null) best = addr;
            }
        }
        catch { }
        return best;
    }

    private static IPAddress[] HostAddresses() =>
        System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());

    /// <summary>
    /// Returns 0 for a missing field or a value that is not an integer.
    /// </summary>
    private static int Num(Dictionary<string, string> f, string key)
        => f.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : 0;

    /// <summary>
    /// Accepts a quoted or a bare boundary. Example: boundary="abc" gives abc. A boundary that is
    /// empty after trimming counts as missing.
    /// </summary>
    private static string? ExtractBoundary(string contentType)
    {
        var m = Regex.Match(contentType, "boundary=(?:\"([^\"]+)\"|([^;,\"]+))", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        string b = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
        return b.Length > 0 ? b : null;
    }

    /// <summary>
    /// Sets the content length before writing. Closing the response completes it, so each context
    /// must be written only once.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerContext ctx, int code, string json)
    {
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        byte[] b = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentLength64 = b.Length;
        await ctx.Response.OutputStream.WriteAsync(b, 0, b.Length).ConfigureAwait(false);
        ctx.Response.Close();
    }

    /// <summary>
    /// Wraps a value in quotes, escaping only backslash and double quote.
    /// </summary>
    private static string Str(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Appends a time-stamped line to run.log in the application folder. The file is opened on each
    /// call, and any failure is ignored.
    /// </summary>
    private static void Log(string s)
    {
        try { using var sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.log"), true, Encoding.UTF8); sw.WriteLine($"{DateTime.Now:HH:mm:ss} {s}"); }
        catch { }
    }

    private readonly record struct Part(string? Name, bool IsFile, byte[] Data);

    private static class MultiPart
    {
        /// <summary>
        /// After each "--boundary", a CRLF means another part follows and "--" ends the body. A
        /// part runs up to the next boundary. Its header ends at the first blank line, and its data
        /// follows that line.
        /// </summary>
        public static List<Part> Parse(byte[] body, string boundary)
        {
            var parts = new List<Part>();
            var bnd = Encoding.ASCII.GetBytes("--" + boundary);

            int pos = IndexOf(body, bnd, 0);
            // A body without the boundary yields no parts, which HandleSegAsync treats as a
            // missing file part.
            if (pos < 0) return parts;
            pos += bnd.Length;

            while (pos + 1 < body.Length)
            {
                if (body[pos] == CR && body[pos + 1] == LF) { pos += 2; }
                else if (body[pos] == DASH && body[pos + 1] == DASH) { break; }
                if (pos >= body.Length) break;

                int next = IndexOf(body, bnd, pos);
                int end = next < 0 ? body.Length : next;
                // Drops the CRLF that sits in front of the next boundary, so it is not counted as
                // part of the data.
                if (end - pos >= 2 && body[end - 2] == CR && body[end - 1] == LF) end -= 2;

                int headerEnd = IndexOf(body, CrlfCrlf, pos);
                if (headerEnd < 0) headerEnd = pos;
                string header = Encoding.ASCII.GetString(body, pos, Math.Max(0, headerEnd - pos));
                int dataStart = headerEnd < 0 ? end : Math.Min(headerEnd + CrlfCrlf.Length, end);
                var data = new byte[Math.Max(0, end - dataStart)];
                Array.Copy(body, dataStart, data, 0, data.Length);

                parts.Add(new Part(FieldName(header), IsFilePart(header), data));

                if (next < 0) break;
                pos = next + bnd.Length;
            }
            return parts;
        }

        /// <summary>
        /// Skips file parts and unnamed parts. A later field with the same name overwrites an
        /// earlier one, and names are matched case-insensitively.
        /// </summary>
        public static Dictionary<string, string> ToFieldMap(List<Part> parts)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parts)
            {
                if (p.IsFile) continue;
                if (string.IsNullOrEmpty(p.Name)) continue;
                map[p.Name] = Encoding.UTF8.GetString(p.Data).Trim();
            }
            return map;
        }

        private static string? FieldName(string header)
        {
            var m = Regex.Match(header, "name=\"([^\"]+)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        private static bool IsFilePart(string header) => Regex.IsMatch(header, "filename=", RegexOptions.IgnoreCase);

        /// <summary>
        /// A plain byte-by-byte search that returns -1 for an empty pattern, an empty source, or no
        /// match.
        /// </summary>
        private static int IndexOf(byte[] src, byte[] pattern, int from)
        {
            if (pattern.Length == 0 || src.Length == 0) return -1;
            for (int i = Math.Max(0, from); i <= src.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && src[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
