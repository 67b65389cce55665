/*
 * Writes small synthetic mp4v clips with OpenCV and reads them back to check ReplayClipper's
 * joined replay and LocalCamRecorder's slices. Every frame is a single flat grey or colour, so the
 * mean of the first frame read back shows which segment a clip starts with. The tests run only on
 * x64.
 */
using JudgeMonitor.Services;
using OpenCvSharp;
using Xunit;

namespace JudgeMonitor.Tests;

/// Replay clips and local camera slices, written and read back with OpenCV (mp4v here).
public sealed class VideoTests : IDisposable
{
    private readonly TestEnv _env = new();

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// Writes a given number of flat frames of one grey level at 10 fps, 64×48.
    /// </summary>
    private static void WriteSegment(string path, int frames, byte level)
    {
        using var w = new VideoWriter(path, FourCC.FromString("mp4v"), 10, new Size(64, 48), true);
        Assert.True(w.IsOpened());
        using var m = new Mat(48, 64, MatType.CV_8UC3, new Scalar(level, level, level));
        for (int i = 0; i < frames; i++) w.Write(m);
    }

    /// <summary>
    /// Counts the readable frames and takes the mean of the first channel of the first frame. It
    /// returns -1 for the mean when no frame can be read.
    /// </summary>
    private static (int frames, double firstLevel) ReadBack(string path)
    {
        using var cap = new VideoCapture(path);
        using var m = new Mat();
        int n = 0;
        double first = -1;
        while (cap.Read(m) && !m.Empty())
        {
            if (n++ == 0) first = Cv2.Mean(m).Val0;
        }
        return (n, first);
    }

    [X64Fact]
    public void SaveClip_JoinsTheNewestSegments()
    {
        var segDir = Path.Combine(_env.Dir, "实时目录", "2");
        Directory.CreateDirectory(segDir);
        string latest = "";
        for (int i = 1; i <= 4; i++)
        {
            // The index is zero-padded to 15 digits so names sort in posting order. Segment i has
            // grey level i × 50, so segments 3 and 4 are 150 and 200.
            latest = Path.Combine(segDir, $"2_{i:D15}.mp4");
            WriteSegment(latest, 5, (byte)(i * 50));
        }
        var logs = new List<string>();

        // 2 seconds → ceil(2/2)+1 = 2 segments: the 3rd and the 4th.
        var clip = ReplayClipper.SaveClip(latest, 2, _env.Cfg.RecvRootEffective, "1", "M7", "2", "c1_cam2", logs.Add);

        Assert.NotNull(clip);
        Assert.Equal(Path.Combine(_env.Cfg.RecvRootEffective, "回放", DateTime.Now.ToString("yyyyMMdd"), "1号场", "M7", "第2局"), Path.GetDirectoryName(clip));
        var (frames, first) = ReadBack(clip!);
        // The clip holds 2 segments × 5 frames = 10 frames. Its first frame is near 150, with the
        // range leaving room for codec loss.
        Assert.Equal(10, frames);
        Assert.InRange(first, 140, 160);
        Assert.Contains(logs, l => l.StartsWith("回放已保存"));

        // A latest-segment path that does not exist returns null.
        Assert.Null(ReplayClipper.SaveClip(Path.Combine(segDir, "missing.mp4"), 2, _env.Dir, "1", "M7", "2", "c1_cam2"));
    }

    [X64Fact]
    public void LocalCamRecorder_ClosesSlicesAsMp4()
    {
        var closed = new List<string>();
        // Arguments are root, court "1", cam 3, 64×48 and 10 fps. The slice folder is expected as
        // c1_cam3.
        using (var rec = new LocalCamRecorder(Path.Combine(_env.Dir, "local"), "1", 3, 64, 48, 10))
        {
            rec.SliceClosed += p => { lock (closed) closed.Add(p); };
            // Six frames 20 ms apart go into one slice, so the closed slice must read back as 6
            // frames. The wait below allows up to 2 s.
            for (int i = 0; i < 6; i++)
            {
                rec.Add(new Mat(48, 64, MatType.CV_8UC3, new Scalar(0, 0, 200)));
                Thread.Sleep(20);
            }
            // A 250 ms pause closes the slice.
            for (int i = 0; i < 40 && closed.Count == 0; i++) Thread.Sleep(50);
            Assert.False(rec.Failed);
        }
        var slice = Assert.Single(closed);
        Assert.EndsWith(Path.Combine("c1_cam3", Path.GetFileName(slice)), slice);
        Assert.Equal(6, ReadBack(slice).frames);
    }

    [X64Fact]
    public void LocalCamRecorder_UnusableRoot_ReportsOnceAndFails()
    {
        // A plain file takes the place of the root folder, so the recorder cannot create folders
        // below it.
        var blocker = Path.Combine(_env.Dir, "a-file");
        File.WriteAllText(blocker, "not a folder");
        var errors = new List<string>();
        using var rec = new LocalCamRecorder(blocker, "1", 1, 64, 48, 10);
        rec.Error += e => { lock (errors) errors.Add(e); };
        for (int i = 0; i < 5; i++)
        {
            rec.Add(new Mat(48, 64, MatType.CV_8UC3, Scalar.All(0)));
            Thread.Sleep(100);
        }
        // The recorder reports the unusable folder once, through a single Error event, even though
        // five frames were added, and then sets Failed.
        for (int i = 0; i < 20 && !rec.Failed; i++) Thread.Sleep(50);
        Assert.True(rec.Failed);
        Assert.Contains("录像目录不可用", Assert.Single(errors));
    }
}
