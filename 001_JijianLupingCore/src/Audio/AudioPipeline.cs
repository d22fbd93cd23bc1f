namespace JijianLuping.Core.Audio;

// SKELETON: to be written (issue 3).
internal sealed class AudioPipeline : IDisposable
{
    public AudioPipeline(RecordingClock clock, AudioSources sources, string? systemDeviceId, string? microphoneDeviceId) { }
    public bool HasAnySource => throw new NotImplementedException();
    public IReadOnlyList<AudioInputStatus> Status => throw new NotImplementedException();
    public string Warnings => throw new NotImplementedException();
    public void Start(TextWriter log) => throw new NotImplementedException();
    public byte[]? TryNextChunk(out TimeSpan pts) => throw new NotImplementedException();
    public byte[]? DrainChunk(TimeSpan limit, out TimeSpan pts) => throw new NotImplementedException();
    public string Describe() => throw new NotImplementedException();
    public void Dispose() { }
}
