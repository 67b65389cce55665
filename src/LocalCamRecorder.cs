/*
 * Writes frames to mp4 slices of about two seconds. Camera threads add Mats to a bounded queue
 * without blocking, and one background loop takes them, opening a writer per slice and closing it
 * when the slice expires, after 250 ms without frames, or on shutdown. A missing directory or
 * unusable codec sets a permanent failure, reported once, after which frames are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

namespace JudgeMonitor.Services;

/// <summary>把一路摄像头帧写成本地片段（root\yyyyMMdd-HHmm\c{court}_cam{n}）。单线程写队列，相机侧无阻塞。</summary>
public sealed class LocalCamRecorder : IDisposable
{
    /// <summary>
    /// Holds 30 frames. Add drops the frame when the queue is full.
    /// </summary>
    private readonly BlockingCollection<Mat> _queue = new(30);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _task;
    private readonly string _root, _court;
    private readonly int _camNo, _w, _h;
    private readonly double _fps;
    private VideoWriter? _wtr;
    private DateTime _sliceEnd;

    public LocalCamRecorder(string root, string court, int camNo, int w, int h, double fps)
    {
        _root = root; _court = court; _camNo = camNo; _w = w; _h = h;
        // Rates outside (1, 120] fall back to 30.
        _fps = fps > 1 && fps <= 120 ? fps : 30;
        _task = Task.Run(() => Loop(_cts.Token));
    }

    public event Action<string>? Error;   // 写端出问题时上报；只上报一次，由控台决定怎么提示
    public event Action<string>? SliceClosed;   // 成功写完一片 mp4（路径）
    private string _slicePath = "";
    public string CodecName => _usedCodec;
    private readonly object _wlock = new();
    private bool _writeFailed;
    private bool _failReported;
    private string _usedCodec = "?";

    /// <summary>是否已经判定无法继续录（目录不可用/编码器打不开）。采集线程据此不再入队。</summary>
    public bool Failed => _writeFailed;

    /// <summary>相机线程调用：传进来一个已复制好的 Mat，所有权归队列；队列满则丢弃。
    /// 已经认定写不出就不再入队——不然队列满后每来一帧都要挪进挪出一次。</summary>
    public void Add(Mat frame)
    {
        if (_cts.IsCancellationRequested || _writeFailed) { frame.Dispose(); return; }
        // TryAdd never blocks. A frame that cannot be queued, also once Dispose has closed the
        // queue, is disposed here because ownership stays with this method.
        try { if (!_queue.TryAdd(frame)) frame.Dispose(); }
        catch (InvalidOperationException) { frame.Dispose(); }
    }

    private void Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A 250 ms gap closes the current slice, so a pause in frames ends the file.
                if (!_queue.TryTake(out var f, 250, ct)) { CloseWriter(); continue; }    // idle flush
                if (_writeFailed) { f.Dispose(); continue; }                            // 写端已挂：清队列但不再碰文件
                using (f)
                {
                    // Starts a new slice when none is open or the current one has run past
                    // _sliceEnd.
                    if (_wtr is null || DateTime.Now > _sliceEnd) { CloseWriter(); OpenWriter(); }
                    lock (_wlock) _wtr?.Write(f);   // 须为 Mat.Clone()，否则写错尺寸/通道
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
        CloseWriter();
    }

    private void OpenWriter()
    {
        if (_writeFailed) return;
        string dir;
        try
        {
            // One folder per minute and court/camera, so slices started in the same minute share
            // it.
            dir = Path.Combine(_root, DateTime.Now.ToString("yyyyMMdd-HHmm"), $"c{_court}_cam{_camNo}");
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) { Fail("录像目录不可用，已停止本地录像：" + ex.Message + "（当前根目录 " + _root + "）"); return; }
        try
        {
            // 文件名到毫秒：一轮里的第二片就算撞上同一个 HHmm 也不会盖掉第一片
            var file = DateTime.Now.ToString("HHmmssfff") + ".mp4"; _slicePath = Path.Combine(dir, file);
            // 编码器依次尝试 avc1 / H264 / mp4v，取第一个能打开的
            foreach (var c in new[] { "avc1", "H264", "mp4v" })
            {
                try
                {
                    // The writer is built at the constructor's w×h, so queued frames must already
                    // have that size and be BGR.
                    var w = new VideoWriter(_slicePath, FourCC.FromString(c), _fps, new Size(_w, _h), true);
                    if (w.IsOpened()) { _wtr = w; _usedCodec = c; break; }
                    try { w.Release(); } catch { }
                    try { w.Dispose(); } catch { }
                }
                catch { }
            }
            if (_wtr is null) { Fail("录像编码器打不开，已停止本地录像（" + dir + "）"); return; }
            // Slice length is two seconds from writer open.
            _sliceEnd = DateTime.Now.AddSeconds(2);
        }
        catch (Exception ex)
        {
            // 写端一旦启不来就别接着启
            try { _wtr?.Release(); } catch { } _wtr = null;
            Fail("录像启动失败，已停止本地录像：" + ex.Message);
        }
    }

    // 写端关停：不是"这一帧写不进"，是"以后都写不进"——典型是目录建不了、编码器打不开。
    // 这一类故障不会自己好，留着采集线程每帧反复去碰只会刷日志，所以直接停下来，错误只往外报一次。
    private void Fail(string msg)
    {
        // The flag is set before closing so the loop drains the queue without reopening.
        _writeFailed = true;
        CloseWriter();
        if (_failReported) return;
        _failReported = true;
        try { Error?.Invoke(msg); } catch { }
    }

    private void CloseWriter()
    {
        lock (_wlock)
        {
            // Locked because Dispose and the writer loop can both close the writer.
            if (_wtr is null) return;   // 上一片已经关过就别重复上报
            try { _wtr.Release(); try { SliceClosed?.Invoke(_slicePath); } catch { } } catch { }
            _wtr = null;
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        try { _queue.CompleteAdding(); } catch { }
        // Waits at most 2.5 s for the loop, then closes the writer regardless; a write in progress
        // holds the lock, so the writer is not released under it.
        try { _task.Wait(2500); } catch { }
        CloseWriter();
        // Frames still queued are released with the queue.
        try { while (_queue.TryTake(out var left)) left.Dispose(); } catch { }
        try { _queue.Dispose(); } catch { }
        try { _cts.Dispose(); } catch { }
    }
}
