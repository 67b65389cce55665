/*
 * Stand-in for the venue/tournament API (ApiBaseUrl) and the reconline venue list
 * (ReconlineBaseUrl), answered from data.json; login hands out a new token each time.
 */
using System.Text.Json;

namespace CloudServer;

public static class VenueApi
{
    public static void Map(WebApplication app, Data data)
    {
        app.MapPost("/api/login", (JsonElement body) =>
        {
            var ok = data.Members.Any(m => m.MemberNo == MatchServer.Str(body, "member_no") && m.Password == MatchServer.Str(body, "password"));
            return ok ? Results.Json(new { token = Guid.NewGuid().ToString("N") })
                      : Results.Json(new { error = "会员号或密码错误" }, statusCode: 401);
        });

        // By name (q), or by place (city, district); grouped into districts.
        app.MapGet("/api/venues", (string? q, string? city, string? district) =>
        {
            var vs = data.Venues.Where(v => !string.IsNullOrEmpty(q) ? v.Name.Contains(q)
                : v.City == city && (string.IsNullOrEmpty(district) || v.District == district));
            return new
            {
                districts = vs.GroupBy(v => (v.Province, v.City, v.District)).Select(d => new
                {
                    district_name = d.Key.District, province_name = d.Key.Province, city_name = d.Key.City,
                    venues = d.Select(v => new { id = v.Id, name = v.Name, address = v.Address }),
                }),
            };
        });

        app.MapGet("/api/venues/filters", () => new
        {
            provinces = data.Venues.GroupBy(v => v.Province).Select(p => new
            {
                name = p.Key,
                cities = p.GroupBy(v => v.City).Select(c => new { name = c.Key, districts = c.Select(v => v.District).Distinct().Select(d => new { name = d }) }),
            }),
        });

        app.MapGet("/api/venues/{id}/groups", (int id) =>
        {
            var v = data.Venues.FirstOrDefault(x => x.Id == id);
            return v == null ? (object)new { error = "场馆不存在" }
                : new { groups = v.Groups.Select(g => new { id = g.Id, name = g.Name, owner = g.Owner }) };
        });

        app.MapGet("/api/live/rooms/matches", (int group_id) => new
        {
            matches = data.Tournaments.Where(t => t.GroupId == group_id).Select(t => new { access_code = t.Code, name = t.Name, status = t.Status }),
        });

        app.MapGet("/api/tournaments/discover", (int venue_id) => new
        {
            items = data.Tournaments.Where(t => t.VenueId == venue_id).Select(t => new { access_code = t.Code, name = t.Name }),
        });

        app.MapGet("/api/live/rooms/match-info", (string? code) =>
        {
            var t = data.ByCode(code);
            return t == null ? (object)new { error = "比赛号不存在" } : new
            {
                match = new { name = t.Name, venue_name = data.Venues.FirstOrDefault(v => v.Id == t.VenueId)?.Name ?? "", courts = t.Courts.Select(c => c.No) },
            };
        });

        app.MapGet("/api/tournaments/by-code/{code}", (string code) =>
        {
            var t = data.ByCode(code);
            return t == null ? (object)new { error = "比赛号不存在" } : new { password = t.Password };
        });

        app.MapGet("/venues", (string? q, string? district, int? limit) => new
        {
            venues = data.Venues
                .Where(v => (string.IsNullOrEmpty(q) || v.Name.Contains(q)) && (string.IsNullOrEmpty(district) || v.District == district))
                .Take(limit > 0 ? limit.Value : int.MaxValue)
                .Select(v => new { id = v.Id, name = v.Name }),
        });
    }
}
