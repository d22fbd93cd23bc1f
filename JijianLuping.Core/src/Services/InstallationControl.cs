/*
 * Immutable records hold the server's answers about this installation and about updates, and
 * ServiceCache keeps the latest of each with their check times and registration details.
 */
namespace JijianLuping.Core.Services;

internal sealed record InstallationControl
{
    /// <summary>
    /// Because these are required, System.Text.Json deserialization fails when either is absent,
    /// while the other properties fall back to their initializers, such as Level "NEW".
    /// </summary>
    public required bool KnownInstallation { get; init; }
    public required bool Banned { get; init; }
    public string BanReason { get; init; } = "";
    public string Level { get; init; } = "NEW";
    public bool GroupAccess { get; init; }
    public string GroupEntryUrl { get; init; } = "";
    public AppNotice Notice { get; init; }
}

internal sealed record UpdatePolicy
{
    public required bool Enabled { get; init; }
    public required string PackageName { get; init; }
    public required long LatestVersionCode { get; init; }
    public string LatestVersionName { get; init; } = "";
    public long MinSupportedVersionCode { get; init; }
    public bool ForceUpdate { get; init; }
    public string UpdateTitle { get; init; } = "发现新版本";
    public string UpdateMessage { get; init; } = "";
    public string[] ReleaseNotes { get; init; } = [];
    public string FallbackUrl { get; init; } = "";
    /// <summary>
    /// All three conditions must hold; with Enabled, a matching package name and LatestVersionCode
    /// 5 this is true, but code 4 gives false.
    /// </summary>
    public bool Available => Enabled && PackageName == "com.milemex.jjlp.win" &&
                             LatestVersionCode > 4L;
    /// <summary>
    /// Never true unless Available, so MinSupportedVersionCode 5 with LatestVersionCode 3 stays
    /// false.
    /// </summary>
    public bool Required => Available &&
                            (ForceUpdate || MinSupportedVersionCode > 4L);
}

internal sealed record PublishedRelease(long VersionCode, string Status, string DownloadUrl);

/// <summary>
/// Unlike the init-only records, these properties are settable, so each cached part can be replaced
/// on its own.
/// </summary>
internal sealed record ServiceCache
{
    public InstallationControl Control { get; set; }
    public UpdatePolicy Update { get; set; }
    public string DownloadUrl { get; set; }
    public DateTimeOffset? ControlCheckedAt { get; set; }
    public DateTimeOffset? UpdateCheckedAt { get; set; }
    public DateTimeOffset? RegisteredAt { get; set; }
    public string RegisteredVersion { get; set; }
}

internal sealed record NoticeReceipt(int Count, DateTimeOffset LastShown, bool Dismissed);
