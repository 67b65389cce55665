/*
 * Saves the last few seconds of a camera as one mp4. It takes the newest segment files from the
 * folder of the given segment, re-encodes their frames back to back into a file under
 * root/回放/date/court/match/game, and returns its path. If no encoder opens, it copies the raw
 * segments into a folder and returns that folder instead. Any failure is reported through log and
 * returns null.
 */
using System.IO;
using System.Linq;
using OpenCvSharp;

namespace JudgeMonitor.Services;

/// <summary>
/// 回放片段保存（段落回播）。
/// 保存最近 N 秒的回播：复用已有分段拼接为单一 mp4，落盘到 RecordingClips/回放/。
/// 按文件名排序取覆盖 N 秒的最近几段、重编码相连，输出 mp4。
/// </summary>
public static class ReplayClipper
{
    /// <summary>
    /// 把 latestSegPath 所在目录里最近 <paramref name="seconds"/> 秒的段
    /// 顺序拼接到一个 mp4 并保存到 RecordingClips/回放/。失败返回 null。
    /// 子目录按 回放/{date}/{court}号场/{matchNo}/第{gameNo}局/ 组织。
    /// </summary>
    public static string? SaveClip(string latestSegPath, int seconds, string root, string court, string matchNo, string gameNo, string camTag, Action<string>? log = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(latestSegPath) || !File.Exists(latestSegPath)) return null;
            var dir = Path.GetDirectoryName(latestSegPath);
            if (string.IsNullOrEmpty(dir)) return null;

            // 取 ceil(seconds/2)+1 段覆盖保存窗口，+1 保险把最新段也吃进去
            int want = Math.Max(1, (int)Math.Ceiling(seconds / 2.0)) + 1;
            // The newest segments are taken to be those whose names sort last; fewer are used if
            // the folder holds fewer.
            var segs = Directory.GetFiles(dir, "*.mp4")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .TakeLast(want)
                .ToArray();
            if (segs.Length == 0) return null;

            // 子目录按 日期/场次/比赛/局 组织 → 一眼能找到属于哪一局（yyyyMMdd 排序）
            var matchDir = string.IsNullOrWhiteSpace(matchNo) || matchNo == "-" ? "自由录制" : SafeName(matchNo);
            var no = string.IsNullOrWhiteSpace(gameNo) ? "1" : SafeName(gameNo);
            // Example: court "3", match "A/12" and game "" give root/回放/yyyyMMdd/3号场/A12/第1局.
            var outDir = Path.Combine(root, "回放", DateTime.Now.ToString("yyyyMMdd"), SafeName(court) + "号场", matchDir, "第" + no + "局");
            Directory.CreateDirectory(outDir);
            var ts = DateTime.Now.ToString("HHmmss");
            // Named by camTag and the time to the second, so two saves of one camera within the
            // same second target the same name.
            var outPath = Path.Combine(outDir, SafeName(camTag) + "_" + ts + ".mp4");

            // 输出参数取段的分辨率/帧率
            int width = 0, height = 0;
            double fps = 30.0;
            try
            {
                using var first = new VideoCapture(segs[0], VideoCaptureAPIs.ANY);
                if (first.IsOpened())
                {
                    width = (int)first.Get(VideoCaptureProperties.FrameWidth);
                    height = (int)first.Get(VideoCaptureProperties.FrameHeight);
                    var f = first.Get(VideoCaptureProperties.Fps);
                    if (f > 1 && f <= 120) fps = f;
                }
            }
            catch { }
            // If the first segment can't be read, the output is sized 1920×1080.
            if (width <= 0 || height <= 0) { width = 1920; height = 1080; }

            // 依次尝试 avc1 / H264 / mp4v，取第一个能打开的编码器
            VideoWriter? writer = null;
            foreach (var cc in new[] { "avc1", "H264", "mp4v" })
            {
                try
                {
                    var w = new VideoWriter(outPath, FourCC.FromString(cc), fps, new OpenCvSharp.Size(width, height), true);
                    if (w.IsOpened()) { writer = w; log?.Invoke("回放编码=" + cc); break; }
                    // An encoder that fails to open is released before the next one is tried.
                    w.Release(); w.Dispose();
                }
                catch { }
            }

            // 编码器都不可用：把各段原样复制到同名文件夹
            if (writer == null)
            {
                var folder = Path.Combine(outDir, SafeName(camTag) + "_" + ts);
                Directory.CreateDirectory(folder);
                // Existing files of the same name are overwritten.
                foreach (var s in segs) File.Copy(s, Path.Combine(folder, Path.GetFileName(s)), true);
                log?.Invoke($"回放：编码器不可用，已原样复制 {segs.Length} 片 → {folder}");
                return folder;
            }

            // 逐段读取、重新编码拼成单一 mp4
            long frames = 0;
            using var mat = new Mat();
            // Disposing the writer here finalises the mp4 before its path is logged and returned.
            using (writer)
            {
                foreach (var seg in segs)
                {
                    try
                    {
                        using var cap = new VideoCapture(seg, VideoCaptureAPIs.ANY);
                        if (!cap.IsOpened()) continue;
                        // Frames are written at the size taken from the first segment, scaled when
                        // they differ, and a file's first empty frame ends it.
                        while (cap.Read(mat))
                        {
                            if (mat.Empty()) break;
                            if (mat.Width != width || mat.Height != height) Cv2.Resize(mat, mat, new OpenCvSharp.Size(width, height));
                            writer.Write(mat);
                            frames++;
                        }
                    }
                    catch { /* 单段坏了跳过，不影响整体 */ }
                }
            }

            // No frame read from any segment: the empty file is no clip.
            if (frames == 0) { try { File.Delete(outPath); } catch { } log?.Invoke("回放片段保存失败：没有读到任何帧"); return null; }
            log?.Invoke($"回放已保存 {outPath}（{frames} 帧 {width}x{height}）");
            return outPath;
        }
        catch (Exception ex)
        {
            log?.Invoke("回放片段保存失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>文件名去非法字符（比赛编号等可能含 / ? 等）。</summary>
    private static string SafeName(string s)
    {
        // Blank input becomes "unknown". Otherwise invalid characters are removed, e.g. "A/12"
        // becomes "A12", and an input made only of invalid characters becomes empty.
        if (string.IsNullOrWhiteSpace(s)) return "unknown";
        var bad = Path.GetInvalidFileNameChars();
        return new string(s.Where(c => !bad.Contains(c)).ToArray());
    }

}
