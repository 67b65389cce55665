/*
 * Plays a growing series of video segment files as near-live video, with one background decode
 * loop per instance. Open starts the loop, which asks the getLatest callback for the newest file,
 * opens it (hardware decode first, software if that fails), paces the frames and leaves each
 * converted BGRA frame in a shared pending buffer. Start attaches a WPF Image and a roughly 30 Hz
 * UI timer whose Flush copies that buffer into a WriteableBitmap. Start should run before frames
 * arrive, because the bitmap is only built when a file opens and a target exists. StreamActive
 * reports changes between playing and stalled, and JPEG snapshots are taken on the decode thread.
 */
using System.IO;
using OpenCvSharp;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JudgeMonitor.Services;

/// <summary>
/// 本地分段文件"软直播"：教练机往共享盘连续写定长 mp4 段。
/// 一路一个独立解码线程——按文件帧率节流、解码到最新帧 WriteableBitmap，由 UI 时钟按 30Hz 搬上屏。
/// 解码/转换全程后台，UI 线程只做一次内存拷贝。
/// </summary>
public sealed class SegRenderer : IDisposable
{
    /// <summary>软直播通断：放完一段为 true，无文件/断流为 false。</summary>
    public event Action<bool>? StreamActive;
    public event Action<string>? Error;

    /// <summary>缩略图模式：四格主墙同屏播放，降低每路解码开销。</summary>
    public bool ThumbnailMode
    {
        get => Volatile.Read(ref _thumb);
        set => Volatile.Write(ref _thumb, value);
    }
    /// <summary>缩略图非静帧模式下两帧间隔(ms)；≤0 时按 1000。</summary>
    public int ThumbnailIntervalMs { get; set; } = 1000;
    private bool _thumb = true;
    /// <summary>缩略图时错峰：给每路加起播延时，避免四路同时起。</summary>
    public void SetStagger(int phaseMs) => _phaseOffsetMs = phaseMs;

    /// <summary>解码帧率上限（默认 15；不在 0.5~120 之间时按源帧率播放）。</summary>
    public double MaxDecodeFps
    {
        get => Volatile.Read(ref _maxDecodeFps);
        set => Volatile.Write(ref _maxDecodeFps, value);
    }
    private double _maxDecodeFps = 15;

    /// <summary>缩略图静帧：每段只出一帧，然后等新段。</summary>
    public bool StillMode
    {
        get => Volatile.Read(ref _still) != 0;
        set => Volatile.Write(ref _still, value ? 1 : 0);
    }
    private int _still = 1;

    /// <summary>宽度上限：解码帧超过时先缩到这里，再转色、拷贝。</summary>
    private const int MaxWidth = 960;

    /// <summary>同一文件最后写入超过这么多秒视为断流。</summary>
    private const int FreshSec = 6;

    /// <summary>静态标识：重复 Open 时日志能区分是新线程还是旧线程。</summary>
    private static int _seqSeed;
    private readonly int _seq = Interlocked.Increment(ref _seqSeed);

    /// <summary>
    /// Volatile because SetStagger writes it from the caller's thread while the decode loop reads
    /// it.
    /// </summary>
    private volatile int _phaseOffsetMs; // 缩略图错峰：起播延时(ms)
    /// <summary>
    /// Set by RequestJpeg on any thread; the decode loop clears it before encoding, so each request
    /// yields at most one JPEG.
    /// </summary>
    private volatile bool _wantJpeg;

    /// <summary>截图：请求后由解码线程在下一帧编码 JPEG 并回调。</summary>
    public event Action<byte[]>? JpegReady;
    public void RequestJpeg() => _wantJpeg = true;
    private string? _path;

    public string? Path
    {
        get => Volatile.Read(ref _path);
        set => Volatile.Write(ref _path, value);
    }

    private DispatcherTimer? _timer;
    private WriteableBitmap? _wb;
    private Image? _target;
    private byte[]? _pending;
    private int _pendingStride;
    private int _pendingW, _pendingH;
    private byte[]? _bufA, _bufB; // 双缓冲：本帧拷贝不能改写仍被 Flush 读的缓冲
    private bool _toggle;
    private int _wbW, _wbH;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private Func<string?>? _getLatest; // 查询最新段
    private string? _lastFilePath;

    public void Open(string path, Func<string?>? getLatest = null)
    {
        Path = path;
        _getLatest = getLatest;
        // A fresh token source on every Open; the loop only stops when this token is cancelled, so
        // the previous Open's loop is cancelled first.
        try { _cts?.Cancel(); } catch { }
        var cts = _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(cts.Token));
    }

    /// <summary>目标 Image（须在 UI 线程调用）。</summary>
    public void Start(Image target)
    {
        _target = target;
        // The timer is created only once; a later Start only redirects the target Image.
        if (_timer != null) return;
        _timer = new DispatcherTimer(DispatcherPriority.Render, target.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(33) // ≈30Hz
        };
        _timer.Tick += (_, _) => Flush();
        _timer.Start();
    }

    private void Flush()
    {
        // Nothing new since the last tick, or no bitmap yet: the screen keeps the previous frame.
        var pending = _pending;
        if (pending == null || _wb == null) return;
        try
        {
            _wb.Lock();
            // Writes the whole bitmap from the pending buffer, with a stride of width × 4 for
            // BGRA.
            try { _wb.WritePixels(new Int32Rect(0, 0, _wb.PixelWidth, _wb.PixelHeight), pending, _pendingStride, 0); }
            finally { _wb.Unlock(); }
        }
        catch { /* 切源瞬间 WriteableBitmap 可能尺寸失配，忽略一帧 */ }
        // Clearing the pending buffer means each decoded frame is copied to the screen at most
        // once; a frame published meanwhile stays for the next tick.
        Interlocked.CompareExchange(ref _pending, null, pending);
    }

    // ---------- 解码线程：节流 + 取最新帧 ----------
    private async Task LoopAsync(CancellationToken ct)
    {
        using var bgr = new Mat();
        using var bgra = new Mat();
        using var small = new Mat(); // 缩放缓冲（宽度超过 MaxWidth 时用）
        while (!ct.IsCancellationRequested)
        {
            // 取库表最新（录制端每 30 秒换新段)
            if (_getLatest != null)
            {
                try
                {
                    var latest = _getLatest();
                    // Blank results are ignored, and the comparison is case-insensitive, so a
                    // result differing only in case does not count as a new segment.
                    if (!string.IsNullOrWhiteSpace(latest) && !string.Equals(latest, Path, StringComparison.OrdinalIgnoreCase))
                    {
                        Path = latest; // 切新段；立刻退出内循环重开新文件
                    }
                }
                catch (Exception ex) { Log("[seg] getLatest异常 " + ex.GetType().Name + ": " + ex.Message); }
            }
            try
            {
                var path = Path;
                // No path, or the file does not exist yet: report the stream as stalled and poll
                // again every 200 ms.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MarkInactive();
                    await Task.Delay(200, ct).ConfigureAwait(false);
                    continue;
                }
                // A file already played to its end is reopened and replayed from the start while
                // it keeps being written; once its last write is more than FreshSec seconds old it
                // is treated as stalled.
                if (string.Equals(path, _lastFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    // 同一文件：写入后 6 秒还没新帧 → 视为断流
                    if ((DateTime.Now - SafeLastWrite(path)).TotalSeconds > FreshSec) { MarkInactive(); await Task.Delay(500, ct).ConfigureAwait(false); continue; }
                }
                using var cap = OpenCapture(path);
                // Not reported as stalled; the loop just retries after 150 ms.
                if (!cap.IsOpened())
                {
                    // 刚开始录时最新段可能是 0 字节刚建，稍等再来
                    await Task.Delay(150, ct).ConfigureAwait(false);
                    continue;
                }
                var w = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                var h = (int)cap.Get(VideoCaptureProperties.FrameHeight);
                if (w <= 0 || h <= 0) { await Task.Delay(150, ct).ConfigureAwait(false); continue; }
                var srcFps = cap.Get(VideoCaptureProperties.Fps);
                // A frame rate that is missing or outside (1, 120] falls back to 30 for pacing.
                if (srcFps <= 1 || srcFps > 120) srcFps = 30;
                var (tw, th) = (w, h);               // 显示/填充尺寸
                // Keeps the aspect ratio and rounds the height down to an even number, e.g.
                // 1920×1080 becomes 960×(1080·960/1920 = 540) = 960×540.
                if (w > MaxWidth) { tw = MaxWidth; th = (h * MaxWidth / w) & ~1; }
                // Runs per file, so a size change between segments rebuilds the bitmap on the UI
                // thread.
                EnsureBitmap(tw, th);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long played = 0;
                // The stagger delay is applied after the first frame of each newly opened file, in
                // thumbnail mode only.
                int firstWait = ThumbnailMode ? _phaseOffsetMs : 0; // 错峰：只第一帧前错峰一次
                // The loop ends on cancellation, at the end of the file, or as soon as Path is
                // changed to another segment.
                while (!ct.IsCancellationRequested
                    && string.Equals(Path, path, StringComparison.OrdinalIgnoreCase)
                    && cap.Read(bgr) && !bgr.Empty())
                {
                    try
                    {
                        // 核心：硬解让 Read 几乎立刻返回，必须在帧间等
                        // 才能对齐录制速度——否则会把一个录好的段几秒钟播完。
                        Mat frame = bgr;
                        if (tw != w) { Cv2.Resize(bgr, small, new OpenCvSharp.Size(tw, th), 0, 0, InterpolationFlags.Linear); frame = small; }
                        Cv2.CvtColor(frame, bgra, ColorConversionCodes.BGR2BGRA);
                        // 截图：把当前帧编码成 JPEG 交给订阅方
                        if (_wantJpeg)
                        {
                            _wantJpeg = false;
                            // Encodes the BGR frame, resized when the source is wider than
                            // MaxWidth, at quality 55; encoding and subscriber exceptions are
                            // swallowed.
                            try { Cv2.ImEncode(".jpg", frame, out var snapJpg, [(int)ImwriteFlags.JpegQuality, 55]);
                                  JpegReady?.Invoke(snapJpg); } catch { }
                        }
                        // If the byte count overflows int, the checked cast throws into the catch
                        // below, which ends this file.
                        var len = checked((int)(bgra.Total() * bgra.ElemSize()));
                        byte[] buf;
                        // Alternates between two buffers and reallocates one only when the frame
                        // size in bytes changes.
                        if (_toggle)
                        {
                            if (_bufA == null || _bufA.Length != len) _bufA = new byte[len];
                            buf = _bufA;
                        }
                        else
                        {
                            if (_bufB == null || _bufB.Length != len) _bufB = new byte[len];
                            buf = _bufB;
                        }
                        _toggle = !_toggle;
                        Marshal.Copy(bgra.Data, buf, 0, len); // 当前 UI 显示的是另一个缓冲，改写安全
                        _pending = buf;
                        _pendingStride = bgra.Width * 4;
                        _pendingW = tw; _pendingH = th;
                    }
                    catch (Exception ex)
                    {
                        // 解码异常（断流/文件变化/损坏帧）→ 发横幅；不让内部异常吐到最外层 catch 刷屏
                        Error?.Invoke("解码中断（" + ex.Message + "）");
                        // Leaves this file; the code after the loop still records it as played and
                        // marks the stream active.
                        break;
                    }

                    played++;

                    if (ThumbnailMode)
                    {
                        // 缩略图：四路同屏，别按实时速度拉 4x30fps 画布；错峰只第一下
                        if (firstWait > 0) { await Task.Delay(firstWait, ct).ConfigureAwait(false); firstWait = 0; }
                        if (StillMode)
                        {
                            // 静帧：只出一帧，之后每 120ms 查一次新段，最多等 4 秒
                            var waitStill = 0;
                            // Polls every 120 ms for up to 4000 ms. A new segment sets Path and
                            // stops the wait early; otherwise the same file is checked again by
                            // the freshness test.
                            while (!ct.IsCancellationRequested && waitStill < 4000)
                            {
                                await Task.Delay(120, ct).ConfigureAwait(false); waitStill += 120;
                                try { var cur = _getLatest?.Invoke(); if (!string.IsNullOrWhiteSpace(cur) && !string.Equals(cur, path, StringComparison.OrdinalIgnoreCase)) { Path = cur; break; } } catch { }
                            }
                            // Only one frame per file is shown in still mode.
                            _lastFilePath = path; break;
                        }
                        else { var iv = ThumbnailIntervalMs; await Task.Delay(iv > 0 ? iv : 1000, ct).ConfigureAwait(false); }
                    }
                    else
                    {
                        double wall = sw.Elapsed.TotalMilliseconds;
                        // The schedule follows the source rate. For example, with srcFps 30, frame
                        // 3 and 50 ms elapsed, the wait is 3·33.3 − 50 ≈ 50 ms.
                        int wait = (int)(played * (1000.0 / srcFps) - wall);
                        // 把帧率压到 MaxDecodeFps：解码是每帧最贵那一段，这里压的是它
                        double maxFps = MaxDecodeFps;
                        // With MaxDecodeFps 15 the minimum wait is 66 ms, which lifts the 50 ms
                        // above to 66. A value outside (0.5, 120] sets no minimum.
                        int capFloorMs = maxFps > 0.5 && maxFps <= 120 ? (int)(1000.0 / maxFps) : 0;
                        if (wait < capFloorMs) wait = capFloorMs;
                        // No single wait is longer than 250 ms, so a change of Path or a
                        // cancellation is noticed quickly.
                        if (wait > 250) wait = 250;
                        // Waits under 5 ms only yield rather than sleep.
                        if (wait >= 5) await Task.Delay(wait, ct).ConfigureAwait(false);
                        else await Task.Yield();
                        // Under the cap, frames already past due are skipped (Grab only, no
                        // conversion), so playback keeps the source's real-time pace.
                        while (!ct.IsCancellationRequested && (played + 1) * (1000.0 / srcFps) <= sw.Elapsed.TotalMilliseconds && cap.Grab()) played++;
                    }
                }
                // Remembered so that the next pass runs the freshness check before replaying the
                // same file.
                _lastFilePath = path;
                MarkActive();
                Log($"[seg] {System.IO.Path.GetFileName(path)} {w}x{h}->{tw}x{th} 播{played}帧/{sw.ElapsedMilliseconds}ms" + (played > 0 && sw.ElapsedMilliseconds > 0 ? $" → {played * 1000.0 / sw.ElapsedMilliseconds:F1}fps" : ""));
            }
            catch (Exception lex)
            {
                // Logs only the exception type, the message and the first stack line, then backs
                // off 500 ms; cancellation during that delay is swallowed and ends the loop.
                Log("[seg] loop异常 " + lex.GetType().Name + ": " + lex.Message + " | " + (lex.StackTrace?.Split('\n')[0] ?? "").Trim());
                try { await Task.Delay(500, ct).ConfigureAwait(false); } catch { }
            }
        }
    }

    /// <summary>
    /// Raises StreamActive only on a change of state, so listeners see one event per transition.
    /// </summary>
    private void MarkActive()
    {
        if (!_active)
        {
            _active = true;
            StreamActive?.Invoke(true);
        }
    }

    /// <summary>
    /// D3D11 硬件解码优先，硬件不可用自动降级软解；ForceSoft=true 跳过硬解。
    /// </summary>
    public bool ForceSoft { get; set; }

    private VideoCapture OpenCapture(string path)
    {
        // Uses any available backend without the hardware attempt.
        if (ForceSoft) return new VideoCapture(path, VideoCaptureAPIs.ANY);
        try
        {
            var hw = new VideoCapture();
            hw.Set(VideoCaptureProperties.HwAcceleration, (double)VideoAccelerationType.D3D11);
            hw.Set(VideoCaptureProperties.HwDevice, -1);
            hw.Open(path, VideoCaptureAPIs.FFMPEG);
            // The hardware capture is kept only if the property reads back as D3D11 and a frame
            // width is known; otherwise it is disposed and software decoding is used.
            if (hw.IsOpened() && hw.Get(VideoCaptureProperties.HwAcceleration) == (double)VideoAccelerationType.D3D11
                && hw.Get(VideoCaptureProperties.FrameWidth) > 0)
            {
                Log($"[seg] 硬解 OK {System.IO.Path.GetFileName(path)}");
                return hw;
            }
            hw.Dispose();
        }
        catch (Exception ex)
        {
            Log("[seg] 硬解失败,回退软解: " + ex.Message);
        }
        return new VideoCapture(path, VideoCaptureAPIs.ANY);
    }

    /// <summary>
    /// Like MarkActive, it raises StreamActive(false) only when the state actually changes.
    /// </summary>
    private void MarkInactive()
    {
        if (_active)
        {
            _active = false;
            StreamActive?.Invoke(false);
        }
    }

    private bool _active;

    /// <summary>
    /// An unreadable timestamp becomes MinValue, which makes the file look stale.
    /// </summary>
    private static DateTime SafeLastWrite(string p) { try { return File.GetLastWriteTime(p); } catch { return DateTime.MinValue; } }

    /// <summary>追加写程序目录下的 run.log。</summary>
    private static void Log(string s)
    {
        // Opens, appends and closes the file on every call; any failure to write is ignored.
        try { using var w = new StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run.log"), true, System.Text.Encoding.UTF8); w.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s); } catch { }
    }

    private void EnsureBitmap(int w, int h)
    {
        // Without a target Image there is nowhere to show frames, so no bitmap is made.
        var d = _target?.Dispatcher;
        if (d == null) return;
        if (_wb != null && _wbW == w && _wbH == h) return;
        void create()
        {
            _wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            _wbW = w; _wbH = h;
            if (_target != null) _target.Source = _wb;
        }
        // Called from the decode thread, so it blocks until the UI thread has created the bitmap
        // and set it as the Image source.
        if (d.CheckAccess()) create(); else d.Invoke(create);
    }

    public void Stop()
    {
        // Cancelling makes the loop's delays throw, which ends it; Stop does not wait for it.
        try { _cts?.Cancel(); } catch { }
        try { _timer?.Stop(); } catch { }
        _timer = null;
        try { _wb = null; } catch { }
        // Resetting the size forces EnsureBitmap to build a new bitmap on the next file.
        _wbW = _wbH = 0;
        _pending = null;
        _loop = null;
    }

    public void Dispose()
    {
        Stop();
        try { _cts?.Dispose(); } catch { }
    }
}
