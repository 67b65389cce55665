/*
 * Polls two cloud server status endpoints every 10 seconds and keeps the latest load figures in
 * two Snap objects for display and alert checks. The constructor starts LoopAsync at once. Each
 * pass rebuilds both URLs from AppConfig.Current, so configuration changes take effect on the next
 * pass, then PollOneAsync fills S122 and S124 in turn. A failed poll sets Online to false and an
 * error text but leaves the previous numbers in place.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JudgeMonitor.Services;

/// <summary>
/// 云端服务器状态（摄录端点 + WebRTC 边缘机）的轻量轮询读取器。
/// 两条链路：
///   摄录机：GET {RecUploadBase}/sysstat?token=...
///   边缘机：GET {SysStat124Base}?token=...
/// 10s 轮询刷新；失败保留上次值并标 Online=false。
/// </summary>
public sealed class CloudStatusService : IDisposable
{
    private readonly HttpClient _http;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Pause between passes; a full cycle is this plus the time both requests take.
    /// </summary>
    private const int PollSec = 10;

    public readonly Snap S122 = new();   // 摄录端点
    public readonly Snap S124 = new();   // WebRTC 边缘

    public CloudStatusService(Action<string>? log = null)
    {
        _log = log;
        // Requests time out after 8 s, shorter than the poll interval.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollOneAsync(ct, S122, Build122Url()).ConfigureAwait(false);
                await PollOneAsync(ct, S124, Build124Url()).ConfigureAwait(false);
            }
            catch { }
            // Cancellation during the wait ends the loop.
            try { await Task.Delay(PollSec * 1000, ct).ConfigureAwait(false); } catch { break; }
        }
    }

    private static string Build122Url()
    {
        string baseUrl = (AppConfig.Current.RecUploadBase ?? "").TrimEnd('/');
        string token = Uri.EscapeDataString(AppConfig.Current.RecToken ?? "");
        return baseUrl + "/sysstat?token=" + token;
    }

    private static string Build124Url()
    {
        string baseUrl = (AppConfig.Current.SysStat124Base ?? "").TrimEnd('/');
        string token = Uri.EscapeDataString(AppConfig.Current.RecToken ?? "");
        // The configured base is used as the full endpoint; no path is appended.
        return baseUrl + "?token=" + token;
    }

    private async Task PollOneAsync(CancellationToken ct, Snap snap, string url)
    {
        // An empty token leaves the URL ending in "token=", so the snapshot is marked offline
        // without sending a request.
        if (url.Contains("token=", StringComparison.Ordinal) && url.EndsWith("token=", StringComparison.Ordinal))
        {
            snap.Online = false;
            snap.Err = "未配置地址或令牌";
            return;
        }
        try
        {
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                snap.Online = false;
                snap.Err = "HTTP " + (int)resp.StatusCode;
                return;
            }
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The root must carry "ok": true; a non-boolean "ok" makes GetBoolean throw, and the
            // general catch then reports the exception type name.
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            {
                snap.Online = false;
                snap.Err = "返回非 ok";
                return;
            }
            snap.Cpu = Num(root, "cpu");
            snap.Mem = Num(root, "mem");
            snap.Load1 = Num(root, "load1");
            // Counts are read as doubles and truncated, so 3.9 becomes 3; missing fields become 0.
            snap.Cores = (int)Num(root, "cores");
            snap.ActiveJobs = (int)Num(root, "active_jobs");
            snap.MaxJobs = (int)Num(root, "max_jobs");
            snap.At = DateTime.Now;
            snap.Online = true;
            snap.Err = "";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            snap.Online = false;
            snap.Err = ex is TaskCanceledException ? "超时" : ex.GetType().Name;
        }
    }

    /// <summary>
    /// Returns 0 when the field is missing or is not a JSON number, such as a quoted string.
    /// </summary>
    private static double Num(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number)
            return el.GetDouble();
        return 0.0;
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _http.Dispose(); } catch { }
        // The token source is disposed only after it has been cancelled.
        try { _cts.Dispose(); } catch { }
    }

    public sealed class Snap
    {
        public bool Online;
        public double Cpu;       // 0-100
        public double Mem;       // 0-100
        public double Load1;
        public int Cores;
        public int ActiveJobs;
        public int MaxJobs;
        public DateTime At;
        public string Err = "";

        /// <summary>
        /// Offline snapshots show "--" even though the old numbers are kept.
        /// </summary>
        public string CpuText => Online ? $"{Cpu:0}%" : "--";
        public string MemText => Online ? $"{Mem:0}%" : "--";

        /// <summary>告警判定由调用方传入阈值。</summary>
        public bool IsHot(double cpuWarn, double memWarn)
            => Online && (Cpu >= cpuWarn || Mem >= memWarn);

        /// <summary>
        /// Example: with cpuWarn 80 and memWarn 90, Cpu 85 and Mem 40 is hot, but with cpuHigh 95
        /// it is not critical. An offline snapshot is never hot or critical.
        /// </summary>
        public bool IsCritical(double cpuHigh)
            => Online && Cpu >= cpuHigh;
    }
}
