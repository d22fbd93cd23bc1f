namespace JijianLuping.Core.Services;

/// <summary>公告及其弹出策略的只读快照。</summary>
internal sealed record AppNotice(
    long Id, int Version, string Title, string Body, string? Positive,
    string? PositiveAction, string? PositiveUrl, string? Negative, int MaxShows, int CooldownHours);
