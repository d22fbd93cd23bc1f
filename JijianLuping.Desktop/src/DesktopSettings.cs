/*
 * Keeps recording preferences as an immutable record, stored as JSON in a per-user data directory.
 * Load always returns usable settings with clamped choices, and Save replaces the file whole via a
 * temporary copy.
 */
using System.IO;
using System.Text.Json;

namespace JijianLuping.Desktop;

internal sealed record DesktopSettings
{
    public string Folder { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "极简录屏");
    public int Audio { get; init; }
    public string? SystemDeviceId { get; init; }
    public string? MicrophoneDeviceId { get; init; }
    public int Fps { get; init; } = 1;
    public int Quality { get; init; } = 1;
    public int Countdown { get; init; } = 1;
    public bool Cursor { get; init; } = true;
    public bool Analytics { get; init; }

    /// <summary>
    /// When set, it redirects every path below, since each one is recomputed on access.
    /// </summary>
    internal static string? DataDirectoryOverride { get; set; }
    public static string DataDirectory => DataDirectoryOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JijianLuping");
    public static string Marker => Path.Combine(DataDirectory, "recording-in-flight.json");
    private static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    public static DesktopSettings Load()
    {
        try
        {
            // A JSON null gives defaults, and properties absent from the file keep their
            // initializer values.
            var settings = JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(SettingsPath)) ?? new();
            if (string.IsNullOrWhiteSpace(settings.Folder)) settings = settings with { Folder = new DesktopSettings().Folder };
            // Out-of-range stored values are pinned, so Audio 7 becomes 3 and Fps -1 becomes 0.
            return settings with
            {
                Audio = Math.Clamp(settings.Audio, 0, 3), Fps = Math.Clamp(settings.Fps, 0, 1),
                Quality = Math.Clamp(settings.Quality, 0, 2), Countdown = Math.Clamp(settings.Countdown, 0, 2),
            };
        }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        // The settings are written to a uniquely named file and then moved over the old one, so
        // the file is never left half written.
        var temp = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, SettingsPath, true);
    }
}
