/*
 * Keeps a practice match in a JSON file and serves the same operations the referee screen uses:
 * loading, listing, scoring and posted commands, each answered as a RefereeSnapshot, MatchupRecord
 * or PostResult. Every public call reads the whole file again through Read, changes one Game
 * chosen by Find, and writes everything back through Save, so nothing is held in memory between
 * calls. A file that is missing, unreadable or has no games is replaced by a seeded three-game
 * match. A game's Status moves from pending to ongoing through State, and Score moves it to
 * end_prompt when IsEndReached reports the end condition.
 */
using System.IO;
using System.Text.Json;

namespace JudgeMonitor.Services;

public static class LocalTestMatch
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Serialized with default property names. Match-wide settings live here, and per-game state
    /// lives in Game.
    /// </summary>
    internal sealed class FileModel
    {
        public string TournamentName { get; set; } = "本地测试赛";
        public string Court { get; set; } = "6";
        public int TargetScore { get; set; } = 21;
        public bool WinBy2 { get; set; }
        /// <summary>
        /// SwapSides and SwapThreshold only change TargetText in Build; no automatic side swap
        /// happens in this class.
        /// </summary>
        public bool SwapSides { get; set; } = true;
        public int SwapThreshold { get; set; } = 11;
        public string TeamAName { get; set; } = "红队 A";
        public string TeamBName { get; set; } = "蓝队 B";
        public string UpdatedAt { get; set; } = "";
        public Dictionary<string, string> Players { get; set; } = new();
        public List<Game> Games { get; set; } = new();
    }

    internal sealed class Game
    {
        public string Id { get; set; } = "";
        public int MatchNo { get; set; }
        public string Status { get; set; } = "pending";
        public int ScoreLeft { get; set; }
        public int ScoreRight { get; set; }
        /// <summary>
        /// Holds one "left" or "right" entry per point, in order. Withdraw pops from the end, Swap
        /// flips every entry, and Highlight records the log's length.
        /// </summary>
        public List<string> ScoreLog { get; set; } = new();
        public int HlCount { get; set; }
        /// <summary>
        /// Each entry is the ScoreLog length at the time of a mark, so a mark made after the 7th
        /// point stores 7.
        /// </summary>
        public List<int> HlSeqs { get; set; } = new();
        public string ServerId { get; set; } = "";
        public string LeftTeam { get; set; } = "A";
        public string RightTeam { get; set; } = "B";
        /// <summary>
        /// Tl and Bl are the left-court slots and Tr and Br the right-court slots; their values are
        /// keys into FileModel.Players.
        /// </summary>
        public string Tl { get; set; } = "p1";
        public string Bl { get; set; } = "p2";
        public string Tr { get; set; } = "p3";
        public string Br { get; set; } = "p4";
    }

    public static RefereeSnapshot Load()
    {
        var f = Read();
        // Picks the first game not marked done, or the last game when all are done.
        var g = f.Games.FirstOrDefault(x => x.Status != "done") ?? f.Games.LastOrDefault();
        return g == null ? null : Build(f, g);
    }

    public static RefereeSnapshot Load(string mid)
    {
        var f = Read();
        // A blank or unknown mid falls back to the same choice the parameterless Load makes.
        return Build(f, Find(f, mid));
    }

    public static List<MatchupRecord> List()
    {
        var f = Read();
        // Lists the newest match number first. ScoreA and ScoreB are the left and right scores, so
        // after a swap they follow the sides. Winner is the letter of the team on the higher side,
        // set only for done games, and a tie gives "".
        return f.Games.OrderByDescending(g => g.MatchNo).Select(g => new MatchupRecord
        {
            Id = g.Id,
            MatchNo = g.MatchNo.ToString(),
            TeamA = f.TeamAName,
            TeamB = f.TeamBName,
            ScoreA = g.ScoreLeft,
            ScoreB = g.ScoreRight,
            Status = g.Status,
            Winner = g.Status == "done"
                ? (g.ScoreLeft > g.ScoreRight ? g.LeftTeam : g.ScoreRight > g.ScoreLeft ? g.RightTeam : "")
                : ""
        }).ToList();
    }

    /// <summary>
    /// The guards run in order: no game, done, end_prompt, then any other non-ongoing status such
    /// as the default "pending". Only "right" scores on the right; any other side value counts as
    /// left.
    /// </summary>
    public static (bool ok, bool endReached, string err, RefereeSnapshot r) Score(string mid, string side)
    {
        var f = Read();
        var g = Find(f, mid);
        if (g == null)
        {
            return (false, false, "本地测试：文件里没有对局", null);
        }
        if (g.Status == "done")
        {
            return (false, false, "本局已结束，撤回后才能继续计分", null);
        }
        if (g.Status == "end_prompt")
        {
            return (false, false, "已达结束条件，请先结束本局或撤回", null);
        }
        if (g.Status != "ongoing")
        {
            return (false, false, "对局未开始（先点「开始」）", null);
        }

        var s = side == "right" ? "right" : "left";
        g.ScoreLog.Add(s);
        if (s == "right")
        {
            g.ScoreRight++;
        }
        else
        {
            g.ScoreLeft++;
        }

        // With target 21 and WinBy2 off, a left point at 20–20 gives 21–20 and the status becomes
        // end_prompt. With WinBy2 on, the same 21–20 keeps the game ongoing.
        var end = IsEndReached(f, g);
        if (end)
        {
            g.Status = "end_prompt";
        }

        // The point is saved whether or not the end was reached; endReached lets the caller prompt
        // the referee to close the game.
        Save(f);
        return (true, end, "", Build(f, g));
    }

    public static PostResult Post(string path, Dictionary<string, string> payload)
    {
        // A null payload is treated as empty, so every Get lookup returns "".
        var p = payload ?? new Dictionary<string, string>();
        var f = Read();
        switch (path)
        {
            case "/state":
                return State(f, p);
            case "/withdraw":
                return Withdraw(f, p);
            case "/swap":
                return Swap(f, p);
            case "/highlight":
                return Highlight(f, p);
            default:
                // An unknown path succeeds without changing any game and returns no snapshot. The
                // last argument carries a highlight count only from Highlight and is -1 everywhere
                // else.
                return new PostResult(true, "", false, null, -1);
        }
    }

    /// <summary>
    /// Applies a partial update: each field changes only when its key is present and non-empty, so
    /// a posted empty string never clears a value. Status is copied exactly as given.
    /// </summary>
    private static PostResult State(FileModel f, Dictionary<string, string> p)
    {
        var g = Find(f, Get(p, "mid"));
        if (g == null)
        {
            return new PostResult(false, "本地测试：文件里没有对局", false, null, -1);
        }
        var status = Get(p, "status");
        if (status != "")
        {
            g.Status = status;
        }
        // "server_id" takes priority, and "server" is read only when "server_id" is missing or
        // empty.
        var server = Get(p, "server_id");
        if (server == "")
        {
            server = Get(p, "server");
        }
        if (server != "")
        {
            g.ServerId = server;
        }
        var left = Get(p, "left_team");
        if (left != "")
        {
            g.LeftTeam = left;
        }
        var right = Get(p, "right_team");
        if (right != "")
        {
            g.RightTeam = right;
        }
        // The payload keys map to slots as follows: left_court_left_player to Tl,
        // left_court_right_player to Bl, right_court_right_player to Tr, and
        // right_court_left_player to Br.
        var tl = Get(p, "left_court_left_player");
        if (tl != "")
        {
            g.Tl = tl;
        }
        var bl = Get(p, "left_court_right_player");
        if (bl != "")
        {
            g.Bl = bl;
        }
        var tr = Get(p, "right_court_right_player");
        if (tr != "")
        {
            g.Tr = tr;
        }
        var br = Get(p, "right_court_left_player");
        if (br != "")
        {
            g.Br = br;
        }

        Save(f);
        return new PostResult(true, "", false, Build(f, g), -1);
    }

    /// <summary>
    /// Undoes the latest point according to the log rather than the scores, so the side that gets
    /// decremented is the one that scored. Scores never drop below zero.
    /// </summary>
    private static PostResult Withdraw(FileModel f, Dictionary<string, string> p)
    {
        var g = Find(f, Get(p, "mid"));
        if (g == null)
        {
            return new PostResult(false, "本地测试：文件里没有对局", false, null, -1);
        }
        if (g.ScoreLog.Count == 0)
        {
            return new PostResult(false, "没有可撤回的得分", false, null, -1);
        }

        var last = g.ScoreLog[g.ScoreLog.Count - 1];
        g.ScoreLog.RemoveAt(g.ScoreLog.Count - 1);
        if (last == "right")
        {
            if (g.ScoreRight > 0)
            {
                g.ScoreRight--;
            }
        }
        else if (g.ScoreLeft > 0)
        {
            g.ScoreLeft--;
        }
        // Only end_prompt reverts to ongoing; any other status, including done, is left as it was.
        if (g.Status == "end_prompt")
        {
            g.Status = "ongoing";
        }

        Save(f);
        return new PostResult(true, "", false, Build(f, g), -1);
    }

    /// <summary>
    /// Mirrors the whole game: scores, team letters, player slots (Tl with Br, Bl with Tr) and
    /// every log entry all flip. Flipping the log keeps a later Withdraw aimed at the correct side.
    /// For example, left 5 and right 3 with a log ending in "left" becomes left 3 and right 5 with
    /// a log ending in "right".
    /// </summary>
    private static PostResult Swap(FileModel f, Dictionary<string, string> p)
    {
        var g = Find(f, Get(p, "mid"));
        if (g == null)
        {
            return new PostResult(false, "本地测试：文件里没有对局", false, null, -1);
        }
        if (g.Status == "done")
        {
            return new PostResult(false, "比赛已结束，不能换边", false, null, -1);
        }

        (g.ScoreLeft, g.ScoreRight) = (g.ScoreRight, g.ScoreLeft);
        (g.LeftTeam, g.RightTeam) = (g.RightTeam, g.LeftTeam);
        (g.Tl, g.Br) = (g.Br, g.Tl);
        (g.Bl, g.Tr) = (g.Tr, g.Bl);
        for (var i = 0; i < g.ScoreLog.Count; i++)
        {
            g.ScoreLog[i] = g.ScoreLog[i] == "left" ? "right" : "left";
        }

        Save(f);
        return new PostResult(true, "", false, Build(f, g), -1);
    }

    /// <summary>
    /// Needs at least one logged point. It returns the new count in the last PostResult slot and no
    /// snapshot.
    /// </summary>
    private static PostResult Highlight(FileModel f, Dictionary<string, string> p)
    {
        var g = Find(f, Get(p, "mid"));
        if (g == null)
        {
            return new PostResult(false, "本地测试：文件里没有对局", false, null, -1);
        }
        if (g.ScoreLog.Count == 0)
        {
            return new PostResult(false, "还没有得分，无法标记精彩", false, null, -1);
        }

        g.HlCount += 1;
        g.HlSeqs.Add(g.ScoreLog.Count);
        Save(f);
        return new PostResult(true, "", false, null, g.HlCount);
    }

    /// <summary>
    /// The tournament ids stay blank for the local match. ScoreA and ScoreB repeat the left and
    /// right scores. The swap text is added to TargetText only when SwapSides is on and the
    /// threshold is above 0.
    /// </summary>
    private static RefereeSnapshot Build(FileModel f, Game g)
    {
        return new RefereeSnapshot
        {
            Id = g.Id,
            TournamentId = "",
            TournamentIdRaw = "",
            Title = $"{f.TournamentName} · {f.Court}号场 · 第{g.MatchNo}局",
            MatchNo = g.MatchNo.ToString(),
            GameNo = g.MatchNo.ToString(),
            Status = g.Status,
            StatusText = RefereeService.StatusText(g.Status),
            TeamA = f.TeamAName,
            TeamB = f.TeamBName,
            LeftTeam = g.LeftTeam,
            RightTeam = g.RightTeam,
            LeftTeamName = TeamName(f, g.LeftTeam),
            RightTeamName = TeamName(f, g.RightTeam),
            ScoreLeft = g.ScoreLeft,
            ScoreRight = g.ScoreRight,
            ScoreA = g.ScoreLeft,
            ScoreB = g.ScoreRight,
            ServerId = g.ServerId,
            TargetScore = f.TargetScore,
            TargetText = $"{f.TargetScore} 分制" + (f.SwapSides && f.SwapThreshold > 0 ? $" · {f.SwapThreshold}分换边" : ""),
            WinBy2 = f.WinBy2,
            HighlightCount = g.HlCount,
            ScoreLogCount = g.ScoreLog.Count,
            TL = PlayerOf(f, g.Tl),
            BL = PlayerOf(f, g.Bl),
            TR = PlayerOf(f, g.Tr),
            BR = PlayerOf(f, g.Br),
            ServerSide = InSide(g.ServerId, g.Tl, g.Bl) ? "left"
                : InSide(g.ServerId, g.Tr, g.Br) ? "right" : ""
        };
    }

    /// <summary>
    /// Any letter other than "B", including an empty one, maps to team A's name.
    /// </summary>
    private static string TeamName(FileModel f, string side)
    {
        return side == "B" ? f.TeamBName : f.TeamAName;
    }

    /// <summary>
    /// A slot whose key is missing from Players, or whose name is blank, gets the dash placeholder
    /// as its name.
    /// </summary>
    private static PlayerInfo PlayerOf(FileModel f, string id)
    {
        return new PlayerInfo
        {
            Id = id,
            Name = f.Players.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n) ? n : "—"
        };
    }

    /// <summary>
    /// Returns null only when Games is empty.
    /// </summary>
    private static Game Find(FileModel f, string mid)
    {
        if (!string.IsNullOrWhiteSpace(mid))
        {
            var x = f.Games.FirstOrDefault(a => a.Id == mid);
            if (x != null)
            {
                return x;
            }
        }
        return f.Games.FirstOrDefault(a => a.Status != "done") ?? f.Games.LastOrDefault();
    }

    private static string Get(Dictionary<string, string> p, string k)
    {
        // A missing key and a null value both become "", so callers only need to test for "".
        return p.TryGetValue(k, out var v) ? v ?? "" : "";
    }

    /// <summary>
    /// With target 21 and WinBy2 on, 21–20 gives a gap of 1 and returns false, while 22–20 returns
    /// true. Scores have no upper cap.
    /// </summary>
    private static bool IsEndReached(FileModel f, Game g)
    {
        var hi = Math.Max(g.ScoreLeft, g.ScoreRight);
        var lo = Math.Min(g.ScoreLeft, g.ScoreRight);
        if (hi < f.TargetScore)
        {
            return false;
        }
        return !f.WinBy2 || hi - lo >= 2;
    }

    /// <summary>
    /// An empty server id matches neither side, which makes ServerSide "".
    /// </summary>
    private static bool InSide(string id, string a, string b)
    {
        return !string.IsNullOrEmpty(id) && (id == a || id == b);
    }

    /// <summary>
    /// Any read or parse error is swallowed, and a file with no games counts as unusable. In both
    /// cases the seed is written over the file.
    /// </summary>
    private static FileModel Read()
    {
        var path = AppConfig.TestMatchPath;
        try
        {
            if (File.Exists(path))
            {
                var f = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(path));
                if (f != null && f.Games.Count > 0)
                {
                    return f;
                }
            }
        }
        catch
        {
        }

        var s = Seed();
        Save(s);
        return s;
    }

    /// <summary>
    /// Stamps UpdatedAt with local time, creates the folder if needed, and writes indented JSON.
    /// Any error is caught and not passed back to the caller.
    /// </summary>
    private static void Save(FileModel f)
    {
        try
        {
            f.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var path = AppConfig.TestMatchPath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, JsonSerializer.Serialize(f, Json));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Court comes from the config, or "1" when it is blank. The seed has two finished games and
    /// one ongoing game at 0–0.
    /// </summary>
    private static FileModel Seed()
    {
        var f = new FileModel { Court = string.IsNullOrWhiteSpace(AppConfig.Current.Court) ? "1" : AppConfig.Current.Court };
        f.Players["p1"] = "张伟";
        f.Players["p2"] = "李强";
        f.Players["p3"] = "王芳";
        f.Players["p4"] = "赵磊";
        f.Games.Add(new Game { Id = "T1", MatchNo = 1, Status = "done", ScoreLeft = 18, ScoreRight = 21, ServerId = "p1" });
        f.Games.Add(new Game { Id = "T2", MatchNo = 2, Status = "done", ScoreLeft = 21, ScoreRight = 15, ServerId = "p3" });
        f.Games.Add(new Game { Id = "T3", MatchNo = 3, Status = "ongoing", ScoreLeft = 0, ScoreRight = 0, ServerId = "p1" });
        // Rebuilds each log as all left points followed by all right points, so the log length
        // equals the score total but the order is not the real point order. For example, T1 at
        // 18–21 gets 39 entries.
        foreach (var g in f.Games)
        {
            for (var i = 0; i < g.ScoreLeft; i++)
            {
                g.ScoreLog.Add("left");
            }
            for (var i = 0; i < g.ScoreRight; i++)
            {
                g.ScoreLog.Add("right");
            }
        }

        return f;
    }
}
