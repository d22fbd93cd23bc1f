namespace JijianLuping.Core.Audio;

// SKELETON: to be written (issue 3).
internal sealed record AudioDeviceInfo(string Id, string Name);

internal static class AudioDevices
{
    public static IReadOnlyList<AudioDeviceInfo> List(Wasapi.DataFlow flow) => throw new NotImplementedException();
}
