using JudgeMonitor.Services;
using Xunit;

namespace JudgeMonitor.Tests;

/// RefereeService against the match-server stand-in (tournament NS2026 of stubs/CloudServer/data.json).
public sealed class MatchServerTests : IDisposable
{
    private readonly TestEnv _env = new();

    public void Dispose() => _env.Dispose();

    private async Task Start()
    {
        _env.Cfg.RefereeBaseUrl = await _env.StartStandInAsync();
        _env.Cfg.MatchCode = "NS2026";
        _env.Cfg.Court = "1";
    }

    [Fact]
    public async Task Load_List_Matchup()
    {
        await Start();
        var s = await RefereeService.LoadAsync();
        Assert.NotNull(s);
        // Several fields are checked at once by comparing tuples, so one Assert reports all of
        // them.
        Assert.Equal(("1002", "100", "ongoing"), (s!.Id, s.TournamentIdRaw, s.Status));
        Assert.Equal("南山公开赛 · 1号场 · 第2局", s.Title);
        Assert.Equal("21 分制 · 11分换边", s.TargetText);
        Assert.True(s.WinBy2);
        Assert.Equal((3, 1, 0), (s.WarTotal, s.WarWa, s.WarWb));
        Assert.Equal(("赵敏", "吴芳"), (s.TL.Name, s.BR.Name));
        Assert.Equal("left", s.ServerSide);

        var list = await RefereeService.ListMatchupsAsync();
        // List order is expected to be 1001, 1002, 1003. The first, finished matchup has A winning
        // 21:18.
        Assert.Equal(new[] { "1001", "1002", "1003" }, list.Select(m => m.Id));
        Assert.Equal(("A", 21, 18), (list[0].Winner, list[0].ScoreA, list[0].ScoreB));
        Assert.Equal(new[] { "张伟", "李娜" }, list[0].PlayersA);

        Assert.Equal("done", (await RefereeService.LoadMatchupAsync("NS2026", "1001"))!.Status);
        // An unknown code gives null, not an exception.
        Assert.Null(await RefereeService.LoadMatchupAsync("NOPE", "1001"));
    }

    [Fact]
    public async Task Resolve_OkUnknownAndEmptyCourt()
    {
        await Start();
        // The code is passed with spaces around it and still resolves. Court 2 is expected to hold
        // one matchup.
        var ok = await RefereeService.ResolveMatchAsync(" NS2026 ", "2");
        Assert.Equal((true, "南山公开赛", "2", 1), (ok.ok, ok.name, ok.court, ok.count));

        var unknown = await RefereeService.ResolveMatchAsync("NOPE", "1");
        Assert.False(unknown.ok);
        Assert.StartsWith("比赛号无效", unknown.msg);

        // Court 3 has no matchups: ok is false, count is 0 and the message says 暂无对局.
        var empty = await RefereeService.ResolveMatchAsync("NS2026", "3");
        Assert.Equal((false, 0), (empty.ok, empty.count));
        Assert.Contains("暂无对局", empty.msg);
    }

    [Fact]
    public async Task PointsToTheEnd_ByTwo_ThenRefused()
    {
        await Start();
        // Twenty rounds of left then right bring 1002 to 20:20. The next left point makes 21:20,
        // which does not end the game under win-by-two. One more makes 22:20, which does.
        for (int i = 0; i < 20; i++)
        {
            await RefereeService.ScoreAsync("1002", "left");
            await RefereeService.ScoreAsync("1002", "right");
        }
        var r = await RefereeService.ScoreAsync("1002", "left");
        Assert.Equal((true, false, 21, 20), (r.ok, r.matchEnd, r.updated!.ScoreLeft, r.updated.ScoreRight));
        r = await RefereeService.ScoreAsync("1002", "left");
        Assert.True(r.matchEnd);
        Assert.Equal("end_prompt", r.updated!.Status);
        // 42 log entries are the 40 points of the loop plus the two that followed.
        Assert.Equal(42, r.updated.ScoreLogCount);

        // Once the status is end_prompt, a further point is refused with ok and net both false and
        // a non-empty error.
        var refused = await RefereeService.ScoreAsync("1002", "right");
        Assert.Equal((false, false), (refused.ok, refused.net));
        Assert.NotEqual("", refused.error);
    }

    [Fact]
    public async Task State_Withdraw_Swap_Highlight_EachWithARefusal()
    {
        await Start();
        // 1003 is pending, so a point is refused until /state sets it ongoing. With server p21 the
        // serving side becomes right.
        Assert.False((await RefereeService.ScoreAsync("1003", "left")).ok);   // pending
        var st = await RefereeService.PostStateAsync("/state", TestEnv.Mid("1003", ("status", "ongoing"), ("server_id", "p21")));
        Assert.True(st.Ok);
        Assert.Equal(("ongoing", "right"), (st.Snapshot!.Status, st.Snapshot.ServerSide));
        var bad = await RefereeService.PostStateAsync("/state", TestEnv.Mid("999", ("status", "ongoing")));
        Assert.Equal((false, false), (bad.Ok, bad.Net));
        Assert.NotEqual("", bad.Error);

        // With no points yet, both withdraw and highlight are refused.
        Assert.False((await RefereeService.PostStateAsync("/withdraw", TestEnv.Mid("1003"))).Ok);
        Assert.False((await RefereeService.PostStateAsync("/highlight", TestEnv.Mid("1003"))).Ok);
        await RefereeService.ScoreAsync("1003", "left");
        await RefereeService.ScoreAsync("1003", "left");
        await RefereeService.ScoreAsync("1003", "right");
        Assert.Equal(1, (await RefereeService.PostStateAsync("/highlight", TestEnv.Mid("1003"))).HlCount);

        // Before the swap the score is 2:1, left to right. After it, the left and right scores and
        // teams mirror, ScoreA and ScoreB keep 2:1, and the serving side moves from right to left.
        var sw = await RefereeService.PostStateAsync("/swap", TestEnv.Mid("1003"));
        Assert.True(sw.Ok);
        var s = sw.Snapshot!;
        Assert.Equal((1, 2, "B", "A"), (s.ScoreLeft, s.ScoreRight, s.LeftTeam, s.RightTeam));
        Assert.Equal((2, 1), (s.ScoreA, s.ScoreB));
        Assert.Equal(("吴芳", "王强", "孙浩", "张伟"), (s.TL.Name, s.BL.Name, s.TR.Name, s.BR.Name));
        Assert.Equal("left", s.ServerSide);
        Assert.Equal(1, s.HighlightCount);

        // The right team's point, now on the left, is the one taken back.
        var wd = await RefereeService.PostStateAsync("/withdraw", TestEnv.Mid("1003"));
        Assert.Equal((0, 2), (wd.Snapshot!.ScoreLeft, wd.Snapshot.ScoreRight));

        // 1001 is done, so a swap there is refused.
        Assert.False((await RefereeService.PostStateAsync("/swap", TestEnv.Mid("1001"))).Ok);   // done
    }

    [Fact]
    public async Task Recorder_PresencePendingDecideAuto()
    {
        await Start();
        var snap = (await RefereeService.LoadAsync())!;
        // Presence from phoneA creates one pending request for 1002 and none for 1003. Accepting
        // it clears the request, and a second accept of the same id fails.
        Assert.True(await RefereeService.RecorderPresenceAsync(snap.TournamentIdRaw, "1", "phoneA"));
        var ids = await RefereeService.RecorderPendingIdsAsync(snap.Id);
        Assert.Single(ids);
        Assert.Empty(await RefereeService.RecorderPendingIdsAsync("1003"));
        Assert.True(await RefereeService.RecorderDecideAsync(ids[0], "accept"));
        Assert.Empty(await RefereeService.RecorderPendingIdsAsync(snap.Id));
        Assert.False(await RefereeService.RecorderDecideAsync(ids[0], "accept"));

        // With auto turned on, presence from phoneB leaves nothing pending.
        Assert.True(await RefereeService.RecorderAutoAsync(snap.TournamentIdRaw, true));
        Assert.True(await RefereeService.RecorderPresenceAsync(snap.TournamentIdRaw, "1", "phoneB"));
        Assert.Empty(await RefereeService.RecorderPendingIdsAsync(snap.Id));
    }
}
