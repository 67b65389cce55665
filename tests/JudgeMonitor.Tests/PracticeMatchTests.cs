/*
 * Exercises the local practice match through RefereeService, with IsTestMatch set in the
 * constructor. WriteShortMatch overwrites the file at AppConfig.TestMatchPath with a one-game
 * match to 3 points, so the end rules are reached within a few calls. The first test writes
 * nothing and checks the file that loading creates in _env.Dir. The others score, change state,
 * swap, withdraw and highlight on game G1, and check each reply's snapshot.
 */
using System.Text.Json;
using JudgeMonitor.Services;
using Xunit;

namespace JudgeMonitor.Tests;

/// The local practice match, reached through RefereeService as the referee screen reaches it.
public sealed class PracticeMatchTests : IDisposable
{
    private readonly TestEnv _env = new();

    /// <summary>
    /// Set before any test code runs, so every RefereeService call in these tests works on the
    /// practice match.
    /// </summary>
    public PracticeMatchTests() => _env.Cfg.IsTestMatch = true;

    public void Dispose() => _env.Dispose();

    /// Writes a one-game practice file with a short target, so the end rules are reached quickly.
    private static void WriteShortMatch(bool winBy2, string status = "ongoing")
    {
        // The anonymous object is serialised with default options, so its property names go into
        // the file exactly as written. p3 serves and stands at Tr.
        var file = new
        {
            TargetScore = 3, WinBy2 = winBy2,
            Players = new Dictionary<string, string> { ["p1"] = "甲", ["p2"] = "乙", ["p3"] = "丙", ["p4"] = "丁" },
            Games = new[] { new { Id = "G1", MatchNo = 1, Status = status, ServerId = "p3", Tl = "p1", Bl = "p2", Tr = "p3", Br = "p4" } },
        };
        File.WriteAllText(AppConfig.TestMatchPath, JsonSerializer.Serialize(file));
    }

    [Fact]
    public async Task LoadAndList_SeedsTheFileBesideTheConfig()
    {
        // No practice file was written, so LoadAsync is expected to seed test_match.json beside
        // the config and return T3, which is ongoing.
        var snap = await RefereeService.LoadAsync();
        Assert.NotNull(snap);
        Assert.Equal("T3", snap!.Id);
        Assert.Equal("ongoing", snap.Status);
        Assert.Equal("进行中", snap.StatusText);
        Assert.Equal("张伟", snap.TL.Name);
        Assert.Equal("left", snap.ServerSide);
        Assert.True(File.Exists(Path.Combine(_env.Dir, "test_match.json")));

        var list = await RefereeService.ListMatchupsAsync();
        // Listed newest first: T3 has no winner yet and T1 was won by B.
        Assert.Equal(new[] { "T3", "T2", "T1" }, list.Select(m => m.Id));
        Assert.Equal("B", list[2].Winner);
        Assert.Equal("", list[0].Winner);
    }

    [Fact]
    public async Task PointsToTarget_EndPrompt_RefuseMore_WithdrawReopens()
    {
        WriteShortMatch(winBy2: false);
        for (int i = 0; i < 2; i++)
        {
            var r = await RefereeService.ScoreAsync("G1", "left");
            Assert.True(r.ok);
            Assert.False(r.matchEnd);
        }
        // With a target of 3 and no win-by-two, the third left point makes 3:0 and the status
        // becomes end_prompt.
        var end = await RefereeService.ScoreAsync("G1", "left");
        Assert.True(end.ok);
        Assert.True(end.matchEnd);
        Assert.Equal("end_prompt", end.updated!.Status);
        Assert.Equal(3, end.updated.ScoreLeft);

        var more = await RefereeService.ScoreAsync("G1", "right");
        Assert.False(more.ok);
        Assert.False(more.net);
        Assert.NotEqual("", more.error);

        // Withdraw takes the last point back, so the game reopens as ongoing at 2:0 with two log
        // entries. An empty code is passed to LoadMatchupAsync.
        var wd = await RefereeService.PostStateAsync("/withdraw", TestEnv.Mid("G1"));
        Assert.True(wd.Ok);
        Assert.Equal("ongoing", wd.Snapshot!.Status);
        Assert.Equal(2, wd.Snapshot.ScoreLeft);
        Assert.Equal(2, (await RefereeService.LoadMatchupAsync("", "G1"))!.ScoreLogCount);
    }

    [Fact]
    public async Task WinBy2_NeedsAGapOfTwo()
    {
        WriteShortMatch(winBy2: true);
        foreach (var side in new[] { "left", "right", "left", "right" })
            await RefereeService.ScoreAsync("G1", side);
        // After the loop the score is 2:2. 3:2 leads by only one, so the game goes on, and 4:2
        // ends it.
        var r = await RefereeService.ScoreAsync("G1", "left");     // 3:2
        Assert.False(r.matchEnd);
        r = await RefereeService.ScoreAsync("G1", "left");         // 4:2
        Assert.True(r.matchEnd);
    }

    [Fact]
    public async Task NotStarted_RefusesAPoint_UntilStateSetsOngoing()
    {
        WriteShortMatch(winBy2: false, status: "pending");
        var r = await RefereeService.ScoreAsync("G1", "left");
        Assert.False(r.ok);
        Assert.Contains("未开始", r.error);

        // p1 stands at Tl, so setting it as server makes the serving side left.
        var st = await RefereeService.PostStateAsync("/state", TestEnv.Mid("G1", ("status", "ongoing"), ("server_id", "p1")));
        Assert.True(st.Ok);
        Assert.Equal("left", st.Snapshot!.ServerSide);
        Assert.True((await RefereeService.ScoreAsync("G1", "left")).ok);
    }

    [Fact]
    public async Task Swap_MirrorsScoresSidesAndPlayers_WithdrawFollowsTheSwappedLog()
    {
        WriteShortMatch(winBy2: false);
        await RefereeService.ScoreAsync("G1", "left");
        await RefereeService.ScoreAsync("G1", "left");
        await RefereeService.ScoreAsync("G1", "right");

        // Before the swap it is 2:1, with 甲 TL, 乙 BL, 丙 TR and 丁 BR. Each player moves to the
        // diagonally opposite spot (TL to BR, BL to TR), and the server p3 moves from the right
        // side to the left.
        var sw = await RefereeService.PostStateAsync("/swap", TestEnv.Mid("G1"));
        Assert.True(sw.Ok);
        var s = sw.Snapshot!;
        Assert.Equal((1, 2), (s.ScoreLeft, s.ScoreRight));
        Assert.Equal(("B", "A"), (s.LeftTeam, s.RightTeam));
        Assert.Equal(("丁", "丙"), (s.TL.Name, s.BL.Name));
        Assert.Equal(("乙", "甲"), (s.TR.Name, s.BR.Name));
        Assert.Equal("left", s.ServerSide);

        // The last point was the right side's; after the swap it is undone on the left.
        var wd = await RefereeService.PostStateAsync("/withdraw", TestEnv.Mid("G1"));
        Assert.Equal((0, 2), (wd.Snapshot!.ScoreLeft, wd.Snapshot.ScoreRight));
    }

    [Fact]
    public async Task Highlight_CountsOnlyAfterAPoint_AndDoneGamesRefuseSwap()
    {
        WriteShortMatch(winBy2: false);
        // A highlight is refused while there are no points.
        var none = await RefereeService.PostStateAsync("/highlight", TestEnv.Mid("G1"));
        Assert.False(none.Ok);

        await RefereeService.ScoreAsync("G1", "right");
        // Each call adds one, so the count goes 1, 2, and LoadAsync shows the same 2.
        Assert.Equal(1, (await RefereeService.PostStateAsync("/highlight", TestEnv.Mid("G1"))).HlCount);
        Assert.Equal(2, (await RefereeService.PostStateAsync("/highlight", TestEnv.Mid("G1"))).HlCount);
        Assert.Equal(2, (await RefereeService.LoadAsync())!.HighlightCount);

        // Once the state is done, both swap and scoring are refused.
        Assert.True((await RefereeService.PostStateAsync("/state", TestEnv.Mid("G1", ("status", "done")))).Ok);
        Assert.False((await RefereeService.PostStateAsync("/swap", TestEnv.Mid("G1"))).Ok);
        Assert.False((await RefereeService.ScoreAsync("G1", "left")).ok);
    }
}
