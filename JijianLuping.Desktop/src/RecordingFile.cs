/*
 * Carries one recording's path, name, creation time and size as strings.
 */
namespace JijianLuping.Desktop;

internal sealed record RecordingFile(string Path, string Name, string Created, string Size);
