/*
 * Runs the recorder-cloud clients against an in-process HTTP server that TestEnv starts on a free
 * loopback port with a fixed token and a 3 s activity window. Start must run before any client is
 * built, because it points the upload, sysstat, video base URLs and token at that server. Phones
 * are imitated with multipart posts, and background work is awaited by polling with Until. The one
 * exception is the dispose test, which runs its own HttpListener so it can hold a reply back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using JudgeMonitor.Services;
using Xunit;

namespace JudgeMonitor.Tests;

/// The relay puller, cloud status, uploader, feed list and log reporter against the recorder-cloud stand-in.
public sealed class RecorderCloudTests : IDisposable
{
    private const string Token = "test-token";
    private readonly TestEnv _env = new();
    private readonly HttpClient _http = new();
    private string _url = "";

    public void Dispose()
    {
        _http.Dispose();
        _env.Dispose();
    }

    private async Task Start()
    {
        // The --ActiveSec value sets how long a cam stays listed without new segments, which the
        // relay test relies on to see cam2 pruned.
        _url = await _env.StartStandInAsync("--Token", Token, "--ActiveSec", "3");
        _env.Cfg.RecUploadBase = _url;
        _env.Cfg.SysStat124Base = _url + "/edge/sysstat";
        _env.Cfg.VideoBaseUrl = _url;
        _env.Cfg.RecToken = Token;
    }

    /// A segment posted to the relay as a phone posts it.
    private async Task PostSeg(int court, int cam, string text)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(court.ToString()), "\"court\"" },
            { new StringContent(cam.ToString()), "\"cam\"" },
            { new ByteArrayContent(Encoding.ASCII.GetBytes(text)), "\"file\"", "\"seg.mp4\"" },
        };
        (await _http.PostAsync(_url + "/recorder/live/seg", form)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Checks every 100 ms, up to seconds × 10 times (5 → 50 checks, about 5 s), then asserts once
    /// more, so a condition that turns true at the last moment still passes.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds)
    {
        for (int i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), "timed out");
    }

    [Fact]
    public async Task Relay_PullsNewSegmentsOnce_AndPrunesACamThatStops()
    {
        await Start();
        await PostSeg(1, 1, "c1 a");
        await PostSeg(1, 2, "c2 a");
        await PostSeg(1, 2, "c2 b");
        // Court "1"; the trailing ! assumes Start returns a fetcher here. All three segments were
        // posted before it starts.
        using var relay = CloudRelayFetcher.Start(_url, Token, _env.Cfg.RecvRootEffective, "1", 4)!;

        await Until(() => relay.Channels.Count == 2, 5);
        // Channel keys take the form c{court}_cam{cam}. The cam number also names the folder under
        // RecvRootEffective where that cam's files land.
        Assert.Equal(new[] { "c1_cam1", "c1_cam2" }, relay.Channels.Select(c => c.Key));
        Assert.Equal("c2 b", File.ReadAllText(relay.LatestFile("c1_cam2")!));
        Assert.StartsWith(Path.Combine(_env.Cfg.RecvRootEffective, "实时目录", "2"), relay.LatestFile("c1_cam2"));

        // cam1 goes on posting, cam2 stops: after the 3 s window it leaves the channels.
        for (int i = 0; i < 8 && relay.Channels.Count == 2; i++)
        {
            // Up to 8 rounds of about 1 s each keep cam1 fresh while cam2 ages past the 3 s
            // window. The loop ends as soon as the count drops.
            await PostSeg(1, 1, "c1 " + i);
            await Task.Delay(1000);
        }
        Assert.Equal("c1_cam1", Assert.Single(relay.Channels).Key);
        Assert.Null(relay.LatestFile("c1_cam2"));
        // Several polls saw cam2's seq 2; it was fetched (and written) only once.
        Assert.Single(Directory.GetFiles(Path.Combine(_env.Cfg.RecvRootEffective, "实时目录", "2")));
        Assert.Equal("", relay.LastError);
    }

    [Fact]
    public async Task Status_Online_BlankToken_WrongToken()
    {
        await Start();
        using (var st = new CloudStatusService())
        {
            // S122 follows RecUploadBase and S124 follows SysStat124Base. Because the server runs
            // in-process, its reported core count is this machine's.
            await Until(() => st.S122.Online && st.S124.Online, 5);
            Assert.Equal(Environment.ProcessorCount, st.S122.Cores);
            Assert.InRange(st.S124.Mem, 0.1, 100);
        }

        // With a blank token, S122 reports the not-configured error without going online. The wait
        // is on S124 because both snapshots fail.
        _env.Cfg.RecToken = "";
        using (var st = new CloudStatusService())
        {
            await Until(() => st.S124.Err != "", 3);
            Assert.Equal(("未配置地址或令牌", false), (st.S122.Err, st.S122.Online));
        }

        // A wrong token makes the server answer with something other than ok, and both snapshots
        // carry the same error text.
        _env.Cfg.RecToken = "wrong";
        using (var st = new CloudStatusService())
        {
            await Until(() => st.S124.Err != "", 3);
            Assert.Equal(("返回非 ok", "返回非 ok"), (st.S122.Err, st.S124.Err));
        }

        // An endpoint that takes the connection but never answers: the 8 s client timeout.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener queues connections but never accepts or answers them. Only S122 is pointed
        // at it, and the 12 s wait outlasts the client's 8 s timeout.
        silent.Start();
        _env.Cfg.RecUploadBase = "http://" + silent.LocalEndpoint;
        using (var st = new CloudStatusService())
        {
            await Until(() => st.S122.Err != "", 12);
            Assert.Equal(("超时", false), (st.S122.Err, st.S122.Online));
        }
        silent.Stop();
    }

    [Fact]
    public async Task Uploader_SegmentsPosterDirector_AndTheSwitch()
    {
        await Start();
        _env.Cfg.NetfrontUpload = true;
        _env.Cfg.MatchCode = "NS2026";
        var seg = Path.Combine(_env.Dir, "seg.mp4");
        File.WriteAllText(seg, "segment bytes");
        var logs = new List<string>();
        // The room provider returns null. The assertions below expect files under
        // store/c1_<MatchCode>/cam<cam> all the same.
        using var up = new NetfrontUploader(() => null, l => { lock (logs) logs.Add(l); });

        // The same file is enqueued twice. The copies are stored as 0.mp4 and 1.mp4 in posting
        // order, and the poster bytes are stored unchanged as poster.jpg.
        up.EnqueueSeg(2, seg);
        up.EnqueueSeg(2, seg);
        up.EnqueuePoster(2, new byte[] { 0xFF, 0xD8, 0xFF });
        await Until(() => up.SegCount == 2 && up.PosterCount == 1, 5);
        var room = Path.Combine(_env.Dir, "store", "c1_NS2026", "cam2");
        Assert.Equal("segment bytes", File.ReadAllText(Path.Combine(room, "1.mp4")));
        Assert.True(File.Exists(Path.Combine(room, "0.mp4")));
        Assert.Equal(3, File.ReadAllBytes(Path.Combine(room, "poster.jpg")).Length);

        up.SendDirector(3, false);
        await Until(() => { lock (logs) return logs.Contains("[up] director → cam3 ok（观众端轮询切换）"); }, 5);

        // After the switch is turned off, a new segment is dropped. After 700 ms the count is
        // still 2 and no 2.mp4 exists.
        _env.Cfg.NetfrontUpload = false;
        up.EnqueueSeg(2, seg);
        await Task.Delay(700);
        Assert.Equal(2, up.SegCount);
        Assert.False(File.Exists(Path.Combine(room, "2.mp4")));
    }

    [Fact]
    public async Task Uploader_DisposeWaitsForTheUploadInFlight()
    {
        using var slow = new HttpListener();
        var url = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
        slow.Prefixes.Add(url);
        slow.Start();
        (_env.Cfg.RecUploadBase, _env.Cfg.RecToken, _env.Cfg.NetfrontUpload) = (url, Token, true);
        var seg = Path.Combine(_env.Dir, "seg.mp4");
        File.WriteAllText(seg, "segment bytes");
        // The room provider returns a fixed name, and no log callback is given.
        var up = new NetfrontUploader(() => "c1_test");
        up.EnqueueSeg(1, seg);

        static void Reply(HttpListenerContext c, string json)
        {
            c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(json));
            c.Response.Close();
        }
        // /rooms gets no room; the segment's ok comes 300 ms after Dispose has begun.
        HttpListenerContext ctx;
        while ((ctx = await slow.GetContextAsync()).Request.Url!.AbsolutePath != "/live_seg") Reply(ctx, "{\"rooms\":[]}");
        // The ok is sent 300 ms later on the thread pool while Dispose runs. A SegCount of 1
        // afterwards shows Dispose waited for that upload to finish.
        _ = Task.Delay(300).ContinueWith(_ => Reply(ctx, "{\"ok\":true}"));
        up.Dispose();
        Assert.Equal(1, up.SegCount);
    }

    [Fact]
    public async Task Feeds_ListTheRelaysActiveCams_AndOkFalseGivesNone()
    {
        await Start();
        await PostSeg(2, 1, "x");
        // The only active cam is court 2 cam 1, so the list holds one feed with id c2_cam1.
        var feed = Assert.Single(await LiveStreamService.LoadFeedsAsync());
        Assert.Equal((2, 1, "c2_cam1"), (feed.Court, feed.Cam, feed.Id));
        Assert.EndsWith(".m3u8", feed.M3u8);

        // The sysstat handler answers {"ok":false} to a wrong token; the list reads that as no feeds.
        _env.Cfg.VideoBaseUrl = _url + "/sysstat?token=wrong&x=";
        Assert.Empty(await LiveStreamService.LoadFeedsAsync());
    }

    [Fact]
    public async Task LogReporter_ReportArrivesWithSeqEventsAndSnapshot()
    {
        await Start();
        using var rep = new LogReporter
        {
            Endpoint = _url + "/referee-log", Token = Token,
            SnapshotProvider = () => new Dictionary<string, object> { ["court"] = "1", ["recv"] = 3 },
        };
        // The event is added before Start, so the first report, with seq 1, carries it. The
        // snapshot fields are merged into the report at top level.
        rep.AddEvent("[recv] 测试事件");
        rep.Start();
        await Until(() => rep.LastOk, 8);

        var doc = JsonDocument.Parse(await _http.GetStringAsync(_url + "/referee-log"));
        var r = Assert.Single(doc.RootElement.GetProperty("reports").EnumerateArray());
        Assert.Equal(1, r.GetProperty("seq").GetInt32());
        Assert.EndsWith("[recv] 测试事件", r.GetProperty("events")[0].GetString());
        Assert.Equal(("1", 3), (r.GetProperty("court").GetString(), r.GetProperty("recv").GetInt32()));
        Assert.Equal(Environment.MachineName, r.GetProperty("host").GetString());
    }
}
