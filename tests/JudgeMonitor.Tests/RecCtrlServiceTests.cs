/*
 * Checks RecCtrlService against a live rec_tasks table. The constructor points the shared config
 * at the test database. Insert seeds rows over plain SQL, and the single test reads them back
 * through the service, applies each kind of update, then checks the session columns with its own
 * query. The table is emptied first, so row ids and their order come only from this test's
 * inserts.
 */
using JudgeMonitor.Services;
using MySqlConnector;
using Xunit;

namespace JudgeMonitor.Tests;

/// rec_tasks in the MariaDB that .ci/run starts (database judgemonitor_test, user judge).
public sealed class RecCtrlServiceTests : IDisposable
{
    private readonly TestEnv _env = new();
    private readonly RecCtrlService _svc;

    public RecCtrlServiceTests()
    {
        _env.Cfg.RecCtrlHost = "127.0.0.1";
        _env.Cfg.RecCtrlUser = "judge";
        _env.Cfg.RecCtrlPassword = "judge";
        _env.Cfg.RecCtrlDb = "judgemonitor_test";
        _svc = new RecCtrlService(AppConfig.Current);
    }

    public void Dispose() => _env.Dispose();

    private async Task<MySqlConnection> Open()
    {
        // Opens a separate connection with the same host, user, password and database the
        // constructor writes into the config, so the rows written here are the rows the service
        // reads.
        var conn = new MySqlConnection("Server=127.0.0.1;Port=3306;User ID=judge;Password=judge;Database=judgemonitor_test;SslMode=Required");
        await conn.OpenAsync();
        return conn;
    }

    private async Task<int> Insert(MySqlConnection conn, string note, int court, string? online)
    {
        using var cmd = new MySqlCommand(
            "INSERT INTO rec_tasks (block, match_code, court, action, status, note, online, venue_id) VALUES ('live', @mc, @court, 'idle', 'ready', @note, @online, @venue)", conn);
        cmd.Parameters.AddWithValue("@mc", "M" + court);
        cmd.Parameters.AddWithValue("@court", court);
        cmd.Parameters.AddWithValue("@note", note);
        // A null online is stored as SQL NULL, which the test below expects the service to read
        // back as "off".
        cmd.Parameters.AddWithValue("@online", (object?)online ?? DBNull.Value);
        // Only court 1 gets venue 42; every other court stores NULL, which is expected to come
        // back as VenueId 0.
        cmd.Parameters.AddWithValue("@venue", court == 1 ? 42 : DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
        return (int)cmd.LastInsertedId;
    }

    [Fact]
    public async Task ReadUpdateAndSessionCmd()
    {
        await using var conn = await Open();
        await new MySqlCommand("DELETE FROM rec_tasks", conn).ExecuteNonQueryAsync();
        int a = await Insert(conn, "一号台", 1, "on");
        int b = await Insert(conn, "二号台", 2, null);

        var all = await _svc.ReadAllAsync();
        Assert.Equal(new[] { a, b }, all.Select(r => r.Id));
        Assert.Equal(("一号台", 1, 42, "on"), (all[0].Name, all[0].Court, all[0].VenueId, all[0].Online));
        Assert.Equal((0, "off"), (all[1].VenueId, all[1].Online));
        Assert.Null(await _svc.ReadByIdAsync(b + 1000));

        // The Note passed here is read back as Name, the same field the seeded note fills.
        await _svc.UpdateByIdAsync(b, new RecTask { MatchCode = "X9", Court = 5, Action = "record", Note = "改过" });
        var row = await _svc.ReadByIdAsync(b);
        Assert.Equal(("record", 5, "改过"), (row!.Action, row.Court, row.Name));

        await _svc.UpdateActionOnlyAsync(a, "stop");
        Assert.Equal("stop", (await _svc.ReadByIdAsync(a))!.Action);
        Assert.Equal("record", (await _svc.ReadByIdAsync(b))!.Action);

        // Called twice on purpose: the expected session_seq of 2 shows that each call adds one to
        // the counter on this row.
        await _svc.UpdateSessionCmdAsync(a, "rec_start");
        await _svc.UpdateSessionCmdAsync(a, "rec_start");
        using var q = new MySqlCommand("SELECT session_cmd, session_seq, issued_by FROM rec_tasks WHERE id=@id", conn);
        q.Parameters.AddWithValue("@id", a);
        using var r = await q.ExecuteReaderAsync();
        Assert.True(await r.ReadAsync());
        Assert.Equal(("rec_start", 2, "referee"), (r.GetString(0), r.GetInt32(1), r.GetString(2)));
    }
}
