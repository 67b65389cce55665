/*
 * Drives TournamentService's login, venue, area, group, match and password calls against the
 * in-process server, whose seeded data fixes every expected id and name. Start points ApiBaseUrl
 * and ReconlineBaseUrl at the same server, the second with a trailing slash. Some calls return
 * null rather than an empty list when the parent is unknown, and the tests check that difference.
 */
using JudgeMonitor.Services;
using Xunit;

namespace JudgeMonitor.Tests;

/// TournamentService against the venue/tournament API and reconline stand-ins.
public sealed class VenueApiTests : IDisposable
{
    private readonly TestEnv _env = new();

    public void Dispose() => _env.Dispose();

    private async Task Start()
    {
        var url = await _env.StartStandInAsync();
        _env.Cfg.ApiBaseUrl = url;
        _env.Cfg.ReconlineBaseUrl = url + "/";
    }

    [Fact]
    public async Task Login_SavesTheTokenOnlyOnSuccess()
    {
        await Start();
        // A wrong password returns false with the server's message and leaves the saved token
        // empty.
        var bad = await TournamentService.LoginAsync("1001", "wrong");
        Assert.Equal((false, "会员号或密码错误"), bad);
        Assert.Equal("", AppConfig.Current.Token);

        // The member number is trimmed before use. On success the token and member number are set
        // on the current config and the token is written to config.json.
        var ok = await TournamentService.LoginAsync(" 1001 ", "ref1001");
        Assert.True(ok.Ok);
        Assert.NotEqual("", AppConfig.Current.Token);
        Assert.Equal("1001", AppConfig.Current.MemberNo);
        Assert.Contains(AppConfig.Current.Token, File.ReadAllText(Path.Combine(_env.Dir, "config.json")));
    }

    [Fact]
    public async Task Venues_Areas_Groups()
    {
        await Start();
        // The search matches venues 1 and 3, and each result carries its district and address.
        var found = await TournamentService.SearchVenuesAsync("星河");
        Assert.Equal(new[] { ("1", "南山区"), ("3", "滨江区") }, found.Select(v => (v.Id, v.District)));
        Assert.Equal("科技园南路 8 号", found[0].Address);

        var tree = await TournamentService.LoadAreaTreeAsync();
        Assert.Equal(new[] { "广东省", "浙江省" }, tree.Select(p => p.Name));
        Assert.Equal(new[] { "南山区", "福田区" }, tree[0].Items.Single(c => c.Name == "深圳市").Items.Select(d => d.Name));

        // A null district lists every venue in the city. A named district narrows the list to that
        // district's venues.
        Assert.Equal(new[] { "1", "2" }, (await TournamentService.VenuesInAreaAsync("深圳市", null)).Select(v => v.Id));
        Assert.Equal("2", Assert.Single(await TournamentService.VenuesInAreaAsync("深圳市", "福田区")).Id);
        // Looking up a venue by name returns its province, city and district.
        Assert.Equal(("广东省", "深圳市", "福田区"), await TournamentService.AreaOfVenueAsync("福田体育中心"));

        var groups = await TournamentService.GroupsInVenueAsync("1");
        Assert.Equal(new[] { ("11", "王教练"), ("12", "李教练") }, groups!.Select(g => (g.Id, g.Owner)));
        // An unknown venue gives null, not an empty list.
        Assert.Null(await TournamentService.GroupsInVenueAsync("99"));

        var rv = await TournamentService.ReconlineVenuesAsync("星河", "", 1);
        Assert.Equal("星河羽毛球馆", Assert.Single(rv!).Name);
        // With no arguments, the reconline search returns all three seeded venues.
        Assert.Equal(3, (await TournamentService.ReconlineVenuesAsync())!.Count);
    }

    [Fact]
    public async Task Matches_Info_Password()
    {
        await Start();
        // The finished NS-AUT is left out of the group's list, not of the venue's.
        Assert.Equal(new[] { "NS2026" }, (await TournamentService.MatchesInGroupAsync("11"))!.Select(m => m.Code));
        // Group 21's pending match is listed, while the group query leaves out finished matches.
        Assert.Equal(new[] { "FT2026" }, (await TournamentService.MatchesInGroupAsync("21"))!.Select(m => m.Code));   // pending
        Assert.Equal(new[] { "NS2026", "NS-AUT" }, (await TournamentService.MatchesInVenueAsync("1"))!.Select(m => m.Code));

        var info = await TournamentService.ResolveAsync("NS2026");
        Assert.True(info.Ok);
        // A match with several courts resolves with an empty Court, the list of courts and a
        // prompt message. A single-court match fills Court directly.
        Assert.Equal(("南山公开赛", "星河羽毛球馆", ""), (info.Name, info.VenueName, info.Court));
        Assert.Equal(new[] { "1", "2", "3" }, info.Courts);
        Assert.Equal("多场地：请在下方选择场地号", info.Msg);
        var one = await TournamentService.ResolveAsync("FT2026");
        Assert.Equal(("5", "场地 5"), (one.Court, one.Msg));
        Assert.False((await TournamentService.ResolveAsync("NOPE")).Ok);

        Assert.True(await TournamentService.VerifyPasswordAsync("NS2026", "8888"));
        Assert.False(await TournamentService.VerifyPasswordAsync("NS2026", "1234"));
        // A match with no password set accepts any input.
        Assert.True(await TournamentService.VerifyPasswordAsync("FT2026", "anything"));   // no password set
        // TestEnv sets XDG_DATA_HOME to Dir/data, so startup.log lands there, and it must not
        // contain the password that was checked.
        Assert.DoesNotContain("8888", File.ReadAllText(Path.Combine(_env.Dir, "data", "裁判监控", "startup.log")));
    }
}
