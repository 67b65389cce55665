/*
 * Opens one DirectShow camera through OpenCvSharp and streams its frames to callbacks. Open resets
 * the target size and frame rate, closes any earlier device, then TryOpen probes the native size.
 * When forcing is requested, it applies MJPG and the targets on a worker thread with a timeout,
 * and rebuilds the capture if the driver hangs. It then fixes the output Width/Height that every
 * streamed frame is scaled to. RunAsync reads on a pool thread and refreshes the timestamp behind
 * LastFrameAt. It hands BGRA bytes and cloned Mats to the caller, and stops once Close drops the
 * capture.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DirectShowLib;
using OpenCvSharp;

namespace JudgeMonitor.Services;

public sealed class CameraCapture : IDisposable
{
    public const int TargetWidth = 640;
    public const int TargetHeight = 480;
    public const double TargetFps = 15.0;
    /// <summary>
    /// Null whenever closed. It is replaced by Open and read by the RunAsync loop and by
    /// TryReadBgra.
    /// </summary>
    private VideoCapture? _cap;
    /// <summary>
    /// Held around every read and by Close, so the capture is never released during a read.
    /// </summary>
    private readonly object _capLock = new();
    private readonly Mat _frame = new();
    /// <summary>
    /// Reused resize target. onMat only ever receives a clone, so the next frame can overwrite this
    /// buffer.
    /// </summary>
    private readonly Mat _small = new();
    private bool _disposed;
    private bool _forceSet;
    private const int ForceSetTimeoutMs = 10000;
    private const int ReopenTimeoutMs = 60000;
    /// <summary>
    /// Per-Open targets. Open replaces a non-positive request with the matching Target constant.
    /// </summary>
    private int _tw = TargetWidth;
    private int _th = TargetHeight;
    private double _tfps = TargetFps;

    /// <summary>
    /// Returns the target rate that throttles RunAsync, not a measured rate. A failed or timed-out
    /// force resets it to TargetFps.
    /// </summary>
    public double ActualFps => _tfps;   // 当前目标帧率，RunAsync 按它节流
    public bool ForcedApplied { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsOpen => _cap?.IsOpened() == true;

    // 供状态显示
    public static System.Collections.Generic.List<CameraDevice> EnumerateDevices()
    {
        var list = new System.Collections.Generic.List<CameraDevice>();
        try
        {
            // The position in this DirectShow list is what gets passed as the index to Open. Any
            // exception leaves the list empty or partial instead of throwing.
            var devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            for (int i = 0; i < devices.Length; i++) list.Add(new CameraDevice(i, devices[i].Name));
            foreach (var d in devices) d.Dispose();
        }
        catch { }
        return list;
    }

    public bool Open(int index) => Open(index, TargetWidth, TargetHeight, TargetFps, forceSet: false);

    public bool Open(int index, int tw, int th, double tfps, bool forceSet = false)
    {
        // forceSet: 强制请求分辨率/帧率（MJPG + 宽/高/帧率）
        _tw = tw > 0 ? tw : TargetWidth;
        _th = th > 0 ? th : TargetHeight;
        _tfps = tfps > 0 ? tfps : TargetFps;
        _forceSet = forceSet;
        ForcedApplied = false;
        // The previous device is released first, so reopening the same index is not blocked by
        // this instance.
        Close();
        return TryOpen(index, VideoCaptureAPIs.DSHOW);
    }

    private bool TryOpen(int index, VideoCaptureAPIs api)
    {
        VideoCapture? cap = null;
        try
        {
            cap = new VideoCapture(index, api);
            if (cap is null || !cap.IsOpened()) { cap?.Dispose(); return false; }

            int w = (int)cap.Get(VideoCaptureProperties.FrameWidth);
            int h = (int)cap.Get(VideoCaptureProperties.FrameHeight);
            double fps = cap.Get(VideoCaptureProperties.Fps);

            // A device that opens but reports zero size counts as a failure.
            if (w <= 0 || h <= 0) { cap.Release(); cap.Dispose(); return false; }

            // forceSet: 显式请求分辨率/帧率（只在当前值与请求值不同时）
            // 带超时：Set 卡在驱动里时，超时后整路只能重建 VideoCapture。
            if (_forceSet && (w != _tw || h != _th || Math.Abs(fps - _tfps) > 0.5))
            {
                // Forcing only runs when the size differs or the rate is off by more than 0.5 fps,
                // e.g. a reported 14.985 against 15.0 skips it.
                var (result, ow, oh) = TryForceResolution(cap, _tw, _th, _tfps, ForceSetTimeoutMs);
                if (result == ForceResult.Applied) { w = ow; h = oh; ForcedApplied = true; }
                else
                {
                    // A rejected force keeps the current capture at its native settings and only
                    // resets the throttle rate.
                    _tfps = TargetFps;   // 失败/超时：降级为初始化兜底
                    if (result == ForceResult.TimedOut)
                    {
                        // 驱动卡死：卡着的实例整路废弃（设置线程出了驱动后才在后台释放），在独立线程里重建
                        var hung = cap;
                        new Thread(() => { lock (hung) { try { hung.Release(); } catch { } try { hung.Dispose(); } catch { } } }) { IsBackground = true, Name = "CamReleaseHung" }.Start();
                        // The hung instance is not used again here. A fresh capture on the same
                        // index opens with driver defaults, and failure leaves the camera closed.
                        var (reopened, rw, rh) = TryReopenNative(index, ReopenTimeoutMs);
                        if (reopened is null) { _cap = null; return false; }
                        cap = reopened; w = rw; h = rh;
                        _forceSet = false;   // 兜底值已由 TryReopenNative 重新打开生效
                    }
                }
            }
            _cap = cap;
            // 宽大于目标时等比缩小
            int outW = w, outH = h;
            // Only wider frames shrink, keeping the ratio: 1280x720 with target 640 gives s=0.5,
            // so 640x360. Narrower frames keep their native size.
            if (outW > _tw)
            {
                double s = (double)_tw / outW;
                outH = (int)(outH * s);
                outW = _tw;
            }
            // cam_aspect：非空时把输出画面拉成该比例（"4:3"/"3:4"）
            double aspect = ParseAspect(AppConfig.Current.CamAspect);
            if (aspect > 0)
            {
                // The aspect overrides the scaled size and stretches the output: "4:3" gives
                // 640x480 and "3:4" gives 360x480 with 640x480 targets.
                if (aspect >= 1) { outW = _tw; outH = (int)Math.Round(_tw / aspect); }
                else { outH = _th; outW = (int)Math.Round(_th * aspect); }
            }
            Width  = outW;
            Height = outH;
            // Restarts the no-frame clock at open, so a watchdog does not fire on a stale time
            // from an earlier session.
            Interlocked.Exchange(ref _lastFrameTicks, DateTime.Now.Ticks);
            return true;
        }
        catch { try { cap?.Dispose(); } catch { } return false; }
    }

    private enum ForceResult { Rejected, TimedOut, Applied }

    // Set 可能卡在驱动里，允许超时后返回失败继续走初始化值
    private static (ForceResult, int w, int h) TryForceResolution(
        VideoCapture cap, int tw, int th, double tfps, int timeoutMs)
    {
        // The thread writes these locals and the caller reads them only after done is signalled. A
        // timed-out thread keeps running in the background.
        int outW = 0, outH = 0;
        var done = new ManualResetEventSlim(false);
        ForceResult result = ForceResult.Rejected;
        var t = new Thread(() =>
        {
            try
            {
                // Held until this thread leaves the driver; a timed-out caller releases cap under it.
                Monitor.Enter(cap);
                // A failed FourCC set is swallowed on its own, so width, height and rate are still
                // requested.
                try { cap.Set(VideoCaptureProperties.FourCC, FourCC.MJPG); } catch { }
                cap.Set(VideoCaptureProperties.FrameWidth, tw);
                cap.Set(VideoCaptureProperties.FrameHeight, th);
                cap.Set(VideoCaptureProperties.Fps, tfps);
                int w = (int)cap.Get(VideoCaptureProperties.FrameWidth);
                int h = (int)cap.Get(VideoCaptureProperties.FrameHeight);
                using var probe = new Mat();
                cap.Read(probe);
                // Applied needs a real frame and an exact width/height match. The frame rate is
                // not checked.
                if (!probe.Empty() && w == tw && h == th) { outW = w; outH = h; result = ForceResult.Applied; }
            }
            catch { result = ForceResult.Rejected; }
            finally { if (Monitor.IsEntered(cap)) Monitor.Exit(cap); done.Set(); }
        }) { IsBackground = true, Name = "CamForceSet" };
        t.Start();
        // On timeout the thread is abandoned and nothing it sets later is read.
        if (!done.Wait(timeoutMs)) return (ForceResult.TimedOut, 0, 0);
        return (result, outW, outH);
    }

    // 卡死重建：在独立线程里用已知 index 重开摄像头（不继续碰卡死的旧实例），成功则返回该实例
    private static (VideoCapture? cap, int w, int h) TryReopenNative(int index, int timeoutMs)
    {
        VideoCapture? cap = null;
        int outW = 0, outH = 0;
        var done = new ManualResetEventSlim(false);
        var t = new Thread(() =>
        {
            try
            {
                // Opened without any forced settings, so the driver's own size is used.
                var c = new VideoCapture(index, VideoCaptureAPIs.DSHOW);
                if (c is not null && c.IsOpened())
                {
                    int w = (int)c.Get(VideoCaptureProperties.FrameWidth);
                    int h = (int)c.Get(VideoCaptureProperties.FrameHeight);
                    if (w > 0 && h > 0) { cap = c; outW = w; outH = h; }
                    else { try { c.Release(); } catch { } try { c.Dispose(); } catch { } }
                }
                else { try { c?.Dispose(); } catch { } }
            }
            catch { }
            finally { done.Set(); }
        })
        { IsBackground = true, Name = "CamReopenNative" };
        t.Start();
        // A capture the thread opens after the timeout is not returned here.
        if (!done.Wait(timeoutMs)) return (null, 0, 0);
        return (cap, outW, outH);
    }

    // 支持 "4:3" / "3:4" / "16:9" / "9:16" 这类
    private static double ParseAspect(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Accepts one or two digits on each side, with ':' or '/': "16 / 9" gives 1.777, while
        // "4x3" or "100:1" gives 0, meaning no override.
        var m = System.Text.RegularExpressions.Regex.Match(s.Trim(), @"^(\d{1,2})\s*[:/]\s*(\d{1,2})$");
        if (!m.Success) return 0;
        int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value);
        return (a > 0 && b > 0) ? (double)a / b : 0;
    }

    // 采集线程刷新，监控线程读取
    private long _lastFrameTicks = DateTime.Now.Ticks;
    /// <summary>
    /// Ticks are kept as a long so the capture and monitor threads exchange them atomically.
    /// </summary>
    public DateTime LastFrameAt => new(Interlocked.Read(ref _lastFrameTicks));
    /// <summary>
    /// Volatile because the UI thread sets it while the capture loop reads it.
    /// </summary>
    public volatile bool WantDisplayFrames = true;  // false 时省掉 CvtColor+复制

    // 轻量单帧取证：读一帧转 BGRA 并复制出来（带 stride）
    public bool TryReadBgra(out byte[] bytes, out int stride)
    {
        bytes = Array.Empty<byte>(); stride = 0;
        if (_cap is null || !_cap.IsOpened()) return false;
        try
        {
            using var bgr = new Mat();
            // The frame is taken at native capture size, without the Width/Height scaling RunAsync
            // applies.
            lock (_capLock) { if (_cap is null) return false; _cap.Read(bgr); }
            if (bgr.Empty()) return false;
            using var bgra = new Mat();
            Cv2.CvtColor(bgr, bgra, ColorConversionCodes.BGR2BGRA);
            int bytesTotal = checked((int)(bgra.Total() * bgra.ElemSize()));
            bytes = new byte[bytesTotal];
            Marshal.Copy(bgra.Data, bytes, 0, bytesTotal);
            // Four bytes per BGRA pixel. The whole Mat is copied as one block, so rows are counted
            // as packed.
            stride = bgra.Width * 4;
            return bytes.Length > 0;
        }
        catch { return false; }
    }

    public Task RunAsync(Action<byte[], int, int> onFrame, Action<Mat>? onMat = null, CancellationToken ct = default)
    {
        return Task.Run(async () =>
        {
            using var bgr = new Mat();
            using var bgra = new Mat();
            // The loop ends on cancellation, or once Close nulls _cap and IsOpen turns false.
            while (!ct.IsCancellationRequested)
            {
                lock (_capLock) { if (!IsOpen) break; _cap!.Read(bgr); }
                // Empty reads do not refresh the timestamp, so a stalled signal shows up in
                // LastFrameAt.
                if (bgr.Empty()) { await Task.Delay(100, ct).ConfigureAwait(false); continue; }

                Interlocked.Exchange(ref _lastFrameTicks, DateTime.Now.Ticks);

                Mat frame = bgr;
                // Resizes only when the native frame differs from the Width/Height computed in
                // TryOpen.
                if (bgr.Width != Width || bgr.Height != Height)
                {
                    Cv2.Resize(bgr, _small, new OpenCvSharp.Size(Width, Height), interpolation: InterpolationFlags.Linear);
                    frame = _small;
                }

                if (WantDisplayFrames)
                {
                    Cv2.CvtColor(frame, bgra, ColorConversionCodes.BGR2BGRA);
                    int byteCount = checked((int)(bgra.Total() * bgra.ElemSize()));
                    var buf = new byte[byteCount];
                    Marshal.Copy(bgra.Data, buf, 0, byteCount);
                    // The third argument is the output width in pixels, not the height.
                    onFrame(buf, bgra.Width * 4, Width);   // stride=BGRA 行字节数
                }
                // Each clone belongs to the receiver, which must dispose it.
                onMat?.Invoke(frame.Clone());

                // The delay follows processing, so 15 fps waits 66 ms after each frame and the
                // real rate comes in below target. Cancellation here ends the task.
                await Task.Delay(1000 / (int)_tfps, ct).ConfigureAwait(false); // 按目标帧率节流
            }
        });
    }

    public void Close()
    {
        lock (_capLock)
        {
            try { _cap?.Release(); } catch { }
            try { _cap?.Dispose(); } catch { }
            _cap = null;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        Close();
        _frame.Dispose();
        try { _small.Dispose(); } catch { }
    }
}
