/*
 * Endpoint direction; AudioDevices.List maps it onto NAudio's own DataFlow enum.
 */
namespace JijianLuping.Core.Audio.Wasapi;

/// <summary>音频端点的方向：播放（系统声音）或采集（麦克风）。</summary>
internal enum DataFlow
{
    Render,
    Capture
}
