/*
 * Stand-in for the match server (RefereeBaseUrl): matchups, scoring, state changes and the recorder
 * calls, answered from data.json and the state that earlier requests left behind.
 */
using System.Text.Json;

namespace CloudServer;

public static class MatchServer
{
    private sealed record Link(int Id, int Mid, string DeviceId);

    public static void Map(WebApplication app, Data data)
    {
        var auto = new Dictionary<string, bool>();                  // tournament_id → on
        var links = new List<Link>();
        int nextLink = 1;

        object Fail(string error) => new { ok = false, error };

        app.MapGet("/current-matchup", (string? code, string? court) =>
        {
            lock (data)
            {
                var t = data.ByCode(code);
                if (t == null) return Fail("比赛号不存在");
                var c = t.Courts.FirstOrDefault(x => x.No.ToString() == court);
                var g = c?.Games.FirstOrDefault(x => x.Status != "done");
                return g == null ? Fail("该场地暂无对局") : new { matchup = Matchup(t, c!, g) };
            }
        });

        app.MapGet("/matchup", (string? code, string? mid) =>
        {
            lock (data)
            {
                var t = data.ByCode(code);
                if (t == null) return Fail("比赛号不存在");
                var f = data.FindGame(mid);
                return f == null || f.Value.t != t ? Fail("对局不存在") : new { matchup = Matchup(f.Value.t, f.Value.c, f.Value.g) };
            }
        });

        app.MapGet("/matchups", (string? code, string? court) =>
        {
            lock (data)
            {
                var t = data.ByCode(code);
                if (t == null) return Fail("比赛号不存在");
                var games = t.Courts.Where(c => c.No.ToString() == court).SelectMany(c => c.Games);
                return new
                {
                    matchups = games.Select(g => new
                    {
                        id = g.Id, match_no = g.MatchNo, score_a = g.ScoreA, score_b = g.ScoreB, status = g.Status, winner = g.Winner,
                        team_a_name = g.TeamA.Name, team_b_name = g.TeamB.Name,
                        team_a_players = g.TeamA.Players.Select(p => p.Name), team_b_players = g.TeamB.Players.Select(p => p.Name),
                    }).ToList(),
                };
            }
        });

        // Each write finds the game by mid, changes it under the lock and answers with the matchup.
        void MapWrite(string path, Func<Tournament, Court, Game, JsonElement, object> change) =>
            app.MapPost(path, (JsonElement body) =>
            {
                lock (data)
                {
                    var f = data.FindGame(Str(body, "mid"));
                    return f == null ? Fail("对局不存在") : change(f.Value.t, f.Value.c, f.Value.g, body);
                }
            });

        MapWrite("/score", (t, c, g, body) =>
        {
            if (g.Status != "ongoing") return Fail("对局未在进行中");
            var side = Str(body, "scoring_side") == "right" ? "right" : "left";
            g.Point(side, 1);
            g.ScoreLog.Add(side);
            int hi = Math.Max(g.ScoreA, g.ScoreB), lo = Math.Min(g.ScoreA, g.ScoreB);
            if (hi < t.TargetScore || (t.WinBy2 && hi - lo < 2)) return new { ok = true, matchup = Matchup(t, c, g), match_end = false };
            g.Status = "end_prompt";
            return new { ok = true, matchup = Matchup(t, c, g), match_end = new { winner = g.ScoreA > g.ScoreB ? "A" : "B" } };
        });

        MapWrite("/state", (t, c, g, body) =>
        {
            string Set(string key, string now) => Str(body, key) is { Length: > 0 } v ? v : now;
            g.Status = Set("status", g.Status);
            g.ServerId = Set("server_id", g.ServerId);
            var right = Str(body, "right_team");
            g.LeftTeam = Set("left_team", right == "" ? g.LeftTeam : right == "A" ? "B" : "A");
            g.Tl = Set("left_court_left_player", g.Tl);
            g.Bl = Set("left_court_right_player", g.Bl);
            g.Tr = Set("right_court_right_player", g.Tr);
            g.Br = Set("right_court_left_player", g.Br);
            return new { ok = true, matchup = Matchup(t, c, g) };
        });

        MapWrite("/withdraw", (t, c, g, body) =>
        {
            if (g.ScoreLog.Count == 0) return Fail("没有可撤回的得分");
            g.Point(g.ScoreLog[^1], -1);
            g.ScoreLog.RemoveAt(g.ScoreLog.Count - 1);
            if (g.Status == "end_prompt") g.Status = "ongoing";
            return new { ok = true, matchup = Matchup(t, c, g) };
        });

        MapWrite("/swap", (t, c, g, body) =>
        {
            if (g.Status == "done") return Fail("比赛已结束，不能换边");
            g.LeftTeam = g.RightTeam;
            (g.Tl, g.Br) = (g.Br, g.Tl);
            (g.Bl, g.Tr) = (g.Tr, g.Bl);
            for (int i = 0; i < g.ScoreLog.Count; i++) g.ScoreLog[i] = g.ScoreLog[i] == "left" ? "right" : "left";
            return new { ok = true, matchup = Matchup(t, c, g) };
        });

        MapWrite("/highlight", (t, c, g, body) =>
        {
            if (g.ScoreLog.Count == 0) return Fail("还没有得分，无法标记精彩");
            return new { ok = true, hl_count = ++g.HlCount };
        });

        // ---- recorder ----
        app.MapPost("/recorder/auto", (JsonElement body) =>
        {
            lock (data) auto[Str(body, "tournament_id")] = body.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;
            return new { ok = true };
        });

        // A phone seen on a court is linked to that court's current game; while auto is off for the
        // tournament, the link waits for the referee's decision.
        app.MapPost("/recorder/presence", (JsonElement body) =>
        {
            lock (data)
            {
                string court = Str(body, "court"), dev = Str(body, "device_id"), tid = Str(body, "tournament_id");
                var g = data.Tournaments.Where(t => tid == "" || t.Id.ToString() == tid)
                    .SelectMany(t => t.Courts).Where(c => c.No.ToString() == court)
                    .SelectMany(c => c.Games).FirstOrDefault(x => x.Status != "done");
                if (dev != "" && g != null && !auto.GetValueOrDefault(tid) && !links.Any(l => l.Mid == g.Id && l.DeviceId == dev))
                    links.Add(new Link(nextLink++, g.Id, dev));
                return new { ok = true };
            }
        });

        app.MapGet("/recorder/links", (string? mid) =>
        {
            lock (data) return new { pending = links.Where(l => l.Mid.ToString() == mid).Select(l => new { id = l.Id }).ToList() };
        });

        app.MapPost("/recorder/link/decide", (JsonElement body) =>
        {
            lock (data)
            {
                var id = Str(body, "id");
                return links.RemoveAll(l => l.Id.ToString() == id) > 0
                    ? Results.Json(new { ok = true })
                    : Results.Json(Fail("没有这条待确认记录"), statusCode: 404);
            }
        });
    }

    /// A string or number field as text; anything else is "".
    public static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
            : "";

    private static object Matchup(Tournament t, Court c, Game g)
    {
        object Player(string id)
        {
            var p = g.TeamA.Players.Concat(g.TeamB.Players).FirstOrDefault(x => x.Id == id);
            return new { id, name = p?.Name ?? "" };
        }
        return new
        {
            id = g.Id, tournament_id = t.Id, tournament_name = t.Name, court = c.No, match_no = g.MatchNo, game_no = g.MatchNo,
            status = g.Status, team_a_name = g.TeamA.Name, team_b_name = g.TeamB.Name,
            left_team = g.LeftTeam, right_team = g.RightTeam,
            left_team_name = g.Of(g.LeftTeam).Name, right_team_name = g.Of(g.RightTeam).Name,
            score_left = g.ScoreLeft, score_right = g.ScoreRight, score_a = g.ScoreA, score_b = g.ScoreB, server_id = g.ServerId,
            target_score = t.TargetScore, win_by_2 = t.WinBy2, swap_sides = t.SwapSides, swap_threshold = t.SwapThreshold,
            hl_count = g.HlCount, score_log = g.ScoreLog,
            war = new { total = c.Games.Count, wa = c.Games.Count(x => x.Winner == "A"), wb = c.Games.Count(x => x.Winner == "B") },
            positions = new
            {
                left_court_left_player = Player(g.Tl), left_court_right_player = Player(g.Bl),
                right_court_right_player = Player(g.Tr), right_court_left_player = Player(g.Br),
            },
        };
    }
}
