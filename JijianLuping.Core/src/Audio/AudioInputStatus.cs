namespace JijianLuping.Core.Audio;

/// <summary>一路音频源的实时状态快照。</summary>
/// <param name="Peak">最近的线性峰值，0～1</param>
/// <param name="Problem">无问题时为 null</param>
internal sealed record AudioInputStatus(string Label, bool Requested, float Peak, string Text, string? Problem, string DeviceName);
