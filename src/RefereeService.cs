/*
 * Wraps the match server's referee endpoints in static async methods that never throw: on failure,
 * reads return null, an empty list or a default, and writes return a false flag or a failure
 * result. Reads go through GetAsync, which records LastError, and then through Parse, which peels
 * up to two wrapper objects and maps many alias field names onto a RefereeSnapshot. Writes
 * serialize a payload, post it with the shared client and read ok, error and related fields from
 * the reply. When AppConfig.Current.IsTestMatch is set, most calls are answered by LocalTestMatch
 * and send nothing, and the recorder calls yield false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JudgeMonitor.Services
{
    /// <summary>
    /// 裁判端接口适配器：
    ///   GET  /current-matchup          → 当前比赛概览 + 场上位置
    ///   GET  /matchups                 → 当前比赛的全部对局
    ///   GET  /matchup                  → 指定对局
    ///   POST /score    {scoring_side}  → 加分，返回 match_end
    ///   POST /recorder/*               → 录音登记 / 心跳 / 拷贝确认
    /// 任何字段缺失都按 0 / 空字符串处理；接口异常一律返回 null，调用方走本地兜底。
    /// </summary>
    public sealed class RefereeService
    {
        /// <summary>
        /// One client is shared by every call. Its four-second timeout surfaces as an exception,
        /// which each method's catch turns into that method's failure value.
        /// </summary>
        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(4) };

        /// <summary>
        /// Reads the current game for the configured code and court. A failed or blank response
        /// gives null, and so does a reply that Parse does not accept as a matchup.
        /// </summary>
        public static async Task<RefereeSnapshot?> LoadAsync(CancellationToken ct = default)
        {
            if (AppConfig.Current.IsTestMatch) return LocalTestMatch.Load();
            var body = await GetAsync(BuildQs("/current-matchup"), ct);
            return string.IsNullOrWhiteSpace(body) ? null : Parse(body);
        }

        /// <summary>当前比赛会涉及的【所有】对局（GET /matchups）。
        /// 接口兼容两种字段命名（score_a/scoreA、team_a_name/teamA）。</summary>
        public static async Task<List<MatchupRecord>> ListMatchupsAsync(CancellationToken ct = default)
        {
            if (AppConfig.Current.IsTestMatch) return LocalTestMatch.List();
            var body = await GetAsync(BuildQs("/matchups"), ct);
            var list = new List<MatchupRecord>();
            if (string.IsNullOrWhiteSpace(body)) return list;
            // Any exception below keeps whatever records were already added and returns them.
            try
            {
                using var doc = JsonDocument.Parse(body);
                var r = Unwrap(doc.RootElement);   // ← 关键：兼容 {"data":{...}} / {"matchup":{...}} 包装
                // The array may sit under matchups, list or items, and the first key present wins.
                // If it is missing, the list is empty; if it is not an array, EnumerateArray
                // throws and the catch returns the empty list.
                if (!r.TryGetProperty("matchups", out var arr)
                    && !r.TryGetProperty("list", out arr)
                    && !r.TryGetProperty("items", out arr)) return list;
                // Each field takes the first alias with a usable value. For example, score_a 3 and
                // scoreA "3" both give 3, and a missing score gives 0.
                foreach (var m in arr.EnumerateArray())
                    list.Add(new MatchupRecord
                    {
                        Id      = Str(m, "id", "mid"),
                        MatchNo = Str(m, "match_no", "no"),
                        ScoreA  = Num(m, "score_a", "scoreA"),
                        ScoreB  = Num(m, "score_b", "scoreB"),
                        Status  = Str(m, "status"),
                        Winner  = Str(m, "winner"),
                        TeamA   = Str(m, "team_a_name", "teamA"),
                        TeamB   = Str(m, "team_b_name", "teamB"),
                        PlayersA = Names(m, "team_a_players"),
                        PlayersB = Names(m, "team_b_players"),
                    });
            }
            catch { /* 退回空列表，桌面端照样能用 current-matchup 单局 */ }
            return list;
        }

        /// <summary>
        /// Fetches one game by the passed code and mid rather than the configured code. A null code
        /// or mid is sent as an empty query value.
        /// </summary>
        public static async Task<RefereeSnapshot?> LoadMatchupAsync(string code, string mid, CancellationToken ct = default)
        {
            if (AppConfig.Current.IsTestMatch) return LocalTestMatch.Load(mid);
            var url = $"{AppConfig.Current.RefereeBaseUrl.TrimEnd('/')}/matchup?code={Uri.EscapeDataString(code ?? "")}"
                      + $"&mid={Uri.EscapeDataString(mid ?? "")}";
            var body = await GetAsync(url, ct);
            return string.IsNullOrWhiteSpace(body) ? null : Parse(body);
        }

        /// <summary>输入【比赛号 + 场地号】定位当前赛事 / 对局。
        /// 先 /matchups（error 非空或 ok=false ⇒ 比赛号无效），再拉一次 /current-matchup
        /// 取赛事名与场地号；count==0 ⇒ 该比赛号暂无对局；
        /// 否则 (true, name, court, count, "已载入…")。</summary>
        public static async Task<(bool ok, string name, string court, int count, string msg)>
            ResolveMatchAsync(string code, string court, CancellationToken ct = default)
        {
            // Both inputs are trimmed first, so input made only of whitespace is rejected in the
            // same way as empty input.
            var c  = (code  ?? "").Trim();
            var co = (court ?? "").Trim();
            if (c  == "") return (false, "", co, 0, "请输入比赛号");
            if (co == "") return (false, "", co, 0, "请先选择场地号");
            var baseUrl = AppConfig.Current.RefereeBaseUrl.TrimEnd('/');
            // The first request checks the code. When it fails, LastError, which GetAsync has just
            // set, gives the reason shown to the user.
            string? body = await GetAsync($"{baseUrl}/matchups?code={Uri.EscapeDataString(c)}&court={Uri.EscapeDataString(co)}", ct);
            if (string.IsNullOrWhiteSpace(body)) return (false, "", co, 0, "接口不可达：" + LastError);
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;   // /matchups 返回的是顶层 {matchups:[]}，勿 Unwrap
                // An error field only counts when it is a string, so an error of null does not
                // reject the code.
                if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    return (false, "", co, 0, "比赛号无效：" + e.GetString());
                if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
                    return (false, "", co, 0, "比赛号无效或该场地无对局");
                // The count is the length of the matchups array, and a missing or non-array value
                // counts as zero.
                int count = root.TryGetProperty("matchups", out var a) && a.ValueKind == JsonValueKind.Array ? a.GetArrayLength() : 0;
                // The second request only supplies the display name and the court the server
                // reports. If it fails, the name stays empty and the typed court is kept.
                string? body2 = await GetAsync($"{baseUrl}/current-matchup?code={Uri.EscapeDataString(c)}&court={Uri.EscapeDataString(co)}", ct);
                string name = "", realCo = co;
                if (!string.IsNullOrWhiteSpace(body2))
                {
                    using var d2 = JsonDocument.Parse(body2);
                    if (d2.RootElement.TryGetProperty("matchup", out var m) && m.ValueKind == JsonValueKind.Object)
                    {
                        name = Str(m, "tournament_name", "name", "title");
                        // A non-empty court from the server replaces the typed one, so the court
                        // returned follows the server.
                        var mc = Str(m, "court"); if (mc != "") realCo = mc;
                    }
                }
                // A zero count still returns the name found, so the caller can show which event
                // the code belongs to.
                if (count == 0) return (false, name, realCo, 0, $"该比赛号在 {co} 号场暂无对局");
                return (true, name, realCo, count, $"已载入：{name}（共 {count} 局，{realCo} 号场）");
            }
            catch (Exception ex) { return (false, "", co, 0, "解析失败：" + ex.Message); }
        }

        /// <summary>
        /// Posts a flat string dictionary and reports only whether the status code was 2xx. The
        /// reply body is never read, and any exception gives false.
        /// </summary>
        public static async Task<bool> PostAsync(string path, Dictionary<string, string> fields, CancellationToken ct = default)
        {
            if (AppConfig.Current.IsTestMatch) return LocalTestMatch.Post(path, fields).Ok;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{AppConfig.Current.RefereeBaseUrl.TrimEnd('/')}{path}")
                {
                    Content = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json"),
                };
                using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>POST /path（JSON）→ (ok, error, net)。</summary>
        public static async Task<(bool ok, string error, bool net)> PostJsonAsync(
            string path, object payload, CancellationToken ct = default)
        {
            // Runs the full post and drops the snapshot and highlight count from the result.
            var r = await PostStateAsync(path, payload, ct);
            return (r.Ok, r.Error, r.Net);
        }

        /// <summary>POST /path（JSON）→ 完整 PostResult：除 ok/error/net 外，还回传接口返回的【规范 matchup】
        /// 与 hl_count，调用方可直接据此即时更新而无需再拉 current-matchup。</summary>
        public static async Task<PostResult> PostStateAsync(string path, object payload, CancellationToken ct = default)
        {
            // In test mode, the payload is flattened into string fields by AsFields before
            // LocalTestMatch sees it.
            if (AppConfig.Current.IsTestMatch) return LocalTestMatch.Post(path, AsFields(payload));
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{AppConfig.Current.RefereeBaseUrl.TrimEnd('/')}{path}")
                {
                    Content = new StringContent(JsonSerializer.Serialize(payload, payload.GetType()), Encoding.UTF8, "application/json"),
                };
                using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // The body is read whatever the status, so error text in a 4xx or 5xx reply can
                // still be extracted.
                var raw = await resp.Content.ReadAsStringAsync(ct);
                bool biz = true;
                string er = "";
                // A value of -1 means the reply had no numeric hl_count.
                int hl = -1;
                RefereeSnapshot? upd = null;
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    var rt = doc.RootElement;
                    if (rt.ValueKind == JsonValueKind.Object)
                    {
                        // Only an explicit ok:false marks a business failure. A missing ok counts
                        // as success.
                        if (rt.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False) biz = false;
                        if (rt.TryGetProperty("error", out var errEl)) er = ToStr(errEl);
                        if (rt.TryGetProperty("hl_count", out var hlEl) && hlEl.ValueKind == JsonValueKind.Number) hl = hlEl.GetInt32();
                        if (resp.IsSuccessStatusCode && biz)
                        {
                            // Parse returns null for status-only replies, and a parsed game
                            // without an id is dropped, so upd is set only when a real matchup
                            // came back.
                            var u = Parse(raw);                       // 服务端回传的【规范 matchup】——主屏直接采用，即时刷新
                            if (u != null && !string.IsNullOrEmpty(u.Id)) upd = u;
                        }
                    }
                }
                catch { /* 非 JSON 响应即此路径 */ }
                if (!resp.IsSuccessStatusCode || !biz)
                    TournamentService.Diag($"REF POST {path} {(int)resp.StatusCode} ok={biz} <- {Cut(raw)}");
                // On a non-2xx status, net is true only when the reply had no error text. So a 500
                // with an error message is reported as a server refusal, while a bare 502 is
                // treated like a network failure.
                if (!resp.IsSuccessStatusCode) return new PostResult(false, er, er == "", null, hl);
                // After an HTTP success, ok follows the body's ok flag and net is always false.
                return new PostResult(biz, er, false, upd, hl);
            }
            catch { return PostResult.NetFail; }
        }

        /* 原样值：能解析为 JSON 的按 JSON 写回（数字保持数字），否则按字符串 */
        private static System.Text.Json.Nodes.JsonNode Lit(string? raw)
        {
            // Blank or null input becomes an empty JSON string.
            if (string.IsNullOrWhiteSpace(raw)) return System.Text.Json.Nodes.JsonValue.Create("");
            // Text that is itself valid JSON keeps its JSON type: 12 becomes the number 12, and 12
            // wrapped in quotes becomes the string 12. Text such as abc fails to parse and is kept
            // as the string abc.
            try { return System.Text.Json.Nodes.JsonNode.Parse(raw) ?? System.Text.Json.Nodes.JsonValue.Create(raw); }
            catch { return System.Text.Json.Nodes.JsonValue.Create(raw); }
        }
        private static async Task<bool> PostNodeAsync(string path, System.Text.Json.Nodes.JsonObject payload, CancellationToken ct)
        {
            // In test mode nothing is sent and the result is always false.
            if (AppConfig.Current.IsTestMatch) return false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{AppConfig.Current.RefereeBaseUrl.TrimEnd('/')}{path}")
                {
                    Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
                };
                // Only this method and GetWithTokenAsync attach the bearer token.
                UseToken(req);
                using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>POST /score → (ok, matchEnd, net, error, updated)。
        /// 只发 code/mid/scoring_side 三字段；updated=服务端返回的规范 matchup。</summary>
        public static async Task<(bool ok, bool matchEnd, bool net, string error, RefereeSnapshot? updated)> ScoreAsync(
            string mid, string scoringSide, CancellationToken ct = default)
        {
            if (AppConfig.Current.IsTestMatch)
            {
                // LocalTestMatch has no network, so net is always false here.
                var (lok, lend, ler, lsnap) = LocalTestMatch.Score(mid, scoringSide);
                return (lok, lend, false, ler, lsnap);
            }
            try
            {
                // mid goes through Lit, so an id held as numeric text is posted as a JSON number
                // and an id held as quoted raw JSON is posted as a string.
                var body = new System.Text.Json.Nodes.JsonObject
                {
                    ["code"] = AppConfig.Current.MatchCode,
                    ["mid"] = Lit(mid),
                    ["scoring_side"] = scoringSide,
                };
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{AppConfig.Current.RefereeBaseUrl.TrimEnd('/')}/score")
                {
                    Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
                };
                using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                var raw = await resp.Content.ReadAsStringAsync(ct);
                bool matchEnd = false;
                bool biz = true;
                string err = "";
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    var r = doc.RootElement;
                    if (r.ValueKind == JsonValueKind.Object)
                    {
                        // As in PostStateAsync, only an explicit ok:false is a business failure.
                        if (r.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False) biz = false;
                        if (r.TryGetProperty("error", out var er)) err = ToStr(er);
                        // The game counts as ended when match_end is present with any value other
                        // than null or false.
                        matchEnd = r.TryGetProperty("match_end", out var me) && me.ValueKind is not (JsonValueKind.Null or JsonValueKind.False);
                    }
                }
                catch { /* 非预期响应则仅凭 HTTP 码 */ }
                if (!resp.IsSuccessStatusCode || !biz)
                    TournamentService.Diag($"REF POST /score {(int)resp.StatusCode} ok={biz} <- {Cut(raw)}");
                // The net flag follows the same rule as in PostStateAsync: true only when a
                // non-2xx reply carried no error text.
                if (!resp.IsSuccessStatusCode) return (false, false, err == "", err, null);
                // The snapshot is parsed only when the body reported success. A reply holding just
                // status fields still gives null through Parse.
                return (biz, matchEnd, false, err, biz ? Parse(raw) : null);
            }
            catch { return (false, false, true, "", null); }   // 网络/异常 → net
        }

        /// <summary>
        /// A blank token adds no header, so the request goes out without authorization.
        /// </summary>
        private static void UseToken(HttpRequestMessage req)
        {
            var token = AppConfig.Current.Token;
            if (!string.IsNullOrWhiteSpace(token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Unlike GetAsync, this method neither sets LastError nor logs, so recorder failures stay
        /// silent.
        /// </summary>
        private static async Task<string?> GetWithTokenAsync(string url, CancellationToken ct)
        {
            // Test mode returns null without a request, which callers treat as having no data.
            if (AppConfig.Current.IsTestMatch) return null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                UseToken(req);
                using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct) : null;
            }
            catch { return null; }
        }

        /// <summary>是否开启本机对局自动登记（POST /recorder/auto）。
        /// tidRaw 直接沿用解析出的 matchup.tournament_id，原样回写保证类型/值一致。</summary>
        public static Task<bool> RecorderAutoAsync(string? tidRaw, bool on, CancellationToken ct = default)
        {
            // on is always sent. tournament_id is added only when non-blank, and it passes through
            // Lit so its raw JSON type is kept.
            var body = new System.Text.Json.Nodes.JsonObject { ["on"] = on };
            if (!string.IsNullOrWhiteSpace(tidRaw)) body["tournament_id"] = Lit(tidRaw);
            return PostNodeAsync("/recorder/auto", body, ct);
        }

        /// <summary>桌面端在线/场地状态心跳（POST /recorder/presence）。
        /// 接口未部署或 Token 错时只返回 false，不影响录音本身。</summary>
        public static Task<bool> RecorderPresenceAsync(string? tidRaw, string? court, string? deviceId, CancellationToken ct = default)
        {
            // court passes through Lit, so "3" is posted as the number 3. device_id is always a
            // plain string, and null becomes empty.
            var body = new System.Text.Json.Nodes.JsonObject
            {
                ["court"] = Lit(court),
                ["device_id"] = deviceId ?? "",
            };
            if (!string.IsNullOrWhiteSpace(tidRaw)) body["tournament_id"] = Lit(tidRaw);
            return PostNodeAsync("/recorder/presence", body, ct);
        }

        /// <summary>取本机对局待确认的录音拷贝（mid = matchup.id，原样回传、不改类型）→ 可能多条。</summary>
        public static async Task<List<string>> RecorderPendingIdsAsync(string? mid, CancellationToken ct = default)
        {
            var ids = new List<string>();
            // A blank mid returns an empty list without sending a request.
            if (string.IsNullOrWhiteSpace(mid)) return ids;
            var url = AppConfig.Current.RefereeBaseUrl.TrimEnd('/') + "/recorder/links?mid=" + Uri.EscapeDataString(mid);
            var body = await GetWithTokenAsync(url, ct);
            if (string.IsNullOrWhiteSpace(body)) return ids;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Only number or string ids inside objects of the pending array are kept, as raw
                // JSON text. For example, 5 stays 5 and a string id keeps its quotes, so Lit in
                // RecorderDecideAsync rebuilds the same JSON type.
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("pending", out var pe) && pe.ValueKind == JsonValueKind.Array)
                    foreach (var it in pe.EnumerateArray())
                        if (it.ValueKind == JsonValueKind.Object && it.TryGetProperty("id", out var idEl)
                            && (idEl.ValueKind == JsonValueKind.Number || idEl.ValueKind == JsonValueKind.String))
                            ids.Add(idEl.GetRawText());
            }
            catch { /* 非预期响应即无可用 id */ }
            return ids;
        }

        /// <summary>确认/拒绝某条待定录音拷贝（原样回传 id RAW）。</summary>
        public static Task<bool> RecorderDecideAsync(string? idRaw, string action, CancellationToken ct = default)
            => PostNodeAsync("/recorder/link/decide", new System.Text.Json.Nodes.JsonObject { ["id"] = Lit(idRaw), ["action"] = action }, ct);

        /// <summary>
        /// Builds code and court from AppConfig. extra is added only when it is not blank.
        /// </summary>
        private static Dictionary<string, string> Base(string extra = "")
        {
            var d = new Dictionary<string, string>
            {
                ["code"] = AppConfig.Current.MatchCode,
                ["court"] = AppConfig.Current.Court,
            };
            if (!string.IsNullOrWhiteSpace(extra)) d["extra"] = extra;
            return d;
        }

        /// <summary>
        /// The trailing slash of the base is trimmed and path is appended as given, so path must
        /// begin with a slash. Code and court are escaped into the query.
        /// </summary>
        private static string BuildQs(string path)
        {
            var url = AppConfig.Current.RefereeBaseUrl.TrimEnd('/')
                    + path
                    + $"?code={Uri.EscapeDataString(AppConfig.Current.MatchCode)}"
                    + $"&court={Uri.EscapeDataString(AppConfig.Current.Court)}";
            return url;
        }

        private static async Task<string?> GetAsync(string url, CancellationToken ct)
        {
            try
            {
                // Headers are awaited first and the body is read right after, whatever the status.
                using var resp = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                // LastError is reset on every call. For example, a 404 whose body has error "no
                // match" gives the status 404 followed by " no match".
                LastError = resp.IsSuccessStatusCode ? "" : $"接口 {(int)resp.StatusCode}{ShortErr(body)}";
                // 诊断日志：成功条数极多，仅在 非200 / 解析失败的上层路径记录，这里只记非 200
                if (!resp.IsSuccessStatusCode)
                    TournamentService.Diag($"REF GET {(int)resp.StatusCode} {url} <- {Cut(body)}");
                return resp.IsSuccessStatusCode ? body : null;
            }
            catch (Exception ex)
            {
                // Timeouts and cancellation land here too, and LastError then names only the
                // exception type.
                LastError = $"接口不可达（{ex.GetType().Name}）";
                TournamentService.Diag($"REF GET EX {url} :: {ex.GetType().Name} {ex.Message}");
                return null;
            }   // 网络异常一律返回 null，调用方走兜底
        }

        /// <summary>
        /// The leading space lets the result be appended straight after the status code. A body
        /// that is not a JSON object, or has an empty error, adds nothing.
        /// </summary>
        private static string ShortErr(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "";
            try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        if (doc.RootElement.TryGetProperty("error", out var e) && ToStr(e) != "") return " " + ToStr(e); } catch { }
            return "";
        }

        /// <summary>把载荷转成字符串字典（本地测试比赛用），转换失败则返回空字典。</summary>
        private static Dictionary<string, string> AsFields(object? payload)
        {
            // A string dictionary is passed through unchanged. Any other payload is round-tripped
            // through JSON, so a value that is a number or a bool makes deserialization throw and
            // the result is empty.
            if (payload is Dictionary<string, string> d) return d;
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(JsonSerializer.Serialize(payload)) ?? new(); }
            catch { return new(); }
        }

        /// <summary>兼容常见的字段别名：id / mid、tournament_id / tid、
        /// tournament_name / title、score_left/score_a/scoreA、
        /// left_team、left_team_name、status、court、target_score、
        /// win_by_2、swap_sides/swap_threshold…任何字段缺省一律按 0 / 空 处理。</summary>
        private static RefereeSnapshot? Parse(string json)
        {
            // snap is filled field by field, and any exception in the mapping discards it and
            // returns null.
            var snap = new RefereeSnapshot();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = Unwrap(doc.RootElement);     // 兼容 {"data":{"matchup":{...}}}
                // ⚠️ /score 等返回的是操作状态（ok:true,hl_count…），不含对局字段 ⇒
                // 勿当 matchup 解析（否则出一条全空幻影对局），返回 null 让调用方忽略
                if (!LooksLikeMatchup(root)) { if (json.Contains("\"error\"") || json.Contains("\"ok\":false")) TournamentService.Diag("REF 无效对局响应 <- " + Cut(json)); return null; }
                snap.Id   = Str(root, "id", "mid");
                // TournamentId holds the value as text, while TournamentIdRaw keeps the JSON form
                // so recorder calls can send it back with its type unchanged.
                snap.TournamentId = Str(root, "tournament_id", "tid", "tournamentId");
                snap.TournamentIdRaw = Raw(root, "tournament_id", "tid", "tournamentId");   // JSON 原样值，回写不改类型
                var tournamentName = Text(root, "tournament_name");
                var court = Num(root, "court");
                var matchNo = Num(root, "match_no");
                // A composed title needs both a name and a positive court number. For example,
                // name Open, court 3 and match_no 2 give Open · 3号场 · 第2局. Otherwise the name
                // alone is used, then title or match_title, then an empty string.
                snap.Title = !string.IsNullOrWhiteSpace(tournamentName) && court > 0
                    ? $"{tournamentName} · {court}号场 · 第{matchNo}局"
                    : (tournamentName ?? Text(root, "title", "match_title") ?? "");
                // A match_no that is missing, zero or non-numeric shows as a dash.
                snap.MatchNo = matchNo > 0 ? matchNo.ToString() : "-";
                snap.Status = Text(root, "status") ?? "";
                // The server's status_text wins; otherwise StatusText maps the code.
                snap.StatusText = Text(root, "status_text") ?? StatusText(snap.Status);
                snap.TeamA  = Team(root, "team_a_name") ?? "";
                snap.TeamB  = Team(root, "team_b_name") ?? "";
                snap.LeftTeam  = Str(root, "left_team");
                snap.RightTeam = Str(root, "right_team");
                snap.LeftTeamName  = Text(root, "left_team_name") ?? "";
                snap.RightTeamName = Text(root, "right_team_name") ?? "";
                // The left score is taken from score_left first and the A score from the A aliases
                // first, each falling back to the other. So a reply with only score_a 5 sets both to 5.
                snap.ScoreLeft = Num(root, "score_left", "score_a", "scoreA");
                snap.ScoreA = Num(root, "score_a", "scoreA", "score_left");
                snap.ScoreRight = Num(root, "score_right", "score_b", "scoreB");
                snap.ScoreB = Num(root, "score_b", "scoreB", "score_right");
                // A server object gives its id or player_id. Otherwise the flat server_id field is
                // used.
                snap.ServerId = root.TryGetProperty("server", out var s) && s.ValueKind == JsonValueKind.Object
                    ? Str(s, "id", "player_id") : Str(root, "server_id");
                int ts = Num(root, "target_score");
                // TargetText and TargetScore are set only for a positive target_score.
                if (ts > 0) { snap.TargetText = ts + " 分制"; snap.TargetScore = ts; }
                snap.WinBy2 = Bool(root, "win_by_2");
                int sw = Num(root, "swap_threshold");
                // The swap note is appended only when swap_sides is true and the threshold is
                // positive. For example, 11 and 6 give 11 分制 · 6分换边.
                if (Bool(root, "swap_sides") && sw > 0) snap.TargetText = snap.TargetText + " · " + sw + "分换边";
                // A positive hl_count wins; otherwise the length of the hl_seqs array is used, and
                // 0 if neither is present.
                snap.HighlightCount  = Num(root, "hl_count") > 0 ? Num(root, "hl_count") : (root.TryGetProperty("hl_seqs", out var hs) && hs.ValueKind == JsonValueKind.Array ? hs.GetArrayLength() : 0);
                snap.ScoreLogCount   = root.TryGetProperty("score_log", out var sl) && sl.ValueKind == JsonValueKind.Array ? sl.GetArrayLength() : 0;
                var war = root.TryGetProperty("war", out var w) && w.ValueKind == JsonValueKind.Object ? w : default;
                // A missing war object leaves a default element, for which WarNum returns 0, so
                // every war count reads zero.
                snap.WarTotal = WarNum(war, "total"); snap.WarWa = WarNum(war, "wa", "win_a"); snap.WarWb = WarNum(war, "wb", "win_b");
                snap.WarSa = WarNum(war, "sa"); snap.WarSb = WarNum(war, "sb");
                snap.WarText = $"共 {snap.WarTotal} 局 · {snap.TeamA} {snap.WarWa} : {snap.WarWb} {snap.TeamB}";
                snap.WarChamp = Text(war, "winner", "champ") ?? "";
                // 当前局 = 已比完的局数 + 1（没有显式字段时按 war.wa+war.wb+1 推算）
                int cg = Num(root, "game_no", "current_game", "round", "set_no");
                // With no explicit game number, the finished games plus one are used. For example,
                // wa 2 and wb 1 give game 4.
                if (cg <= 0) cg = (WarNum(war, "wa", "win_a") + WarNum(war, "wb", "win_b") + 1);
                // Guards against negative war counts, so the game number is never below 1.
                if (cg <= 0) cg = 1;
                snap.GameNo = cg.ToString();
                var pos = root.TryGetProperty("positions", out var pp) && pp.ValueKind == JsonValueKind.Object ? pp : default;
                // TL and BL come from the left court and TR and BR from the right. The aliases are
                // tried in order for each slot.
                snap.TL = Player(pos, "left_court_left_player", "left_court_l");
                snap.BL = Player(pos, "left_court_right_player", "left_court_r");
                snap.TR = Player(pos, "right_court_right_player", "right_court_r");
                snap.BR = Player(pos, "right_court_left_player", "right_court_l");
                // The server's side is the court half whose two players include the server id. An
                // unknown or empty id leaves the side empty.
                snap.ServerSide = InSide(snap.ServerId, snap.TL, snap.BL) ? "left"
                                : InSide(snap.ServerId, snap.TR, snap.BR) ? "right" : "";
            }
            catch { return null; }
            return snap;
        }

        /// <summary>判断响应根对象是否真有对局字段：避免把 {"ok":true,...} 空操作响应当成 matchup。</summary>
        private static bool LooksLikeMatchup(JsonElement e)
        {
            // Any one of these signals is enough: a non-empty id or mid, a non-blank status
            // string, either side's score, or a positions key.
            if (e.ValueKind != JsonValueKind.Object) return false;
            if (Str(e, "id", "mid") != "") return true;
            if (Text(e, "status") != null) return true;
            if (e.TryGetProperty("score_left", out _) || e.TryGetProperty("score_right", out _)) return true;
            if (e.TryGetProperty("positions", out _)) return true;
            return false;
        }

        /// <summary>
        /// Shortens text for log lines to n characters plus an ellipsis. Null or empty input gives
        /// an empty string.
        /// </summary>
        private static string Cut(string? s, int n = 300) => string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s[..n] + "…" : s);

        private static bool InSide(string? id, params PlayerInfo[] ps)
        {
            // An empty id never matches. Otherwise the id is compared for exact string equality
            // with each player's Id.
            if (string.IsNullOrEmpty(id)) return false;
            foreach (var p in ps) if (p.Id == id) return true;
            return false;
        }

        /// <summary>兼容别名：left_court_left_player / left_court_l 等 TL/BL/TR/BR。</summary>
        private static PlayerInfo Player(JsonElement pos, params string[] names)
        {
            // The first alias present as an object or a string decides the player. An alias
            // holding any other kind is skipped in favor of the next.
            foreach (var n in names)
            {
                if (pos.ValueKind == JsonValueKind.Object && pos.TryGetProperty(n, out var p))
                {
                    if (p.ValueKind == JsonValueKind.Object)
                    {
                        var id   = p.TryGetProperty("id", out var i)   ? ToStr(i)   : "";
                        var name = p.TryGetProperty("name", out var nm) ? ToStr(nm) : "";
                        var ava  = Str(p, "avatar_url", "avatar", "avatarUrl", "head_img", "photo");
                        return new PlayerInfo { Id = id, Name = string.IsNullOrWhiteSpace(name) ? "—" : name, AvatarUrl = ava };
                    }
                    if (p.ValueKind == JsonValueKind.String)
                    {
                        var v = p.GetString() ?? "";
                        return new PlayerInfo { Id = v, Name = string.IsNullOrWhiteSpace(v) ? "—" : v };
                    }
                }
            }
            return new PlayerInfo();
        }

        /// <summary>
        /// Maps status codes to display text: pending and coin read the same, and an unknown or
        /// null status shows a dash.
        /// </summary>
        internal static string StatusText(string? s) => s switch
        {
            "pending"    => "待开始",
            "coin"       => "待开始",
            "ongoing"    => "进行中",
            "paused"     => "暂停",
            "done"       => "已结束",
            "end_prompt" => "待确认",
            _            => "—",
        };

        private static string Str(JsonElement e, params string[] names)
        {
            if (e.ValueKind != JsonValueKind.Object) return "";
            // Returns the first alias whose value converts to non-empty text. Objects, arrays,
            // nulls and empty strings fall through to the next alias.
            foreach (var n in names) if (e.TryGetProperty(n, out var v)) { var s = ToStr(v); if (s != "") return s; }
            return "";
        }
        private static string Raw(JsonElement e, params string[] names)
        {
            if (e.ValueKind != JsonValueKind.Object) return "";
            // The first alias holding a string or a number returns its raw JSON, so a string keeps
            // its quotes. Other kinds are skipped.
            foreach (var n in names) if (e.TryGetProperty(n, out var v))
                { if (v.ValueKind is JsonValueKind.String or JsonValueKind.Number) return v.GetRawText(); }
            return "";
        }
        private static JsonElement Unwrap(JsonElement root)
        {
            // Descends at most two levels, checking matchup before data at each level. For
            // example, data wrapping matchup wrapping the game reaches the game, and anything
            // deeper stays wrapped.
            for (int i = 0; i < 2 && root.ValueKind == JsonValueKind.Object; i++)
            {
                if (root.TryGetProperty("matchup", out var m) && m.ValueKind == JsonValueKind.Object) { root = m; continue; }
                if (root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object) { root = d; continue; }
                break;
            }
            return root;
        }
        /// <summary>
        /// Numbers keep their raw text, so 3.0 stays 3.0. Null, objects and arrays give an empty
        /// string.
        /// </summary>
        private static string ToStr(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True   => "true",
            JsonValueKind.False  => "false",
            _                    => "",
        };
        /// <summary>
        /// True is accepted as a JSON true, a non-zero integer, or one of the strings 1, true, True
        /// or yes. Anything else, including a missing key, is false.
        /// </summary>
        private static bool Bool(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
            ((v.ValueKind == JsonValueKind.True) || (v.ValueKind == JsonValueKind.Number && v.GetInt32() != 0) ||
            (v.ValueKind == JsonValueKind.String && (v.GetString() is "1" or "true" or "True" or "yes")));
        /// <summary>
        /// Returns the first alias that holds an integer number or a string that parses as an
        /// integer. For example, "12" gives 12, while "12.5" falls through to the next alias, and 0
        /// when nothing matches.
        /// </summary>
        private static int Num(JsonElement e, params string[] names)
        {
            if (e.ValueKind != JsonValueKind.Object) return 0;
            foreach (var n in names)
                if (e.TryGetProperty(n, out var v))
                {
                    if (v.ValueKind == JsonValueKind.Number) return v.GetInt32();
                    if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var x)) return x;
                }
            return 0;
        }
        private static int WarNum(JsonElement e, params string[] names)
        {
            // Works like Num and also accepts a default element, which gives 0.
            if (e.ValueKind != JsonValueKind.Object) return 0;
            foreach (var n in names)
                if (e.TryGetProperty(n, out var v))
                {
                    if (v.ValueKind == JsonValueKind.Number) return v.GetInt32();
                    if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var x)) return x;
                }
            return 0;
        }
        private static string? Text(JsonElement e, params string[] names)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            // Only non-blank strings count, so whitespace-only text is treated as missing.
            foreach (var n in names) if (e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString())) return v.GetString();
            return null;
        }
        private static string? Team(JsonElement e, params string[] names)
        {
            // When the named field is missing, the name is taken from teams.red (team A) or
            // teams.blue (team B), either as a plain string or from its name field.
            var s = Text(e, names); if (!string.IsNullOrWhiteSpace(s)) return s;
            if (e.TryGetProperty("teams", out var t) && t.ValueKind == JsonValueKind.Object && t.TryGetProperty(names[0] == "team_b_name" ? "blue" : "red", out var r))
                return r.ValueKind == JsonValueKind.String ? r.GetString() : (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("name", out var rn) ? rn.GetString() : null);
            return null;
        }
        private static List<string> Names(JsonElement e, params string[] names)
        {
            var list = new List<string>();
            if (e.ValueKind != JsonValueKind.Object) return list;
            foreach (var n in names)
                if (e.TryGetProperty(n, out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var x in arr.EnumerateArray())
                    {
                        // Strings are taken as they are, and objects give player_name or else
                        // name. Objects with neither are skipped. The first alias that yields at
                        // least one name ends the search.
                        if (x.ValueKind == JsonValueKind.String) list.Add(x.GetString()!);
                        else if (x.TryGetProperty("player_name", out var pn)) list.Add(pn.GetString() ?? "");
                        else if (x.TryGetProperty("name", out var nm)) list.Add(nm.GetString() ?? "");
                    }
                    if (list.Count > 0) return list;
                }
            return list;
        }

        /// <summary>最近一次 GET 请求的错误摘要，供界面显示真实原因。</summary>
        public static string LastError { get; private set; } = "";
    }
}
