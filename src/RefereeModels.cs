/*
 * Plain mutable shapes for the referee side: one game's snapshot with its four court positions,
 * rows of the matchup list, and the outcome of a state POST. They carry no logic apart from the
 * shared NetFail result. Program keeps the last snapshot it showed and reads its Id,
 * TournamentIdRaw, MatchNo and GameNo for later commands.
 */
namespace JudgeMonitor.Services;

/// 当前对局快照（RefereeService.Parse / LocalTestMatch.Build 填充）。
public sealed class RefereeSnapshot
{
    /// <summary>
    /// The game id that Program sends as mid for score, post and pending when no mid is typed.
    /// </summary>
    public string Id { get; set; } = "";
    public string TournamentId { get; set; } = "";
    /// <summary>
    /// This raw form, not TournamentId, is what Program sends to the recorder auto and presence
    /// calls.
    /// </summary>
    public string TournamentIdRaw { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Text, not a number. clip passes MatchNo and GameNo to ReplayClipper, using "" when no game
    /// has been shown.
    /// </summary>
    public string MatchNo { get; set; } = "";
    public string GameNo { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string TeamA { get; set; } = "";
    public string TeamB { get; set; } = "";
    public string LeftTeam { get; set; } = "";
    public string RightTeam { get; set; } = "";
    public string LeftTeamName { get; set; } = "";
    public string RightTeamName { get; set; } = "";
    public int ScoreA { get; set; }
    public int ScoreB { get; set; }
    public int ScoreLeft { get; set; }
    public int ScoreRight { get; set; }
    public string ServerId { get; set; } = "";
    public string ServerSide { get; set; } = "";
    public string TargetText { get; set; } = "";
    public int TargetScore { get; set; }
    public bool WinBy2 { get; set; }
    public int HighlightCount { get; set; }
    public int ScoreLogCount { get; set; }
    public int WarTotal { get; set; }
    public int WarWa { get; set; }
    public int WarWb { get; set; }
    public int WarSa { get; set; }
    public int WarSb { get; set; }
    public string WarText { get; set; } = "";
    public string WarChamp { get; set; } = "";
    /// <summary>
    /// All four positions start as empty PlayerInfo objects rather than null, so readers can use
    /// .Name without checks.
    /// </summary>
    public PlayerInfo TL { get; set; } = new();
    public PlayerInfo BL { get; set; } = new();
    public PlayerInfo TR { get; set; } = new();
    public PlayerInfo BR { get; set; } = new();
}

/// 场上一名球员。
public sealed class PlayerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
}

/// 对局列表中的一局（GET /matchups）。
public sealed class MatchupRecord
{
    public string Id { get; set; } = "";
    public string MatchNo { get; set; } = "";
    public int ScoreA { get; set; }
    public int ScoreB { get; set; }
    public string Status { get; set; } = "";
    public string Winner { get; set; } = "";
    public string TeamA { get; set; } = "";
    public string TeamB { get; set; } = "";
    public List<string> PlayersA { get; set; } = new();
    public List<string> PlayersB { get; set; } = new();
}

/// POST 结果：ok / error / net（网络失败）+ 服务端回传的对局与精彩数（无则 null / -1）。
public sealed record PostResult(bool Ok, string Error, bool Net, RefereeSnapshot? Snapshot, int HlCount)
{
    /// <summary>
    /// A network failure: Net true, empty Error, no snapshot and HlCount -1. Being a record, it
    /// compares equal to any new PostResult with the same values.
    /// </summary>
    public static readonly PostResult NetFail = new(false, "", true, null, -1);
}
