/*
 * Stand-in data: the members, venues and tournaments of data.json, loaded once at start. The games
 * also hold the state that the match-server requests change (scores, sides, positions, log).
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CloudServer;

public sealed class Data
{
    public List<Member> Members { get; set; } = new();
    public List<Venue> Venues { get; set; } = new();
    public List<Tournament> Tournaments { get; set; } = new();

    public static Data Load(string path)
    {
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        foreach (var g in data.Tournaments.SelectMany(t => t.Courts).SelectMany(c => c.Games))
        {
            g.Tl = g.TeamA.Players[0].Id; g.Bl = g.TeamA.Players[1].Id;
            g.Tr = g.TeamB.Players[0].Id; g.Br = g.TeamB.Players[1].Id;
            g.ServerId = g.Tl;
        }
        return data;
    }

    public Tournament? ByCode(string? code) => Tournaments.FirstOrDefault(t => t.Code == code);

    public (Tournament t, Court c, Game g)? FindGame(string? mid)
    {
        foreach (var t in Tournaments)
            foreach (var c in t.Courts)
                foreach (var g in c.Games)
                    if (g.Id.ToString() == mid) return (t, c, g);
        return null;
    }
}

public sealed class Member
{
    public string MemberNo { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class Venue
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Province { get; set; } = "";
    public string City { get; set; } = "";
    public string District { get; set; } = "";
    public string Address { get; set; } = "";
    public List<Group> Groups { get; set; } = new();
}

public sealed class Group
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
}

public sealed class Tournament
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public int VenueId { get; set; }
    public int GroupId { get; set; }
    public string Status { get; set; } = "";
    public int TargetScore { get; set; } = 21;
    [JsonPropertyName("win_by_2")] public bool WinBy2 { get; set; }
    public bool SwapSides { get; set; }
    public int SwapThreshold { get; set; }
    public List<Court> Courts { get; set; } = new();
}

public sealed class Court
{
    public int No { get; set; }
    public List<Game> Games { get; set; } = new();
}

public sealed class Team
{
    public string Name { get; set; } = "";
    public List<Player> Players { get; set; } = new();
}

public sealed class Player
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class Game
{
    public int Id { get; set; }
    public int MatchNo { get; set; }
    public string Status { get; set; } = "pending";
    public Team TeamA { get; set; } = new();
    public Team TeamB { get; set; } = new();
    /// <summary>Scores by team; the sides follow LeftTeam.</summary>
    public int ScoreA { get; set; }
    public int ScoreB { get; set; }

    // State changed by requests.
    [JsonIgnore] public string LeftTeam { get; set; } = "A";
    [JsonIgnore] public string Tl { get; set; } = "";
    [JsonIgnore] public string Bl { get; set; } = "";
    [JsonIgnore] public string Tr { get; set; } = "";
    [JsonIgnore] public string Br { get; set; } = "";
    [JsonIgnore] public string ServerId { get; set; } = "";
    /// <summary>One "left" or "right" per point, in order.</summary>
    [JsonIgnore] public List<string> ScoreLog { get; } = new();
    [JsonIgnore] public int HlCount { get; set; }

    public string RightTeam => LeftTeam == "A" ? "B" : "A";
    public int ScoreLeft => LeftTeam == "A" ? ScoreA : ScoreB;
    public int ScoreRight => LeftTeam == "A" ? ScoreB : ScoreA;
    public string Winner => Status != "done" ? "" : ScoreA > ScoreB ? "A" : ScoreB > ScoreA ? "B" : "";
    public Team Of(string letter) => letter == "B" ? TeamB : TeamA;

    /// <summary>One point to that side (+1), or one taken back (-1).</summary>
    public void Point(string side, int delta)
    {
        if ((side == "left") == (LeftTeam == "A")) ScoreA += delta; else ScoreB += delta;
    }
}
