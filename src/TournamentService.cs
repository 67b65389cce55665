/*
 * Wraps the backend's HTTP JSON endpoints for the judge monitor: venue search by keyword, by area
 * or on a separately configured venue host, the province–city–district tree, the matches and
 * groups of a venue, resolving a match code to its name and courts, checking an event password,
 * and login. Every lookup goes through GetAsync, which attaches the stored bearer token, logs the
 * exchange through Diag and turns any transport or HTTP failure into null. Each caller then parses
 * the body with JsonDocument, unwraps an optional data envelope and reads fields through Text,
 * which accepts several candidate names. LoginAsync writes shared state: the token it stores in
 * AppConfig.Current is what later GetAsync calls send.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JudgeMonitor.Services;

/// <summary>
/// 比赛相关接口：用比赛号解析比赛与场地；校验赛事密码；列出场馆、社群下的比赛。
/// 解析是尽力而为的网络调用，带超时，任何失败都不抛异常。
/// </summary>
public sealed class TournamentService
{
    /// <summary>
    /// One client is shared by all calls in this class. Its 10-second timeout also bounds
    /// LoginAsync, and in GetAsync a timeout surfaces as an exception that is logged and mapped to
    /// null.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    // 按关键字搜场馆：GET /api/venues?q=（返回 districts → venues）。
    public static async Task<List<VenueOption>> SearchVenuesAsync(string kw)
    {
        var list = new List<VenueOption>();
        // A blank keyword returns an empty list without sending a request.
        if (string.IsNullOrWhiteSpace(kw)) return list;
        string? json = await GetAsync(Api() + "/api/venues?q=" + Uri.EscapeDataString((kw ?? "").Trim()));
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Responses may wrap their payload in a data object. When that object is present,
            // parsing continues from it; otherwise the top level is read directly. The same
            // unwrapping recurs in the other parsers.
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            if (!root.TryGetProperty("districts", out JsonElement ds)) return list;
            // EnumerateArray throws if districts is not an array. The catch below swallows that
            // and returns whatever venues were already added, so a malformed later group still
            // yields the earlier venues.
            foreach (JsonElement d in ds.EnumerateArray())
            {
                // Each venue takes the name of the district group it sits under.
                string dname = Text(d, "district_name", "district");
                if (d.TryGetProperty("venues", out JsonElement vs))
                    foreach (JsonElement v in vs.EnumerateArray())
                        list.Add(new VenueOption
                        {
                            Id = Text(v, "id", "venue_id"),
                            Name = Text(v, "name", "venue_name"),
                            Address = Text(v, "address"),
                            District = dname
                        });
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Queries the venue host from ReconlineBaseUrl rather than Api(). Unlike the other venue
    /// searches, it reads a flat venues array and fills only Id and Name.
    /// </summary>
    public static async Task<List<VenueOption>?> ReconlineVenuesAsync(string q = "", string district = "", int limit = 0)
    {
        var list = new List<VenueOption>();
        string url = ReconlineBase() + "/venues";
        // c holds the separator for the next parameter: it starts as '?' and becomes '&' once a
        // parameter is appended. Example: q "park", empty district and limit 20 give
        // /venues?q=park&limit=20, and a limit of 0 or less is left out.
        string c = "?";
        string kw = (q ?? "").Trim();
        if (kw.Length > 0) { url += "?q=" + Uri.EscapeDataString(kw); c = "&"; }
        string dist = (district ?? "").Trim();
        if (dist.Length > 0) { url += c + "district=" + Uri.EscapeDataString(dist); c = "&"; }
        if (limit > 0) url += c + "limit=" + limit;
        string? json = await GetAsync(url);
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (!root.TryGetProperty("venues", out JsonElement vs) || vs.ValueKind != JsonValueKind.Array) return list;
            foreach (JsonElement v in vs.EnumerateArray())
            {
                string name = Text(v, "name", "venue_name");
                // Entries without a non-blank name are dropped, so only named venues reach the
                // list.
                if (string.IsNullOrWhiteSpace(name)) continue;
                list.Add(new VenueOption { Id = Text(v, "id", "venue_id"), Name = name });
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Trailing slashes are trimmed so a base ending in '/' doesn't produce a double slash before
    /// /venues. A null setting becomes an empty string.
    /// </summary>
    private static string ReconlineBase() => (AppConfig.Current.ReconlineBaseUrl ?? "").TrimEnd('/');

    // 场馆里的「比赛」：GET /api/tournaments/discover?venue_id=
    // 每项取 access_code 作比赛号。空结果返回空列表（不返回 null），好让调用方判断「这场馆确实没比赛」。
    public static async Task<List<MatchOption>?> MatchesInVenueAsync(string venueId)
    {
        var list = new List<MatchOption>();
        if (string.IsNullOrWhiteSpace(venueId)) return list;
        string? json = await GetAsync(Api() + "/api/tournaments/discover?venue_id=" + Uri.EscapeDataString(venueId));
        if (string.IsNullOrWhiteSpace(json)) return null;     // null = 接口不可达 / 出错，调用方可换种方式再试
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            // A response carrying an error field counts as a failure (null), which keeps it apart
            // from a valid but empty result.
            if (root.TryGetProperty("error", out _)) return null;
            JsonElement arr = default;
            // The match array may appear under any of these keys, and the first one present as an
            // array wins. If none is found, the method returns an empty list rather than null.
            foreach (string k in new[] { "items", "list", "matches", "tournaments", "results" })
                if (root.TryGetProperty(k, out JsonElement a) && a.ValueKind == JsonValueKind.Array) { arr = a; break; }
            if (arr.ValueKind != JsonValueKind.Array) return list;
            foreach (JsonElement m in arr.EnumerateArray())
            {
                // Entries with no access_code, code or match_code are skipped; the name may still
                // be empty.
                string code = Text(m, "access_code", "code", "match_code");
                if (!string.IsNullOrWhiteSpace(code)) list.Add(new MatchOption { Code = code, Name = Text(m, "name", "title", "tournament_name") });
            }
        }
        catch { return null; }
        return list;
    }

    // 省→市→区 整棵区域树：GET /api/venues/filters。失败返回空列表。
    public static async Task<List<AreaNode>> LoadAreaTreeAsync()
    {
        // Builds a three-level tree: provinces hold cities in Items, cities hold districts, and
        // districts get no children.
        var tree = new List<AreaNode>();
        string? json = await GetAsync(Api() + "/api/venues/filters");
        if (string.IsNullOrWhiteSpace(json)) return tree;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            if (!root.TryGetProperty("provinces", out JsonElement provs) || provs.ValueKind != JsonValueKind.Array) return tree;
            // A province is added only after all its cities are read. An exception inside one
            // province therefore discards that province but keeps those already added.
            foreach (JsonElement pr in provs.EnumerateArray())
            {
                var p = new AreaNode { Id = Text(pr, "id", "province_id"), Name = Text(pr, "name", "province_name") };
                // Missing or non-array cities or districts are skipped, which leaves that node
                // with no children instead of failing.
                if (pr.TryGetProperty("cities", out JsonElement cts) && cts.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement ct in cts.EnumerateArray())
                    {
                        var c = new AreaNode { Id = Text(ct, "id", "city_id"), Name = Text(ct, "name", "city_name") };
                        if (ct.TryGetProperty("districts", out JsonElement dss) && dss.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement d in dss.EnumerateArray())
                                c.Items.Add(new AreaNode { Id = Text(d, "id", "district_id"), Name = Text(d, "name", "district_name") });
                        p.Items.Add(c);
                    }
                tree.Add(p);
            }
        }
        catch { }
        return tree;
    }

    // 按「市-区」查场馆：GET /api/venues?city=&district= 返回区→场馆。
    public static async Task<List<VenueOption>> VenuesInAreaAsync(string city, string? district)
    {
        var list = new List<VenueOption>();
        if (string.IsNullOrWhiteSpace(city)) return list;
        // The escaped city completes the city= parameter that the URL ends with, and the optional
        // district is appended to the same string. Example: city "A" and district "B" give
        // /api/venues?city=A&district=B.
        string q = Uri.EscapeDataString(city.Trim());
        if (!string.IsNullOrWhiteSpace(district)) q += "&district=" + Uri.EscapeDataString(district!.Trim());
        string? json = await GetAsync(Api() + "/api/venues?city=" + q);
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            if (!root.TryGetProperty("districts", out JsonElement ds)) return list;
            foreach (JsonElement d in ds.EnumerateArray())
            {
                string dname = Text(d, "district_name", "district");
                if (d.TryGetProperty("venues", out JsonElement vs))
                    foreach (JsonElement v in vs.EnumerateArray())
                        list.Add(new VenueOption
                        {
                            Id = Text(v, "id", "venue_id"),
                            Name = Text(v, "name", "venue_name"),
                            Address = Text(v, "address"),
                            District = string.IsNullOrEmpty(dname) ? Text(v, "district_name") : dname
                        });
            }
        }
        catch { }
        return list;
    }

    // 场馆下的「社群」：GET /api/venues/{venue_id}/groups。响应带 error 字段即视为出错。
    public static async Task<List<GroupOption>?> GroupsInVenueAsync(string venueId)
    {
        var list = new List<GroupOption>();
        // A blank venue id returns an empty list without sending a request.
        if (string.IsNullOrWhiteSpace(venueId)) return list;
        string? json = await GetAsync(Api() + "/api/venues/" + Uri.EscapeDataString(venueId) + "/groups");
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            if (root.TryGetProperty("error", out _)) return null;
            // A missing or non-array groups field is treated as no groups, not as an error.
            if (!root.TryGetProperty("groups", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (JsonElement g in arr.EnumerateArray())
            {
                string id = Text(g, "id", "group_id");
                // Groups without an id are skipped. Owner tries three field names in order.
                if (id == "") continue;
                list.Add(new GroupOption { Id = id, Name = Text(g, "name", "group_name"), Owner = Text(g, "owner", "owner_name", "owner_nickname") });
            }
        }
        catch { return null; }
        return list;
    }

    // 社群下的比赛：GET /api/live/rooms/matches?group_id=。会过滤已结束/完赛比赛；未开始与进行中都保留。
    public static async Task<List<MatchOption>?> MatchesInGroupAsync(string groupId)
    {
        var list = new List<MatchOption>();
        if (string.IsNullOrWhiteSpace(groupId)) return list;
        string? json = await GetAsync(Api() + "/api/live/rooms/matches?group_id=" + Uri.EscapeDataString(groupId));
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            if (root.TryGetProperty("error", out _)) return null;
            JsonElement arr = default;
            // A matches array takes priority, and the other keys are tried in order only when it
            // is absent.
            if (root.TryGetProperty("matches", out JsonElement ma) && ma.ValueKind == JsonValueKind.Array) arr = ma;
            else foreach (string k in new[] { "items", "list", "tournaments", "results" })
                    if (root.TryGetProperty(k, out JsonElement a) && a.ValueKind == JsonValueKind.Array) { arr = a; break; }
            if (arr.ValueKind != JsonValueKind.Array) return list;
            // Logs the array size and the first raw entry, cut to 300 characters, to the
            // diagnostic file.
            Diag($"matches group={groupId} count={arr.GetArrayLength()}");
            if (arr.GetArrayLength() > 0) Diag("matches[0]=" + Trunc(arr[0].GetRawText()));
            foreach (JsonElement m in arr.EnumerateArray())
            {
                // The status is lower-cased so the English checks ignore case. Example: "Ended"
                // becomes "ended", starts with "end" and is skipped, while "in_progress" or an
                // empty status passes and is kept.
                string st = (Text(m, "status", "state") ?? "").ToLowerInvariant();
                if (st.Contains("finish") || st.StartsWith("end") || st.Contains("complete") || st.Contains("结束") || st.Contains("完赛"))
                    continue;
                string code = Text(m, "access_code", "code", "match_code");
                if (code != "") list.Add(new MatchOption { Code = code, Name = Text(m, "name", "title", "tournament_name") });
            }
        }
        catch { return null; }
        return list;
    }

    // 用比赛号取比赛 + 场地（比赛号与场地号匹配）。失败返回 Ok=false 但仍带原号。
    public static async Task<MatchDetail> ResolveAsync(string code)
    {
        // Ok starts false, and each early exit sets Msg, so every failure path here hands back a
        // MatchDetail with a message.
        var d = new MatchDetail { Ok = false };
        if (string.IsNullOrWhiteSpace(code)) { d.Msg = "请输入比赛号"; return d; }
        string? json = await GetAsync(Api() + "/api/live/rooms/match-info?code=" + Uri.EscapeDataString(code.Trim()));
        if (string.IsNullOrWhiteSpace(json)) { d.Msg = "解析失败（接口不可达或需登录）"; return d; }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            if (root.TryGetProperty("error", out _)) { d.Msg = "比赛号无法解析（不存在或需登录，仍可直接保存用裁判端载入）"; return d; }
            JsonElement m = default;
            // Match fields may sit under a match object or directly on the unwrapped root.
            if (root.TryGetProperty("match", out JsonElement mm) && mm.ValueKind == JsonValueKind.Object) m = mm;
            else if (root.ValueKind == JsonValueKind.Object) m = root;
            d.Name = Text(m, "name", "tournament_name", "title");
            d.VenueName = Text(m, "venue_name");
            d.Ok = true;
            // 场地：可能是多个数字（数组）
            var nums = new SortedSet<string>();
            // Court numbers come from courts and court_list (both are read if present), as numbers
            // or strings. The SortedSet trims, de-duplicates and orders them as strings, so 10
            // sorts before 2. Example: [3, "1", " 3 "] gives Courts ["1", "3"].
            foreach (string k in new[] { "courts", "court_list" })
                if (m.TryGetProperty(k, out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement n in arr.EnumerateArray())
                    {
                        string? t = n.ValueKind == JsonValueKind.Number ? n.GetRawText() : n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                        if (!string.IsNullOrWhiteSpace(t)) nums.Add(t!.Trim());
                    }
            d.Courts.AddRange(nums);
            // An explicit court field wins. Otherwise a single listed court is chosen
            // automatically, and with several courts the choice is left to the user, as the
            // message says.
            string one = Text(m, "court");
            if (!string.IsNullOrWhiteSpace(one)) d.Court = one;
            else if (d.Courts.Count == 1) d.Court = d.Courts[0];
            d.Msg = d.Courts.Count > 1 ? "多场地：请在下方选择场地号" : d.Courts.Count == 1 ? "场地 " + d.Courts[0] : "已解析比赛号";
        }
        catch { d.Msg = "解析失败"; }
        return d;
    }

    // 校验赛事密码
    public static async Task<bool> VerifyPasswordAsync(string code, string pwd)
    {
        // An empty entered password passes without sending a request.
        if (string.IsNullOrWhiteSpace(pwd)) return true;
        string? json = await GetAsync(Api() + "/api/tournaments/by-code/" + Uri.EscapeDataString(code.Trim()), logBody: false);
        if (string.IsNullOrWhiteSpace(json)) return true;   // 拿不到比赛信息就不拦
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            // The check passes when the response has no password string or the stored password is
            // empty. Otherwise it is an exact, case-sensitive comparison with the entered value.
            if (!root.TryGetProperty("password", out JsonElement p)) return true;
            if (p.ValueKind != JsonValueKind.String) return true;
            string? real = p.GetString();
            return string.IsNullOrEmpty(real) || real == pwd;
        }
        catch { return true; }
    }

    // 场馆名 → 省/市/区（通过 /api/venues?q= 拿第一条的 districts 取 names）
    public static async Task<(string Province, string City, string District)> AreaOfVenueAsync(string venueName)
    {
        if (string.IsNullOrWhiteSpace(venueName)) return ("", "", "");
        string? json = await GetAsync(Api() + "/api/venues?q=" + Uri.EscapeDataString(venueName.Trim()));
        if (string.IsNullOrWhiteSpace(json)) return ("", "", "");
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            if (!root.TryGetProperty("districts", out JsonElement ds) || ds.ValueKind != JsonValueKind.Array) return ("", "", "");
            // Returns the names from the first district entry of the keyword search, whether or
            // not its venue name matches exactly. An empty districts array falls through to three
            // empty strings.
            foreach (JsonElement d in ds.EnumerateArray())
                return (Text(d, "province_name"), Text(d, "city_name"), Text(d, "district_name"));
        }
        catch { }
        return ("", "", "");
    }

    /// <summary>
    /// Base for every endpoint except ReconlineVenuesAsync. Trailing slashes are trimmed, and a
    /// null setting becomes an empty string.
    /// </summary>
    private static string Api() => (AppConfig.Current.ApiBaseUrl ?? "").TrimEnd('/');

    // 诊断日志：写到 %LOCALAPPDATA%\裁判监控\startup.log，方便排查「为什么拉不到比赛」
    internal static void Diag(string line)
    {
        try
        {
            // The directory is created on each call, which is a no-op when it already exists. Any
            // I/O failure is swallowed so logging cannot break a request.
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "裁判监控");
            Directory.CreateDirectory(d);
            // Timestamps carry only the local time of day (HH:mm:ss), with no date.
            File.AppendAllText(Path.Combine(d, "startup.log"), DateTime.Now.ToString("HH:mm:ss") + " [diag] " + line + Environment.NewLine);
        }
        catch { }
    }

    // 通用 GET：有 AppConfig.Token 时附带 Bearer 登录态；失败返回 null。logBody=false 时日志只记长度（响应含密码）。
    private static async Task<string?> GetAsync(string url, bool logBody = true)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            string? tk = AppConfig.Current.Token;
            // The token is read per request, so a login takes effect on the next call without
            // rebuilding the client.
            if (!string.IsNullOrWhiteSpace(tk)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tk);
            using HttpResponseMessage resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            // The whole body is read even for error statuses so it can be logged before the status
            // check.
            string body = await resp.Content.ReadAsStringAsync();
            Diag($"GET {(int)resp.StatusCode} tok={(string.IsNullOrWhiteSpace(tk) ? "no" : "yes")} {url} <- {(logBody ? Trunc(body) : body.Length + " chars")}");
            if (!resp.IsSuccessStatusCode) return null;
            // A successful but blank body also becomes null, so callers treat it like a failure.
            return string.IsNullOrWhiteSpace(body) ? null : body;
        }
        catch (Exception ex) { Diag($"GET EX {url} :: {ex.GetType().Name} {ex.Message}"); return null; }
    }
    /// <summary>
    /// Shortens log text to 300 characters plus an ellipsis, and null or empty becomes (empty).
    /// Example: a 450-character body logs its first 300 characters followed by "…".
    /// </summary>
    private static string Trunc(string? s) { if (string.IsNullOrEmpty(s)) return "(empty)"; return s.Length > 300 ? s.Substring(0, 300) + "…" : s; }

    // 裁判登录（会员号/手机号 + 密码 → 取 token 存 AppConfig.Token）
    public static async Task<(bool Ok, string Msg)> LoginAsync(string memberNo, string password)
    {
        if (string.IsNullOrWhiteSpace(memberNo) || string.IsNullOrWhiteSpace(password))
            return (false, "请填会员号和密码");
        try
        {
            // Sent as a JSON object with a trimmed member_no and the password. The login log line
            // records only the response length.
            string body = JsonSerializer.Serialize(new { member_no = memberNo.Trim(), password });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await Client.PostAsync(Api() + "/api/login", content);
            string json = await resp.Content.ReadAsStringAsync();
            Diag($"POST {(int)resp.StatusCode} /api/login member={memberNo.Trim()} <- {(json ?? "").Length} chars");
            // On a non-success status, the server's error string is shown if the body has one;
            // otherwise the message gives the HTTP code.
            if (!resp.IsSuccessStatusCode) return (false, TryError(json) ?? $"登录失败（HTTP {(int)resp.StatusCode}）");
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object) root = dEl;
            // The token may be named token, access_token or jwt, and Text would return a numeric
            // token as its raw text.
            string? token = Text(root, "token", "access_token", "jwt");
            if (string.IsNullOrWhiteSpace(token)) return (false, "登录响应里没有 token");
            AppConfig.Current.Token = token;
            AppConfig.Current.MemberNo = memberNo.Trim();
            // Save failures are ignored. The token stays in memory for this session, and the login
            // still reports success.
            try { AppConfig.Current.Save(); } catch { }
            return (true, "登录成功");
        }
        catch (Exception ex) { return (false, "登录失败：" + ex.Message); }
    }
    private static string? TryError(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only a string error property on an object root is returned. A non-object root makes
        // TryGetProperty throw, and the catch turns that into null.
        try { using JsonDocument d = JsonDocument.Parse(json); if (d.RootElement.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.String) return e.GetString(); }
        catch { }
        return null;
    }

    // 从 JSON 对象里按候选字段名取字符串/数字，缺失返回 ""
    private static string Text(JsonElement e, params string[] names)
    {
        // Non-objects, including a default JsonElement, give an empty string, so callers may pass
        // an element that was never assigned.
        if (e.ValueKind != JsonValueKind.Object) return "";
        // Names are tried in order, and a name that is present but holds null, an object or an
        // array doesn't stop the search. Example: {"id": null, "venue_id": 7} with ("id",
        // "venue_id") returns "7".
        foreach (string n in names)
            if (e.TryGetProperty(n, out JsonElement v))
            {
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                // Numbers keep their raw JSON text, so 12.0 stays "12.0" rather than "12".
                if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
                if (v.ValueKind == JsonValueKind.True) return "true";
                if (v.ValueKind == JsonValueKind.False) return "false";
            }
        return "";
    }
}
