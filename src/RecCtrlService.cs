/*
 * Reads and updates rows of the rec_tasks table, opening a new MySQL connection for every call.
 * Connection settings come from AppConfig on port 3306. Writes replace a row's editable fields,
 * change only its action, or post a session command with a bumped sequence number. Both reads map
 * the same nine columns into RecTaskRow. RecTask is the shape written and RecTaskRow the shape
 * read. Database exceptions propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySqlConnector;

namespace JudgeMonitor.Services
{
    /// <summary>裁判端直连 MySQL rec_tasks 表</summary>
    public sealed class RecCtrlService
    {
        private readonly AppConfig _cfg;

        public RecCtrlService(AppConfig cfg)
        {
            _cfg = cfg;
        }

        /// <summary>
        /// Rebuilt on every access, so edits to the config object apply on the next call; connects
        /// time out after 8 seconds and commands after 10.
        /// </summary>
        private string ConnStr => new MySqlConnectionStringBuilder
        {
            Server = _cfg.RecCtrlHost,
            UserID = _cfg.RecCtrlUser,
            Password = _cfg.RecCtrlPassword,
            Database = _cfg.RecCtrlDb,
            Port = 3306,
            SslMode = MySqlSslMode.Required,
            ConnectionTimeout = 8,
            DefaultCommandTimeout = 10
        }.ConnectionString;

        // ===== 写 =====

        /// <summary>按 id 一次性改全量字段</summary>
        public async Task UpdateByIdAsync(int id, RecTask t)
        {
            using var conn = new MySqlConnection(ConnStr);
            await conn.OpenAsync();
            // An unknown id updates no rows and raises no error, since the affected-row count is
            // not checked.
            using var cmd = new MySqlCommand(@"
UPDATE rec_tasks SET
  match_code  = @mc,
  court       = @court,
  action      = @action,
  upload_to   = @uto,
  upload_type = @utype,
  issued_by   = @by,
  note        = @note,
  updated_at  = NOW()
WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@mc", t.MatchCode);
            cmd.Parameters.AddWithValue("@court", t.Court);
            cmd.Parameters.AddWithValue("@action", t.Action);
            cmd.Parameters.AddWithValue("@uto", t.UploadTo);
            cmd.Parameters.AddWithValue("@utype", t.UploadType);
            // Null IssuedBy or Note is stored as SQL NULL; the null-forgiving operator only
            // silences the compiler.
            cmd.Parameters.AddWithValue("@by", (object)t.IssuedBy! ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@note", (object)t.Note! ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>只改 action</summary>
        public async Task UpdateActionOnlyAsync(int id, string action)
        {
            using var conn = new MySqlConnection(ConnStr);
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(
                "UPDATE rec_tasks SET action=@action, updated_at=NOW() WHERE id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@action", action);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>写 session 指令下发，session_seq 递增防重复执行</summary>
        public async Task UpdateSessionCmdAsync(int id, string cmd)
        {
            using var conn = new MySqlConnection(ConnStr);
            await conn.OpenAsync();
            // session_seq rises in the same statement, so a reader comparing sequence numbers sees
            // a new command even when the text repeats; issued_by is always set to 'referee'.
            using var dbCmd = new MySqlCommand(@"
UPDATE rec_tasks SET
  session_cmd = @cmd,
  session_seq = session_seq + 1,
  issued_by   = 'referee',
  updated_at  = NOW()
WHERE id = @id", conn);
            dbCmd.Parameters.AddWithValue("@id", id);
            dbCmd.Parameters.AddWithValue("@cmd", cmd);
            await dbCmd.ExecuteNonQueryAsync();
        }

        // ===== 读 =====

        public async Task<List<RecTaskRow>> ReadAllAsync()
        {
            var list = new List<RecTaskRow>();
            using var conn = new MySqlConnection(ConnStr);
            await conn.OpenAsync();
            // IFNULL turns a null note into '' and a null venue_id into 0, phone_heartbeat and
            // online are checked with IsDBNull, and block, action, status and court are read with
            // no null check.
            using var cmd = new MySqlCommand(@"
SELECT id, block, IFNULL(note,''), action, status, phone_heartbeat, online, IFNULL(venue_id,0), court
FROM rec_tasks ORDER BY id", conn);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Name is filled from the note column.
                list.Add(new RecTaskRow
                {
                    Id = r.GetInt32(0),
                    Block = r.GetString(1),
                    Name = r.GetString(2),
                    Action = r.GetString(3),
                    Status = r.GetString(4),
                    PhoneHeartbeat = r.IsDBNull(5) ? null : r.GetString(5),
                    Online = r.IsDBNull(6) ? "off" : r.GetString(6),
                    VenueId = r.GetInt32(7),
                    Court = r.GetInt32(8)
                });
            }
            return list;
        }

        public async Task<RecTaskRow?> ReadByIdAsync(int id)
        {
            using var conn = new MySqlConnection(ConnStr);
            await conn.OpenAsync();
            using var cmd = new MySqlCommand(@"
SELECT id, block, IFNULL(note,''), action, status, phone_heartbeat, online, IFNULL(venue_id,0), court
FROM rec_tasks WHERE id=@id LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var r = await cmd.ExecuteReaderAsync();
            // No matching row returns null rather than throwing.
            if (!await r.ReadAsync()) return null;
            return new RecTaskRow
            {
                Id = r.GetInt32(0),
                Block = r.GetString(1),
                Name = r.GetString(2),
                Action = r.GetString(3),
                Status = r.GetString(4),
                PhoneHeartbeat = r.IsDBNull(5) ? null : r.GetString(5),
                Online = r.IsDBNull(6) ? "off" : r.GetString(6),
                VenueId = r.GetInt32(7),
                Court = r.GetInt32(8)
            };
        }
    }

    /// <summary>单条任务（写库对象，裁判端组装）</summary>
    public sealed class RecTask
    {
        public string MatchCode { get; set; } = "";
        public int Court { get; set; }
        public string Block { get; set; } = "live";
        /// <summary>
        /// A new task defaults to action idle, upload target cos and both video and image types.
        /// </summary>
        public string Action { get; set; } = "idle";
        public string UploadTo { get; set; } = "cos";
        public string UploadType { get; set; } = "video,image";
        public string? IssuedBy { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>表行（读库对象）</summary>
    public sealed class RecTaskRow
    {
        public int Id { get; set; }
        public string Block { get; set; } = "";
        public string Name { get; set; } = "";
        public string Action { get; set; } = "";
        public string Status { get; set; } = "";
        // 以下字段读库时带入
        public string? PhoneHeartbeat { get; set; }
        /// <summary>
        /// Defaults to "off", the same value the readers use for a null online column.
        /// </summary>
        public string Online { get; set; } = "off";
        public int VenueId { get; set; }
        public int Court { get; set; }
    }
}
