/*
 * Lists the active WASAPI endpoints of one direction (render devices for system sound, capture
 * devices for microphones) as id and friendly name, for the device pickers.
 */
using NAudio.CoreAudioApi;

namespace JijianLuping.Core.Audio;

/// <summary>一个音频端点：Id 交给 <see cref="AudioPipeline"/>，Name 显示给用户。</summary>
internal sealed record AudioDeviceInfo(string Id, string Name);

internal static class AudioDevices
{
    public static IReadOnlyList<AudioDeviceInfo> List(Wasapi.DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        var list = new List<AudioDeviceInfo>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(
                     flow == Wasapi.DataFlow.Render ? DataFlow.Render : DataFlow.Capture, DeviceState.Active))
        {
            using (device) list.Add(new AudioDeviceInfo(device.ID, device.FriendlyName));
        }
        return list;
    }
}
