/*
 * Plain settable shapes for venue, match, area, group and match-code lookup results. Every string
 * and list member starts as "" or an empty list, so none of them start null. AreaNode nests itself
 * through Items to form the province, city and district tree.
 */
namespace JudgeMonitor.Services;

/// 场馆（搜索 / 区域查询 / reconline）。
public sealed class VenueOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string District { get; set; } = "";
}

/// 比赛（比赛号 + 名称）。
public sealed class MatchOption
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// 省 / 市 / 区 树节点。
public sealed class AreaNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<AreaNode> Items { get; set; } = new();
}

/// 场馆下的社群。
public sealed class GroupOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
}

/// 比赛号解析结果（比赛 + 场地）。
public sealed class MatchDetail
{
    public bool Ok { get; set; }
    public string Msg { get; set; } = "";
    public string Name { get; set; } = "";
    public string VenueName { get; set; } = "";
    public string Court { get; set; } = "";
    public List<string> Courts { get; set; } = new();
}
