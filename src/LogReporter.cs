/*
 * Collects timestamped event lines and regularly posts them, together with a status snapshot
 * supplied by the caller, as JSON to a remote endpoint. AddEvent appends to a bounded buffer under
 * a lock. Start creates a Timer that calls SendAsync, which copies the buffer, merges the
 * snapshot, posts the body and records LastOk and LastError. Events are not cleared after a send,
 * so every report carries the most recent 400 lines. Dispose sets a flag and stops the timer.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JudgeMonitor.Services;

public sealed class LogReporter : IDisposable
{
    private readonly List<string> _events = new();
    private Timer _timer;
    private bool _disposed;
    /// <summary>
    /// Incremented atomically once per send attempt, so the first report carries 1.
    /// </summary>
    private int _seq;

    public string Endpoint { get; set; } = "https://logs.example/referee-log";
    public int IntervalSec { get; set; } = 60;
    public string Token { get; set; } = "YOUR_TOKEN";
    public string LastError { get; private set; } = "";
    public bool LastOk { get; private set; }

    public Action<string> Log { get; set; }
    public Func<Dictionary<string, object>> SnapshotProvider { get; set; }

    public void AddEvent(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lock (_events)
        {
            _events.Add(DateTime.Now.ToString("HH:mm:ss") + " " + line);
            // Keeps only the newest 400 lines; at 405 lines the oldest 5 are removed.
            if (_events.Count > 400)
            {
                _events.RemoveRange(0, _events.Count - 400);
            }
        }
    }

    public void Start()
    {
        if (string.IsNullOrWhiteSpace(Endpoint))
        {
            return;
        }

        // The first report goes out after 5 seconds, then every IntervalSec seconds with a floor
        // of 15, so an IntervalSec of 10 gives 15 seconds. The returned task is discarded, and
        // failures are recorded inside SendAsync.
        _timer = new Timer(_ => _ = SendAsync(), null, 5_000, Math.Max(15, IntervalSec) * 1000);
        Log?.Invoke($"[上报] 启动：每 {IntervalSec}s → {Endpoint}");
    }

    private async Task SendAsync()
    {
        if (_disposed) return;
        try
        {
            var body = new Dictionary<string, object>
            {
                ["ts"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["seq"] = Interlocked.Increment(ref _seq),
                ["host"] = Environment.MachineName,
                ["app"] = "裁判监控",
                ["events"] = SnapshotEvents()
            };
            var snap = SnapshotProvider?.Invoke();
            if (snap != null)
            {
                foreach (var kv in snap)
                {
                    // Snapshot keys overwrite base fields that have the same name, such as "ts" or
                    // "events".
                    body[kv.Key] = kv.Value;
                }
            }

            var json = JsonSerializer.Serialize(body);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // The token is URL-escaped into the query string, and a blank token sends no query
            // string at all.
            var url = Endpoint + (string.IsNullOrWhiteSpace(Token)
                ? ""
                : "?token=" + Uri.EscapeDataString(Token));
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(url, content).ConfigureAwait(false);
            LastOk = resp.IsSuccessStatusCode;
            LastError = LastOk ? "" : "HTTP " + (int)resp.StatusCode;
            if (!LastOk)
            {
                Log?.Invoke($"[上报] 失败 HTTP {(int)resp.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            // Timeouts and network errors end up here, so nothing is thrown back to the timer
            // thread.
            LastOk = false;
            LastError = ex.Message;
            Log?.Invoke("[上报] 失败 " + ex.Message);
        }
    }

    private List<string> SnapshotEvents()
    {
        lock (_events)
        {
            // The copy is taken under the lock so that serializing it cannot race a concurrent
            // AddEvent.
            return new List<string>(_events);
        }
    }

    public void Dispose()
    {
        // SendAsync checks this flag on entry, so a tick after Dispose does nothing; a send
        // already under way runs to completion.
        _disposed = true;
        try
        {
            _timer?.Dispose();
        }
        catch
        {
        }
    }
}
