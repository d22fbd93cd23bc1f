namespace JijianLuping.Core.Recording;

/// <param name="Audio">人读摘要，如 "系统声音 + 麦克风"</param>
/// <param name="Notice">运行期降级提示（如某个音频源中途失效）；空串表示无</param>
internal sealed record RecordingResult(string Path,
                                       TimeSpan Duration,
                                       TimeSpan AudioDuration,
                                       long Frames,
                                       long DroppedFrames,
                                       int Width,
                                       int Height,
                                       string Audio,
                                       string Notice);
