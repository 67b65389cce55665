/*
 * Fetches the list of live camera feeds from the configured video server and turns the JSON reply
 * into FeedItem objects. LoadFeedsAsync builds the URL, and GetAsync fetches the body. A nested
 * loop then walks each court and its records, reading fields with GetString and GetInt, which
 * return defaults instead of throwing on missing or mistyped values. Every failure path, including
 * a network error, a non-success status, no literal "ok": true, or malformed JSON, gives the
 * caller an empty list rather than an exception.
 */
using System.Net.Http;
using System.Text.Json;

namespace JudgeMonitor.Services;

public sealed class FeedItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string M3u8 { get; set; } = "";
    public int Court { get; set; }
    public int Cam { get; set; }
    public bool Online { get; set; }
    public string LocalKey { get; set; } = "";
}

public sealed class LiveStreamService
{
    /// <summary>
    /// One client is shared by all calls, and the 3-second timeout limits how long a feed refresh
    /// can wait.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(3) };

    public static async Task<List<FeedItem>> LoadFeedsAsync(CancellationToken ct = default)
    {
        // TrimEnd keeps a base URL that ends in "/" from producing a double slash before "api".
        var url = AppConfig.Current.VideoBaseUrl.TrimEnd('/') + "/api/video/live_streams";
        var json = await GetAsync(url, ct);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<FeedItem>();
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only a JSON true passes this check; a numeric 1 or the string "true" is treated as a
            // failed reply.
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                return new List<FeedItem>();
            }

            var results = new List<FeedItem>();
            if (!doc.RootElement.TryGetProperty("courts", out var courts))
            {
                return results;
            }

            // EnumerateArray throws if "courts" or "records" is not an array, and the catch below
            // then discards every record gathered so far.
            foreach (var court in courts.EnumerateArray())
            {
                if (!court.TryGetProperty("records", out var records))
                {
                    continue;
                }

                foreach (var record in records.EnumerateArray())
                {
                    var m3u8 = GetString(record, "m3u8");
                    if (string.IsNullOrWhiteSpace(m3u8)) continue;
                    // A record without an id gets a fresh GUID, so its Id changes on every load.
                    // The cam field is used as the title only when it is a string. Online is
                    // always true here, and LocalKey stays empty.
                    results.Add(new FeedItem
                    {
                        Id = GetString(record, "id") ?? Guid.NewGuid().ToString("N"),
                        Title = GetString(record, "title") ?? GetString(record, "cam") ?? "机位",
                        M3u8 = m3u8,
                        Court = GetInt(record, "court"),
                        Cam = GetInt(record, "cam"),
                        Online = true
                    });
                }
            }

            return results;
        }
        catch
        {
            return new List<FeedItem>();
        }
    }

    private static async Task<string> GetAsync(string url, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead lets the status be checked before the body is read.
            using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the property is missing or not a string, which lets callers chain
    /// fallbacks with ??.
    /// </summary>
    private static string GetString(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    /// <summary>
    /// Returns 0 when the property is missing or not a number; GetInt32 still throws on a
    /// fractional or out-of-range number, and the caller's catch handles that.
    /// </summary>
    private static int GetInt(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
    }
}
