/*
 * Flags AudioPipeline tests with HasFlag; Both is the same value as SystemAndMicrophone.
 */
namespace JijianLuping.Core.Audio;

/// <summary>要录入的音频源。</summary>
[Flags]
internal enum AudioSources
{
    None = 0,
    System = 1,
    Microphone = 2,
    SystemAndMicrophone = System | Microphone,
    Both = SystemAndMicrophone
}
