/*
 * Connects CameraCapture to a WPF Image. The capture task stores only the newest BGRA buffer, and
 * a 33 ms DispatcherTimer on the UI thread copies it into a WriteableBitmap, so frames that arrive
 * in between are dropped. The same frames also reach, as Mats, a one-shot JPEG snapshot and an
 * optional LocalCamRecorder. Expected order is Open, Start, optionally StartRecording, then Stop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;   // DispatcherPriority
using OpenCvSharp;

namespace JudgeMonitor.Services;

public sealed class CameraRenderer : IDisposable
{
    private readonly CameraCapture _capture = new();
    private DispatcherTimer? _timer;
    private WriteableBitmap? _wb;
    /// <summary>
    /// Newest-frame slot, swapped by reference between the capture task and the timer.
    /// </summary>
    private byte[]? _pending;
    private int _pendingStride;
    private LocalCamRecorder? _rec;
    public const int NoFrameSeconds = 8;   // 超过此时间无新帧 → 上报，避免静默黑画面
    /// <summary>
    /// Never reset, so the no-signal Error fires at most once per renderer.
    /// </summary>
    private bool _noFrameReported;
    private System.Windows.Controls.Image? _currentImage;   // Attach 时更换的目标控件
    private volatile bool _wantJpeg;
    public event Action<byte[]>? JpegReady;
    public void RequestJpeg() => _wantJpeg = true;

    public int FrameWidth  => _capture.Width;
    public int FrameHeight => _capture.Height;
    public bool DisplayFrames { get => _capture.WantDisplayFrames; set => _capture.WantDisplayFrames = value; }

    public event Action<string>? Error;   // 打开/采集失败时上报，避免画面静默

    // 只开设备不出画面——让卡片状态/水印先建立，再点「开启摄像机」
    public bool Open(int index)
    {
        if (!_capture.Open(index)) { Error?.Invoke("摄像头打开失败（可能被其他程序占用）"); return false; }
        return true;
    }

    /// <summary>
    /// True only after Start has built the bitmap and while the device is still open.
    /// </summary>
    public bool IsRunning => _wb is not null && _capture.IsOpen;

    // 把已渲染的画面移到新控件（切换摄像机用，不重开设备）
    public void Attach(System.Windows.Controls.Image target)
    {
        _currentImage = target;
        // Before Start the control is only remembered, and Start will then draw into it.
        if (_wb is null) return;
        try
        {
            target.Source = _wb;
            target.Visibility = Visibility.Visible;
        }
        catch { }
    }

    public void ResetHandlers()
    {
        // Drops all subscribers, so a reused renderer stops calling earlier handlers.
        Error = null;
        RecordError = null;
        SliceClosed = null;
        JpegReady = null;
    }

    public event Action<string>? RecordError;

    public void Start(System.Windows.Controls.Image target)
    {
        if (!_capture.IsOpen) return;           // 未打开设备 → 不出画面，等点「开启摄像机」

        // Sized from the capture's Width/Height, the same size as the buffers RunAsync produces,
        // so the full-bitmap WritePixels rect matches them.
        _wb = new WriteableBitmap(_capture.Width, _capture.Height, 96, 96, PixelFormats.Bgra32, null);

        // 优先用 Attach 设置的控件，否则用调用方给的控件
        var tgt = _currentImage ?? target;
        _currentImage = tgt;
        tgt.Source = _wb;
        tgt.Visibility = Visibility.Visible;

        // The timer runs on the dispatcher of the control passed in, even when an attached control
        // is drawn to.
        _timer = new DispatcherTimer(DispatcherPriority.Normal, target.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _timer.Tick += (_, _) =>
        {
            // Compares wall-clock time with the capture's last good read. More than 8 seconds
            // without a frame raises Error once.
            if (!_noFrameReported && (DateTime.Now - _capture.LastFrameAt).TotalSeconds > NoFrameSeconds)
            {
                _noFrameReported = true;
                Error?.Invoke($"摄像头无信号（{NoFrameSeconds} 秒无画面）\n检查：信号源是否开机 / 设备是否被其他程序占用");
            }
            var pending = _pending;
            if (pending is null || _wb is null) return;
            try
            {
                _wb.Lock();
                try { _wb.WritePixels(new Int32Rect(0, 0, _wb.PixelWidth, _wb.PixelHeight), pending, _pendingStride, 0); }
                finally { _wb.Unlock(); }
            }
            catch { /* 渲染异常忽略，下一帧继续 */ }
            // Cleared after writing so an unchanged buffer is not copied again; a newer one stays.
            Interlocked.CompareExchange(ref _pending, null, pending);
        };
        _timer.Start();

        _capture.RunAsync((bytes, stride, _) => { _pending = bytes; _pendingStride = stride; }, mat =>
        {
            // The flag is cleared before encoding, so each request yields at most one JPEG, at
            // quality 55.
            if (_wantJpeg) { _wantJpeg = false; try { Cv2.ImEncode(".jpg", mat, out var jb, new[]{(int)ImwriteFlags.JpegQuality,55}); JpegReady?.Invoke(jb); } catch {} }
            // This callback owns the cloned Mat, so it disposes it whenever the recorder does not
            // take it.
            var rec = _rec;   // Stop may clear _rec meanwhile
            if (rec is null || rec.Failed) { mat.Dispose(); return; }   // 录像起不来/写挂了都停：不排队
            rec.Add(mat);
        }, default).ContinueWith(_ => Error?.Invoke("采集中断"), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    public void StartRecording(string root, string court, int camNo)
    {
        try
        {
            // Recording always uses TargetFps, whatever rate the capture was opened with.
            _rec = new LocalCamRecorder(root, court, camNo, _capture.Width, _capture.Height, CameraCapture.TargetFps);
            // 写端失败只上报一次就停，这里把它上报给控台（关键词：录像写入中断）
            _rec.Error += msg => RecordError?.Invoke(msg);
            _rec.SliceClosed += p => SliceClosed?.Invoke(p);
        }
        catch (Exception ex) { RecordError?.Invoke("录像启动失败：" + ex.Message); }
    }
    public event Action<string>? SliceClosed;   // 本地录像一片闭合（路径）

    public void Stop()
    {
        try { _timer?.Stop(); } catch { }
        // _rec is detached first, so the capture callback stops handing it frames.
        var rec = _rec; _rec = null;
        // Disposal runs off the calling thread because the recorder may wait up to 2.5 s for its
        // writer loop.
        Task.Run(() =>
        {
            try { rec?.Dispose(); } catch { }
            try { _capture.Dispose(); } catch { }
        });
    }

    public void Dispose() => Stop();
}
