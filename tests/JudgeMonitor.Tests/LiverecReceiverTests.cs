/*
 * Drives a LiverecReceiver over real HTTP on loopback. The constructor sets the port and sideline
 * folder in the config and then calls Start, and builds _base from that same port. Each test posts
 * multipart segments and JSON bodies as a phone would, then checks both the HTTP replies and the
 * receiver's own Channels, RecStates and Received. Commands set on the receiver in code (match
 * meta, default, director, reset) are expected to show up in later replies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using JudgeMonitor.Services;
using Xunit;

namespace JudgeMonitor.Tests;

/// The LAN receiver on a free loopback port, spoken to as a phone speaks to it.
public sealed class LiverecReceiverTests : IDisposable
{
    private readonly TestEnv _env = new();
    private readonly HttpClient _http = new();
    private readonly LiverecReceiver _recv;
    private readonly string _base;

    public LiverecReceiverTests()
    {
        // Both settings are written before Start is called, so the receiver is started with this
        // test's port and folder.
        _env.Cfg.LiverecPort = TestEnv.FreePort();
        _env.Cfg.SidelineRoot = Path.Combine(_env.Dir, "side");
        // A null from Start becomes an exception, so every test fails here with a clear message
        // instead of at first use.
        _recv = LiverecReceiver.Start() ?? throw new InvalidOperationException("receiver did not start");
        _base = $"http://127.0.0.1:{_env.Cfg.LiverecPort}";
    }

    public void Dispose()
    {
        // Disposal runs in reverse order of creation: the receiver first, then the client, then
        // the environment whose config and folder the receiver was given.
        _recv.Dispose();
        _http.Dispose();
        _env.Dispose();
    }

    /// Multipart with quoted field names, as the phone sends them.
    private async Task<JsonElement> PostSeg(string dev, int cam, int seq)
    {
        var form = new MultipartFormDataContent();
        // Court is fixed at 1, so every segment in these tests goes to court 1 and shows up as
        // c1_camN.
        foreach (var (k, v) in new[] { ("court", "1"), ("cam", cam.ToString()), ("device_id", dev), ("seq", seq.ToString()), ("rec", "1") })
            form.Add(new StringContent(v), $"\"{k}\"");
        // The body is the text "segment N", so a test can read a saved file and tell which post it
        // came from.
        var file = new ByteArrayContent(Encoding.ASCII.GetBytes("segment " + seq));
        file.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        form.Add(file, "\"file\"", "\"seg.mp4\"");
        var resp = await _http.PostAsync(_base + LiverecReceiver.PathSeg, form);
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    private async Task<JsonElement> Json(HttpResponseMessage resp)
        => JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();

    private Task<HttpResponseMessage> PostJson(string path, string json)
        => _http.PostAsync(_base + path, new StringContent(json, Encoding.UTF8, "application/json"));

    [Fact]
    public async Task Handshake_Segments_Meta_CamTaken_Positions_Director()
    {
        var hs = await Json(await _http.GetAsync(_base + LiverecReceiver.PathHandshake));
        Assert.Equal("liverec-recv", hs.GetProperty("role").GetString());
        Assert.Equal(_env.Cfg.LiverecPort, hs.GetProperty("port").GetInt32());
        Assert.Equal(1, hs.GetProperty("court").GetInt32());

        var r = await PostSeg("devA", 2, 5);
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal(5, r.GetProperty("seq").GetInt32());
        Assert.False(r.TryGetProperty("cmd", out _));
        // The segment for cam 2 is expected as the only .mp4 under the 实时目录 subfolder "2" of the
        // effective sideline root.
        var saved = Directory.GetFiles(Path.Combine(_env.Cfg.SidelineRootEffective, "实时目录", "2"), "*.mp4");
        Assert.Equal("segment 5", File.ReadAllText(Assert.Single(saved)));
        var ch = Assert.Single(_recv.Channels);
        Assert.Equal("c1_cam2", ch.Key);
        Assert.Equal(saved[0], ch.LatestFile);
        Assert.Equal(new RecChannelState("c1_cam2", "devA", true), Assert.Single(_recv.RecStates));
        Assert.Equal(1, _recv.Received);

        // After SetMatchMeta the next segment's reply carries rec_start, once.
        _recv.SetMatchMeta(1, "M7", 2);
        r = await PostSeg("devA", 2, 6);
        // Expected to hold the values given to SetMatchMeta and the posting cam as p=cam2. The
        // next reply carries no cmd, so it is sent only once.
        Assert.Equal("rec_start|c=1|mt=M7|g=2|p=cam2", r.GetProperty("cmd").GetString());
        Assert.False((await PostSeg("devA", 2, 7)).TryGetProperty("cmd", out _));

        // Another phone on the same cam is refused.
        r = await PostSeg("devB", 2, 1);
        Assert.False(r.GetProperty("ok").GetBoolean());
        Assert.Equal("cam_taken", r.GetProperty("reason").GetString());
        Assert.Equal("devA", r.GetProperty("by").GetString());

        var ports = await Json(await _http.GetAsync(_base + LiverecReceiver.PathPorts + "?court=1&device_id=devB"));
        Assert.Equal(new[] { 2 }, ports.GetProperty("taken").EnumerateArray().Select(e => e.GetInt32()));
        // devB holds no cam at this point, so myCam is 0. For devA it is the cam it posted on.
        Assert.Equal(0, ports.GetProperty("myCam").GetInt32());
        ports = await Json(await _http.GetAsync(_base + LiverecReceiver.PathPorts + "?court=1&device_id=devA"));
        Assert.Equal(2, ports.GetProperty("myCam").GetInt32());

        var res = await Json(await PostJson(LiverecReceiver.PathReserve, "{\"court\":1,\"cam\":2,\"device_id\":\"devB\"}"));
        Assert.Equal("taken", res.GetProperty("reason").GetString());
        res = await Json(await PostJson(LiverecReceiver.PathReserve, "{\"court\":1,\"cam\":3,\"device_id\":\"devB\"}"));
        Assert.Equal(3, res.GetProperty("cam").GetInt32());
        var hb = await Json(await PostJson(LiverecReceiver.PathHeartbeat, "{\"device_id\":\"devB\",\"court\":1,\"cam\":3}"));
        Assert.Equal(3, hb.GetProperty("myCam").GetInt32());
        // Cam 9 is rejected with 400 instead of a taken reply.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostJson(LiverecReceiver.PathReserve, "{\"court\":1,\"cam\":9,\"device_id\":\"devB\"}")).StatusCode);

        var dir = await Json(await _http.GetAsync(_base + LiverecReceiver.PathDirector));
        // With no director set the reply is "main". After SetDirector(3) it is "cam3".
        Assert.Equal("main", dir.GetProperty("cam").GetString());
        _recv.SetDirector(3);
        dir = await Json(await _http.GetAsync(_base + LiverecReceiver.PathDirector));
        Assert.Equal("cam3", dir.GetProperty("cam").GetString());

        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(_base + "/nothing/here")).StatusCode);
    }

    [Fact]
    public async Task ResetPositions_FreesTheCam_AndMatchDefaultSendsRecDefault()
    {
        await PostSeg("devA", 1, 1);
        _recv.SetMatchDefault();
        Assert.Equal("rec_default", (await PostSeg("devA", 1, 2)).GetProperty("cmd").GetString());

        // After the reset, devB may post on cam 1, which devA held before.
        _recv.ResetPositions();
        var r = await PostSeg("devB", 1, 1);
        Assert.True(r.GetProperty("ok").GetBoolean());
        var ports = await Json(await _http.GetAsync(_base + LiverecReceiver.PathPorts + "?court=1&device_id=devA"));
        // devA is told of the reset through reset=1, and cam 1 now shows as taken, by devB.
        Assert.Equal(1, ports.GetProperty("reset").GetInt32());
        Assert.Contains(1, ports.GetProperty("taken").EnumerateArray().Select(e => e.GetInt32()));
    }
}
