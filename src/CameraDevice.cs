namespace JudgeMonitor.Services;

/// 本机摄像头（DirectShow 列表中的序号即 Open 的 index）。
public sealed record CameraDevice(int Index, string Name);
