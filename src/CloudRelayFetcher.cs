/*
 * Pulls the newest camera segments for one court from a cloud relay and keeps them on disk with
 * rolling cleanup. Start checks its input, builds the instance and launches LoopAsync. Each tick,
 * PollPortsAsync lists the active cameras, SyncCamAsync runs for each one in turn, and
 * PruneChannels drops channels that are no longer active. SyncCamAsync compares the server's
 * latest seq with _lastSeq and passes new bytes to SaveSegment, which writes the file, refreshes
 * the channel entry and raises the events. The loop and UI readers share _chans, _order and
 * _lastSeq, so every access goes through _lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JudgeMonitor.Services;

/// <summary>
/// 云中继拉片器：轮询云端 /recorder/live 接口，获取本场当前活动机位，
/// 把各机位最新片段拉到本地落盘（每机位滚动保留最近若干段），并维护可见通道列表。
/// </summary>
public sealed class CloudRelayFetcher : IDisposable
{
    /// <summary>
    /// Per-channel path of the newest snapshot file, and the server-side name it came from;
    /// SyncShotAsync uses the name to skip snapshots it already holds.
    /// </summary>
    private readonly Dictionary<string, string> _shots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _shotName = new(StringComparer.OrdinalIgnoreCase);
    public string? LatestShot(string tag) => null;
    /// <summary>拉单 cam 的快照 JPEG 落盘。只在新快照到达时才写（按名比对）。</summary>
    private async Task SyncShotAsync(int court, int cam, CancellationToken ct)
    {
        string key = CamKey(court, cam);
        // Each snapshot takes two requests: a meta=1 request for the name, then the image
        // download, which is skipped when the name is unchanged.
        string metaUrl = _base + "/recorder/live/shot?court=" + court + "&cam=" + cam + "&meta=1&k=" + Uri.EscapeDataString(_token);
        try
        {
            string meta;
            using (var metaResp = await _http.GetAsync(metaUrl, ct).ConfigureAwait(false))
            {
                if (!metaResp.IsSuccessStatusCode) return;
                meta = await metaResp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            // Takes the first "name" string value from the meta text; a missing or empty name
            // means nothing is downloaded.
            string nm = Regex.Match(meta, "\"name\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            if (nm.Length == 0) return;
            lock (_lock) { if (_shotName.TryGetValue(key, out var have) && have == nm) return; }
            string dir = Path.Combine(_root, ".cloud", court.ToString(), "shots");
            Directory.CreateDirectory(dir);
            // Fixed-width millisecond UTC stamp, so name order matches write order for the cleanup
            // below.
            string ts = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            string local = Path.Combine(dir, CamKey(court, cam) + "_" + ts + ".jpg");
            string dlUrl = _base + "/recorder/live/shot?court=" + court + "&cam=" + cam + "&k=" + Uri.EscapeDataString(_token);
            using (var resp = await _http.GetAsync(dlUrl, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) return;
                var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (bytes.Length == 0) return;
                await File.WriteAllBytesAsync(local, bytes, ct).ConfigureAwait(false);
            }
            // 滚动清旧：每机位仅留最近 4 张
            try
            {
                // Keeps the 4 newest snapshots for this camera: with 6 files sorted by name,
                // indexes 0 and 1 are deleted. A failed delete is ignored so that one locked file
                // does not stop the rest.
                var all = new List<string>(Directory.GetFiles(dir, CamKey(court, cam) + "_*.jpg"));
                if (all.Count > 4) { all.Sort(); for (int i = 0; i < all.Count - 4; i++) { try { File.Delete(all[i]); } catch { } } }
            }
            catch { }
            bool added = false;
            lock (_lock)
            {
                if (!_chans.ContainsKey(key)) { _order.Add(key); added = true; }
                // LatestFile is carried over from the existing entry, so a snapshot never replaces
                // the segment path set by SaveSegment; only UpdatedAt moves forward.
                _chans[key] = new ChanState { Key = key, Label = "云 · cam" + cam + " · " + court + "号场", LatestFile = _chans.TryGetValue(key, out var old) ? old.LatestFile : "", UpdatedAt = DateTime.UtcNow };
                _shots[key] = local;
                _shotName[key] = nm;
            }
            // Raised after the lock is released, and only when the key was new.
            if (added) ChannelChanged?.Invoke();
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }
    private string _base = "", _token = "", _root = "";
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false }); // 直连云端、绕过全局代理
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, ChanState> _chans = new(StringComparer.OrdinalIgnoreCase); // key → 通道状态
    private readonly List<string> _order = new();        // 通道稳定顺序
    private readonly Dictionary<string, int> _lastSeq = new(StringComparer.OrdinalIgnoreCase);      // key → 已落盘的 seq
    private int _court;
    private Task? _loop;
    /// <summary>
    /// Poll interval in seconds while at least one camera is active.
    /// </summary>
    private const int PollSec = 2;
    private const int IdlePollSec = 10;     // 无活动机位时的轮询间隔
    /// <summary>
    /// Counts idle ticks so that the tick log line is written only on every IdlePollSec-th idle
    /// pass.
    /// </summary>
    private int _idleTicks;

    private const int KeepPerCam = 10;   // 每机位保留最近 N 段
    /// <summary>
    /// A channel counts as recording while its last update is younger than this many seconds;
    /// RecStates applies it.
    /// </summary>
    private const int StaleSec = 6;

    /// <summary>
    /// Private, so instances come only from Start, which sets the fields and starts the loop.
    /// </summary>
    private CloudRelayFetcher() { }

    /// <summary>通道集合变化时回调。</summary>
    public event Action? ChannelChanged;

    /// <summary>每落盘一段就回调一次。</summary>
    public event Action<int, string>? SegmentSaved;   // (cam, 本地片段路径)

    /// <summary>工厂：baseUrl=云端地址；token=口令；rootDir=目录根（默认 D:\裁判录像）；courtStr=本机场号。</summary>
    public static CloudRelayFetcher? Start(string baseUrl, string token, string rootDir, string courtStr, int maxCam)
    {
      try
      {
        // Returns null rather than throwing when baseUrl is blank, when the court is not a
        // positive integer, or when any exception occurs during setup.
        if (string.IsNullOrWhiteSpace(baseUrl)) { Log("baseUrl 为空"); return null; }
        if (!int.TryParse(courtStr, out int court) || court <= 0) { Log("courtStr 解析失败: " + courtStr); return null; }
        string root = string.IsNullOrWhiteSpace(rootDir) ? @"D:\裁判录像" : rootDir;
        Directory.CreateDirectory(Path.Combine(root, ".cloud"));
        // Trailing slashes are trimmed so that _base + "/recorder/..." never yields a double
        // slash; a null token becomes empty.
        var f = new CloudRelayFetcher { _base = baseUrl.TrimEnd('/'), _token = token ?? "", _root = root, _court = court };
        // Set before the loop starts, because HttpClient rejects Timeout changes once it has sent
        // a request.
        f._http.Timeout = TimeSpan.FromSeconds(10);
        f._loop = Task.Run(() => f.LoopAsync(f._cts.Token));
        Log("启动 court=" + court + " root=" + root);
        return f;
      }
      catch (Exception ex) { Log("Start 异常: " + ex); return null; }
    }

    /// <summary>
    /// Text of the most recent failure, cleared after a successful ports poll or segment download.
    /// </summary>
    public string LastError { get; private set; } = "";

    public void Dispose()
    {
        // Cancels the loop and disposes the client without awaiting the loop task.
        try { _cts.Cancel(); } catch { }
        try { _http.Dispose(); } catch { }
    }

    /// <summary>当前可见通道快照。</summary>
    public IReadOnlyList<LiveChannelItem> Channels
    {
        // Builds a new list in _order sequence under the lock, so callers get a fixed copy they
        // can enumerate freely.
        get { lock (_lock) { var list = new List<LiveChannelItem>(_order.Count); foreach (var key in _order) { if (_chans.TryGetValue(key, out var s)) list.Add(new LiveChannelItem(s.Key, s.Label, s.LatestFile, s.UpdatedAt)); } return list; } }
    }

    /// <summary>所有通道的录制状态：最近 StaleSec 秒内有更新即视为在录。</summary>
    public IReadOnlyList<RecChannelState> RecStates
    {
        // Example with StaleSec at 6: a channel updated 4 s ago reports recording, and one updated
        // 7 s ago does not.
        get { lock (_lock) { var list = new List<RecChannelState>(_order.Count); var now = DateTime.UtcNow; foreach (var key in _order) { if (_chans.TryGetValue(key, out var s)) { bool rec = (now - s.UpdatedAt).TotalSeconds < StaleSec; list.Add(new RecChannelState(s.Key, "", rec)); } } return list; } }
    }

    /// <summary>某通道最新落盘的文件路径。</summary>
    public string? LatestFile(string key)
    {
        // Returns null for an unknown key, and an empty string for a channel that has only had
        // snapshots.
        lock (_lock) { return _chans.TryGetValue(key, out var s) ? s.LatestFile : null; }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A failing tick stores LastError and retries after 2 s; cancellation during any await
            // ends the loop.
            try
            {
                var active = await PollPortsAsync(ct).ConfigureAwait(false);
                bool idle = active.Count == 0;
                // Active passes always log. Idle passes log on the first and then every tenth,
                // because the || short-circuit increments _idleTicks only while idle.
                if (!idle || (_idleTicks++ % IdlePollSec) == 0)
                {
                    Log("loop tick court=" + _court + " active=[" + string.Join(",", active) + "]");
                }
                // Cameras sync one after another, so one slow download delays the rest of the
                // tick.
                foreach (int cam in active) await SyncCamAsync(_court, cam, ct).ConfigureAwait(false);
                // Runs after syncing, so a camera that has left the active list loses its channel
                // entry; its files stay on disk.
                PruneChannels(active);
                // Waits 10 s when nothing is active and 2 s otherwise.
                await Task.Delay((idle ? IdlePollSec : PollSec) * 1000, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { LastError = ex.Message; Log("[cloud] 轮询异常 " + ex); try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch { break; } }
        }
    }

    private async Task<List<int>> PollPortsAsync(CancellationToken ct)
    {
        string url = _base + "/recorder/live/ports?court=" + _court + "&k=" + Uri.EscapeDataString(_token);
        Log("GET " + Redact(url));
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        Log("ports status=" + (int)resp.StatusCode);
        // A non-success status gives an empty list, which LoopAsync treats as idle and which makes
        // PruneChannels drop every channel.
        if (!resp.IsSuccessStatusCode) { LastError = "ports " + (int)resp.StatusCode; return new List<int>(); }
        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        Log("ports body=" + body);
        // Reads the "active" array by pattern; entries that do not parse as integers are skipped,
        // so [1, x, 3] gives 1 and 3.
        var m = Regex.Match(body, "\"active\"\\s*:\\s*\\[([^\\]]*)\\]");
        var res = new List<int>();
        if (m.Success)
            foreach (string t in m.Groups[1].Value.Split(','))
                if (int.TryParse(t.Trim(), out int cam)) res.Add(cam);
        LastError = "";
        return res;
    }

    private async Task SyncCamAsync(int court, int cam, CancellationToken ct)
    {
        string key = CamKey(court, cam);
        string metaUrl = _base + "/recorder/live/seg?court=" + court + "&cam=" + cam + "&meta=1&k=" + Uri.EscapeDataString(_token);
        Log("GET " + Redact(metaUrl));
        using var metaResp = await _http.GetAsync(metaUrl, ct).ConfigureAwait(false);
        Log("meta status=" + (int)metaResp.StatusCode);
        if (!metaResp.IsSuccessStatusCode) { LastError = "meta " + (int)metaResp.StatusCode; return; }
        string meta = await metaResp.Content.ReadAsStringAsync().ConfigureAwait(false);
        Log("meta body=" + meta);
        // Only the first "seq" number is used; a value outside int range makes int.Parse throw,
        // and LoopAsync catches that.
        var mm = Regex.Match(meta, "\"seq\"\\s*:\\s*(-?\\d+)");
        if (!mm.Success) return;
        int seq = int.Parse(mm.Groups[1].Value);
        int last;
        // A key with no entry reads as 0, so a first seq of 0 or below is skipped. With last 5, a
        // meta seq of 5 is skipped, while a meta seq of 7 downloads 7 alone and never fetches 6.
        lock (_lock) { _lastSeq.TryGetValue(key, out last); }
        if (seq <= last) { Log("seq " + seq + " <= last " + last + " 跳过"); return; } // 已落盘过这段

        string dlUrl = _base + "/recorder/live/seg?court=" + court + "&cam=" + cam + "&seq=" + seq + "&k=" + Uri.EscapeDataString(_token);
        Log("GET " + Redact(dlUrl));
        using var dlResp = await _http.GetAsync(dlUrl, ct).ConfigureAwait(false);
        Log("seg status=" + (int)dlResp.StatusCode);
        if (!dlResp.IsSuccessStatusCode) { LastError = "seg " + (int)dlResp.StatusCode; return; }
        var bytes = await dlResp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        Log("seg bytes=" + bytes.Length);
        if (bytes.Length == 0) return;
        if (!SaveSegment(key, court, cam, bytes)) return;
        // The seq is stored only after a non-empty download has been written by SaveSegment, so a
        // failed request or write is tried again on the next tick.
        lock (_lock) { _lastSeq[key] = seq; }
        LastError = "";
    }

    private bool SaveSegment(string key, int court, int cam, byte[] data)
    {
        try
        {
            // Segments go to one directory per camera number, shared across courts.
            string dir = Path.Combine(_root, "实时目录", cam.ToString());
            Directory.CreateDirectory(dir);
            long ticks = DateTime.UtcNow.Ticks; // 落盘时间（UTC）
            // Ticks are padded to at least 15 digits; while tick counts have equal length, name
            // order equals write order, which the cleanup sort relies on.
            string file = Path.Combine(dir, cam + "_" + ticks.ToString("D15") + ".mp4");
            File.WriteAllBytes(file, data);
            lock (_lock)
            {
                if (!_chans.ContainsKey(key)) _order.Add(key);
                // Unlike a snapshot, a saved segment sets LatestFile to the new path.
                _chans[key] = new ChanState { Key = key, Label = "云 · cam" + cam + " · " + court + "号场", LatestFile = file, UpdatedAt = DateTime.UtcNow };
            }
            try
            {
                var all = new List<string>(Directory.GetFiles(dir, "*.mp4"));
                // Keeps the KeepPerCam newest files: with 13 files, the 3 oldest by name are
                // deleted.
                if (all.Count > KeepPerCam) { all.Sort(); for (int i = 0; i < all.Count - KeepPerCam; i++) { try { File.Delete(all[i]); } catch { } } }
            }
            catch { }
            ChannelChanged?.Invoke();
            // 通知订阅方新片段已落盘
            try { SegmentSaved?.Invoke(cam, file); } catch (Exception ex) { Log("[cloud] SegmentSaved 回调异常 " + ex.Message); }
            Log("[cloud] 拉片 court=" + court + " cam=" + cam + " " + data.Length + " bytes -> " + file);
            return true;
        }
        catch (Exception ex) { LastError = "写盘失败：" + ex.Message; Log("[cloud] 写盘失败 " + ex.Message); return false; }
    }

    /// <summary>
    /// Because _lastSeq is cleared along with the channel, a camera that returns accepts any
    /// positive seq again, including one already saved.
    /// </summary>
    private void PruneChannels(List<int> activeNow)
    {
        var want = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (int c in activeNow) want.Add(CamKey(_court, c));
        bool changed = false;
        lock (_lock)
        {
            // Iterates a copy because entries are removed from _order inside the loop.
            foreach (var key in _order.ToArray())
                if (!want.Contains(key)) { _chans.Remove(key); _order.Remove(key); _lastSeq.Remove(key); changed = true; }
        }
        if (changed) ChannelChanged?.Invoke();
    }

    /// <summary>
    /// Example: court 3, cam 2 gives "c3_cam2"; the dictionaries compare keys case-insensitively.
    /// </summary>
    private static string CamKey(int court, int cam) => "c" + court + "_cam" + cam;

    /// <summary>
    /// Replaces the escaped token with *** in logged URLs; with an empty token the URL is returned
    /// unchanged.
    /// </summary>
    private string Redact(string url) => _token.Length == 0 ? url : url.Replace(Uri.EscapeDataString(_token), "***");

    private static void Log(string s)
    {
      try
      {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string dir = Path.Combine(localAppData, "裁判监控");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "startup.log");
        // Past 4 MiB the log moves to startup.old.log, replacing the old one, so at most two files
        // exist.
        try { var fi = new FileInfo(path); if (fi.Exists && fi.Length > 4L * 1024 * 1024) fi.MoveTo(Path.Combine(dir, "startup.old.log"), overwrite: true); } catch { }
        // Logging errors are swallowed so that a disk problem never reaches the polling loop.
        File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + " [cloud] " + s + "\n", System.Text.Encoding.UTF8);
      }
      catch { }
    }

    /// <summary>
    /// Entries are replaced whole instead of edited, and readers copy their fields out under _lock.
    /// </summary>
    private sealed class ChanState { public string Key = ""; public string Label = ""; public string LatestFile = ""; public DateTime UpdatedAt; }
}
