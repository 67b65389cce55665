namespace JudgeMonitor.Services;

/// 한 채널 콘텐츠(라벨·최신 파일명·갱신 시각).
public sealed record LiveChannelItem(string Key, string Label, string LatestFile, DateTime UpdatedAt);

/// 녹화 채널 선택 칩 상태.
public sealed record RecChannelState(string Tag, string Dev, bool Actual);
