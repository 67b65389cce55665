/*
 * Uploads recorded video segment files and preview JPEGs for the current room. A single worker
 * drains a bounded queue and POSTs each job, while a second loop polls /rooms every 20 seconds for
 * the room the main recorder is streaming. Callers on any thread enqueue without blocking; a job
 * is dropped when uploading is disabled in config or 24 jobs are already waiting. The upload room
 * is, in order, the polled live room, the room callback, or a name built from court and match
 * code. Three failed uploads in a row start a 30-second cooldown, and jobs dequeued during it are
 * discarded. Dispose cancels both loops and closes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JudgeMonitor.Services
{
    public sealed class NetfrontUploader : IDisposable
    {
        public enum Kind { Seg, Poster }

        private sealed record Job(Kind Kind, int Cam, string? Path, byte[]? Bytes, long Idx, int Sec = 10);

        /// <summary>
        /// Capacity 24: TryAdd with no timeout returns false at once when full, so producers never
        /// wait and overflow is logged and dropped.
        /// </summary>
        private readonly BlockingCollection<Job> _queue = new(24);
        private readonly Task _worker;
        private readonly CancellationTokenSource _cts = new();
        private readonly HttpClient _http;
        private readonly Func<string?> _roomProvider;
        private readonly Action<string>? _log;

        // 每机位独立 idx 计数器
        private readonly long[] _idx = new long[16];

        // 熔断状态
        private int _failStreak;
        /// <summary>
        /// Jobs taken from the queue before this time are thrown away; _cooldownReported limits the
        /// discard notice to one log line per cooldown.
        /// </summary>
        private DateTime _cooldownUntil = DateTime.MinValue;
        private bool _cooldownReported;

        // 主录制端在播的房间号，权威上传房间
        private string _liveRoom = "";
        /// <summary>
        /// Time of the last successful room lookup; ResolveRoomAsync reuses _liveRoom only while
        /// this is under 60 seconds old.
        /// </summary>
        private DateTime _liveRoomAt = DateTime.MinValue;
        private bool _roomLogged;

        /// <summary>
        /// Written by the worker without locking; LastError keeps the latest failure text and is
        /// cleared by any success.
        /// </summary>
        public long SegCount, PosterCount;
        public string LastError = "";

        // log：日志回调
        public NetfrontUploader(Func<string?> roomProvider, Action<string>? log = null)
        {
            _roomProvider = roomProvider;
            _log = log;
            // The 20-second timeout covers every request, including the /rooms polling.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // _worker is kept for Dispose to wait on, while the room poller is not tracked and
            // stops only through _cts.
            _worker = Task.Run(Loop);
            _ = Task.Run(RoomLoop);
        }

        // 20s 轮询 /rooms 拿主录制端在播的房间
        private async Task RoomLoop()
        {
            // An empty lookup result (no base URL, HTTP error or no usable room) keeps the
            // previous _liveRoom, and exceptions are swallowed so polling goes on.
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var r = await FetchLiveRoom().ConfigureAwait(false);
                    if (r.Length > 0)
                    {
                        _liveRoomAt = DateTime.Now;
                        if (r != _liveRoom)
                        {
                            _liveRoom = r;
                            Log($"房间号 = {r}（主录制端在播房间）");
                        }
                        else if (!_roomLogged)
                        {
                            _roomLogged = true;
                            Log($"房间号 = {r}（主录制端在播房间）");
                        }
                    }
                }
                catch { }
                // Cancellation during the 20-second wait throws, and the catch ends the loop.
                try { await Task.Delay(20000, _cts.Token).ConfigureAwait(false); }
                catch { break; }
            }
        }

        // /rooms 列表中取第一个未结束且未过期的房间
        private async Task<string> FetchLiveRoom()
        {
            var b = Base();
            // With no upload base configured, no request is made.
            if (b.Length == 0) return "";
            using var resp = await _http.GetAsync($"{b}/rooms", _cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return "";
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!doc.RootElement.TryGetProperty("rooms", out var arr))
                return "";
            foreach (var el in arr.EnumerateArray())
            {
                if (!el.TryGetProperty("room", out var roomEl)) continue;
                string room = roomEl.GetString() ?? "";      // 显式兜底
                if (room.Length == 0) continue;
                if (el.TryGetProperty("ended", out var endedEl) && endedEl.ValueKind == JsonValueKind.True)
                    continue;                            // 已标 ended，跳过
                // A missing or non-numeric age counts as 9999 and is filtered out; age 120 passes,
                // age 301 is skipped.
                double age = (el.TryGetProperty("age", out var ageEl) && ageEl.ValueKind == JsonValueKind.Number) ? ageEl.GetDouble() : 9999;
                if (age > 300) continue;                 // 滤掉 5 分钟前的残留条目
                // Entries are checked in server order, so the first one that has a name, is not
                // ended and is at most 300 seconds old wins.
                return room;
            }
            return "";
        }

        /// <summary>
        /// Exceptions from the log callback are swallowed so logging can never stop the worker.
        /// </summary>
        private void Log(string s) { try { _log?.Invoke("[up] " + s); } catch { } }

        // 入队：上传线程读取分片文件后发送
        public void EnqueueSeg(int camNo, string path)
        {
            // Config is checked only when a job is added, so jobs already queued still upload
            // after the switch is turned off.
            if (!AppConfig.Current.NetfrontUpload) return;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            // camNo & 15 picks one of 16 counters, so cam 3 and cam 19 share a slot; Increment
            // minus one yields 0, 1, 2… and the number is used up even if the job is then dropped.
            long idx = Interlocked.Increment(ref _idx[camNo & 15]) - 1;
            if (!_queue.TryAdd(new Job(Kind.Seg, camNo, path, null, idx)))
                Log($"队列满，丢弃 cam{camNo} 分片 #{idx}");
        }

        public void EnqueuePoster(int camNo, byte[] jpg)
        {
            if (!AppConfig.Current.NetfrontUpload) return;
            if (jpg.Length == 0) return;
            if (!_queue.TryAdd(new Job(Kind.Poster, camNo, null, jpg, 0)))
                Log($"队列满，丢弃 cam{camNo} 预览图");
        }

        /// <summary>
        /// Runs on the thread pool outside the queue and the cooldown, so the caller never waits
        /// and the outcome is only logged.
        /// </summary>
        public void SendDirector(int camNo, bool toMain)
        {
            if (!AppConfig.Current.NetfrontUpload) return;
            string cam = toMain ? "main" : $"cam{camNo}";
            _ = Task.Run(async () =>
            {
                // Uses ResolveRoomAsync rather than Room so a stale room is refreshed before
                // viewers are switched.
                string room = await ResolveRoomAsync().ConfigureAwait(false);
                if (room.Length == 0) { Log("director 跳过：room 未就绪"); return; }
                string url = $"{Base()}/director?token={Tok()}&room={Uri.EscapeDataString(room)}&cam={Uri.EscapeDataString(cam)}";
                var (ok, err) = await Post(url, Array.Empty<byte>(), "application/octet-stream");
                Log(ok ? $"director → {cam} ok（观众端轮询切换）" : $"director → {cam} 失败：{err}");
            });
        }

        // ---- 后台循环 ----
        private async Task Loop()
        {
            // The 500 ms TryTake timeout lets the loop recheck cancellation;
            // InvalidOperationException comes once CompleteAdding has been called and the queue is
            // empty.
            var ct = _cts.Token;
            while (!ct.IsCancellationRequested)
            {
                Job job;
                try { if (!_queue.TryTake(out job!, 500, ct)) continue; }
                catch (OperationCanceledException) { break; }
                catch (InvalidOperationException) { break; }

                if (DateTime.Now < _cooldownUntil)
                {
                    if (!_cooldownReported) { _cooldownReported = true; Log($"冷却中，丢弃积压（{LastError}）"); }
                    continue;
                }

                try
                {
                    // Unknown kinds count as success and reset the failure streak.
                    bool ok = job.Kind switch
                    {
                        Kind.Seg => await PostSeg(job),
                        Kind.Poster => await PostPoster(job),
                        _ => true
                    };
                    if (ok) { _failStreak = 0; _cooldownReported = false; LastError = ""; continue; }
                    // Fail, fail, fail: the third sets a 30-second cooldown and zeroes the streak,
                    // so three more failures are needed for the next one.
                    if (++_failStreak >= 3)
                    {
                        // 连续 3 次失败 → 冷却 30s
                        _cooldownUntil = DateTime.Now.AddSeconds(30);
                        Log($"连续 {_failStreak} 次失败 → 冷却 30 秒（{LastError}）");
                        _failStreak = 0;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions record LastError but do not add to the failure streak.
                    LastError = e.Message;
                    Log($"异常 {e.GetType().Name} {e.Message}");
                }
            }
        }

        /// <summary>
        /// Fetched 45 s ago returns the cached room; 75 s ago triggers a fresh /rooms lookup, and
        /// if that fails or is empty, the old live room or Room() is used.
        /// </summary>
        private async Task<string> ResolveRoomAsync()
        {
            // 缓存 60 秒内直接用；否则当场查 /rooms 刷新，失败退回旧值/配置
            if (_liveRoom.Length > 0 && (DateTime.Now - _liveRoomAt).TotalSeconds < 60)
                return _liveRoom;
            try
            {
                var r = await FetchLiveRoom().ConfigureAwait(false);
                if (r.Length > 0)
                {
                    if (r != _liveRoom) Log($"房间号 = {r}（下发 director 时当场刷新）");
                    _liveRoom = r;
                    _liveRoomAt = DateTime.Now;
                    return r;
                }
            }
            catch { }
            return _liveRoom.Length > 0 ? _liveRoom : Room();
        }

        // 优先用主录制端在播的 room（权威），其次回调，最后按配置拼接
        private string Room()
        {
            // Config fallback example: Court " 2 " and MatchCode "A1" give "c2_A1"; a null Court
            // becomes "1".
            if (_liveRoom.Length > 0) return _liveRoom;
            string fromFn = "";
            try { fromFn = _roomProvider() ?? ""; } catch { }
            fromFn = fromFn.Trim();
            if (fromFn.Length > 0) return fromFn;
            return $"c{(AppConfig.Current.Court ?? "1").Trim()}_{(AppConfig.Current.MatchCode ?? "").Trim()}";
        }

        private static string Date8() => DateTime.Now.ToString("yyyyMMdd");

        /// <summary>
        /// The file is read when the job is processed, not when it was queued; an IOException or
        /// empty file returns true so it does not count toward cooldown.
        /// </summary>
        private async Task<bool> PostSeg(Job job)
        {
            string room = Room();
            if (room.Length == 0) return true;     // 房间未就绪时不计入熔断
            byte[] body;
            try { body = await ReadAllAsync(job.Path!); }
            catch (IOException) { return true; }
            if (body.Length == 0) return true;

            // dev, role and sid are fixed per camera, and idx is the per-camera counter taken at
            // enqueue.
            string url = $"{Base()}/live_seg?token={Tok()}&room={Uri.EscapeDataString(room)}" +
                         $"&dev={Uri.EscapeDataString("judge")}&role={Uri.EscapeDataString("net")}" +
                         $"&cam=cam{job.Cam}&sid={Uri.EscapeDataString("judge_" + job.Cam)}" +
                         $"&date={Date8()}&idx={job.Idx}&standalone=1";   // standalone: 独立 MP4
            var (ok, err) = await Post(url, body, "video/mp4");
            // Size is shown in whole KB by integer division: 1,536,000 bytes logs as 1500KB.
            if (ok) { SegCount++; Log($"分片 cam{job.Cam} #{job.Idx} {body.Length / 1024}KB ok"); }
            else LastError = err;
            return ok;
        }

        private async Task<bool> PostPoster(Job job)
        {
            string room = Room();
            if (room.Length == 0) return true;
            string url = $"{Base()}/poster?token={Tok()}&room={Uri.EscapeDataString(room)}" +
                         $"&cam=cam{job.Cam}&date={Date8()}";
            var (ok, err) = await Post(url, job.Bytes!, "image/jpeg");
            if (ok) PosterCount++; else LastError = err;
            return ok;
        }

        private static async Task<byte[]> ReadAllAsync(string path)
        {
            // FileShare.ReadWrite allows reading a segment that another process still holds open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var ms = new MemoryStream();
            await fs.CopyToAsync(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Success needs a 2xx status and a reply containing "ok":true in either spacing; otherwise
        /// the error is the status code or the first 80 characters of the reply, and exceptions
        /// become their message.
        /// </summary>
        private async Task<(bool ok, string err)> Post(string url, byte[]? body, string contentType)
        {
            try
            {
                using var content = new ByteArrayContent(body!);
                content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                using var resp = await _http.PostAsync(url, content);
                string txt = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return (false, $"HTTP {(int)resp.StatusCode}");
                if (!txt.Contains("\"ok\":true") && !txt.Contains("\"ok\": true"))
                    return (false, txt.Length > 80 ? txt.Substring(0, 80) : txt);
                return (true, "");
            }
            catch (Exception e) { return (false, e.Message); }
        }

        /// <summary>
        /// Trailing slashes are trimmed so each path joins with a single slash.
        /// </summary>
        private static string Base() => (AppConfig.Current.RecUploadBase ?? "").TrimEnd('/');
        private static string Tok() => Uri.EscapeDataString(AppConfig.Current.RecToken ?? "");

        public void Dispose()
        {
            // Cancelling first stops both loops; completing the queue ends a worker blocked in
            // TryTake, which gets up to 1.5 seconds before the client is disposed.
            try { _cts.Cancel(); } catch { }
            try { _queue.CompleteAdding(); } catch { }
            try { _worker.Wait(1500); } catch { }
            try { _http.Dispose(); } catch { }
            try { _cts.Dispose(); } catch { }
        }
    }
}
