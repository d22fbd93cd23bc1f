using JijianLuping.Core.Audio;
using JijianLuping.Core.Interop;
using Windows.Graphics.Capture;

namespace JijianLuping.Core.Recording;

/// <summary>一次录制请求的全部输入；来自 CLI 参数，也可由未来的 GUI 直接构造。</summary>
/// <param name="Audio">要混入的音频；默认“双路”</param>
/// <param name="Bitrate">null 时按“面积×帧率×0.12”估算（常见屏幕的观感甜点）</param>
/// <param name="Duration">null 表示直到 Ctrl+C / 调用 Stop()</param>
internal sealed record RecordingOptions(GraphicsCaptureItem Item,
                                        string OutputPath,
                                        AudioSources Audio = AudioSources.SystemAndMicrophone,
                                        uint Fps = 30,
                                        uint? Bitrate = null,
                                        bool CaptureCursor = true,
                                        TimeSpan? Duration = null,
                                        CaptureRegion? Region = null,
                                        string? SystemDeviceId = null,
                                        string? MicrophoneDeviceId = null);
