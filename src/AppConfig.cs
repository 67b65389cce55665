/*
 * Plain settings of the referee desk, saved as indented JSON with default property names. Load
 * reads the file given to the start (or the default one under LocalApplicationData) into Current;
 * a missing file gives the defaults and is written once. The practice match file lies beside it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JudgeMonitor.Services;

/// <summary>
/// One shared instance lives in Current. Program reads that same object at start, and the resolve
/// command changes MatchCode and Court on it and then calls Save, so the running services and the
/// saved file stay in step.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// Used only by Save. No naming policy is set, so the JSON keys are the C# property names. Load
    /// deserializes with default options, which match those names case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private const string DefaultRoot = @"D:\裁判录像";

    /// <summary>
    /// _path is static and shared. Load may replace it, and Save and TestMatchPath read its value
    /// at each call, so a path given to Load also moves the test match file to that folder.
    /// </summary>
    private static string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "裁判监控", "config.json");

    public static AppConfig Current { get; private set; } = new();

    /// <summary>本地测试比赛文件：与配置文件同目录。</summary>
    public static string TestMatchPath => Path.Combine(Path.GetDirectoryName(_path) ?? "", "test_match.json");

    // 裁判端接口
    public bool IsTestMatch { get; set; }
    public string RefereeBaseUrl { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string ReconlineBaseUrl { get; set; } = "";
    public string VideoBaseUrl { get; set; } = "";
    public string Token { get; set; } = "";
    public string MemberNo { get; set; } = "";
    public string MatchCode { get; set; } = "";
    public string Court { get; set; } = "1";

    // 云端：中继 / 上传 / 状态 / 日志
    public string RecUploadBase { get; set; } = "";
    public string SysStat124Base { get; set; } = "";
    public string RecToken { get; set; } = "";
    public bool NetfrontUpload { get; set; }
    public string LogEndpoint { get; set; } = "";
    public string LogToken { get; set; } = "";

    // 局域网收片
    public string RecvName { get; set; } = "裁判端";
    public int LiverecPort { get; set; } = 8080;
    public string BeaconAddress { get; set; } = "255.255.255.255";
    public string CamAspect { get; set; } = "";
    public string RecvRoot { get; set; } = "";
    public string SidelineRoot { get; set; } = "";

    /// <summary>
    /// JsonIgnore keeps the derived roots out of the saved file; they are recomputed on every read.
    /// With RecvRoot and SidelineRoot both blank, both give DefaultRoot; with RecvRoot "E:\rec" and
    /// SidelineRoot blank, both give "E:\rec".
    /// </summary>
    [JsonIgnore]
    public string RecvRootEffective => string.IsNullOrWhiteSpace(RecvRoot) ? DefaultRoot : RecvRoot;

    [JsonIgnore]
    public string SidelineRootEffective => string.IsNullOrWhiteSpace(SidelineRoot) ? RecvRootEffective : SidelineRoot;

    // rec_tasks 库
    public string RecCtrlHost { get; set; } = "";
    public string RecCtrlUser { get; set; } = "";
    public string RecCtrlPassword { get; set; } = "";
    public string RecCtrlDb { get; set; } = "";

    /// <summary>读入配置并设为 Current（path 为空用默认位置）；文件不存在时用默认值并写出一次。</summary>
    public static AppConfig Load(string? path)
    {
        // A relative path is made absolute against the working directory at this moment, so later
        // Saves don't follow a changed working directory.
        if (!string.IsNullOrWhiteSpace(path)) _path = Path.GetFullPath(path);
        AppConfig? cfg = null;
        bool exists = File.Exists(_path);
        // Any read or parse failure is swallowed here and leaves cfg null, so Current falls back
        // to the defaults. Because the file exists, it is not overwritten afterwards. A file
        // holding the JSON literal null also gives the defaults.
        try { if (exists) cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path)); }
        catch { }
        Current = cfg ?? new AppConfig();
        // Only a missing file is written. A failing write is ignored, and the defaults stay in
        // memory.
        if (!exists) { try { Current.Save(); } catch { } }
        return Current;
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(_path);
        // Creates the folder on the first save. A root path has no directory name, which skips
        // this step.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Replaces the whole file with every non-ignored property of this instance.
        File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));
    }
}
