/*
 * Keeps one installation's service state in step with the backend and stores it for offline use. A
 * background loop sends a heartbeat every 30 seconds and re-checks control and update policy on
 * every tenth tick. RefreshAsync runs one check at a time through a single semaphore and saves the
 * combined ServiceCache to services.json under the context's cross-process lock. The cached
 * policies then drive StartBlockReason, the status texts and which URL DownloadUpdateAsync may
 * fetch. StopAsync waits for the loop, for any refresh still running and for analytics to
 * complete, none of which Dispose does.
 */
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using JijianLuping.Core.Analytics;

namespace JijianLuping.Core.Services;

internal sealed class AppServices : IDisposable
{
    /// <summary>
    /// A gate with one slot that makes refreshes run one at a time; Busy reads true while a refresh
    /// holds it.
    /// </summary>
    readonly SemaphoreSlim _refresh = new(1, 1);
    /// <summary>
    /// StopAsync and Dispose cancel it, and its token ends the loop, HTTP calls, semaphore waits
    /// and downloads.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Assigned once through ??= in StartBackground, so repeated calls never start a second loop.
    /// </summary>
    Task? _background;

    public ClientContext Context { get; }
    public AnalyticsStore Analytics { get; }
    public ServiceCache State { get; }
    public bool Busy => _refresh.CurrentCount == 0;
    public event Action? Changed;
    /// <summary>
    /// A ban takes precedence over a required update, and null means recording may start; both come
    /// from the cached policy, so they still apply offline after a restart.
    /// </summary>
    public string? StartBlockReason => State.Control?.Banned == true
        ? "当前安装已停用：" + (string.IsNullOrWhiteSpace(State.Control.BanReason) ? "请联系支持人员并提供安装编号。" : State.Control.BanReason)
        : State.Update?.Required == true ? "需要更新到 " + State.Update.LatestVersionName + " 后继续录制，请打开“版本与服务”。" : null;
    /// <summary>
    /// A missing policy or an unrecognised level code falls through to the default label.
    /// </summary>
    public string LevelLabel => State.Control?.Level switch
    {
        "CASUAL" => "普通用户",
        "ACTIVE" => "活跃用户",
        "LOYAL" => "长期用户",
        "CORE" => "核心用户",
        "RISK" => "待核验用户",
        _ => "新用户"
    };
    public string ControlStatus { get; private set; } = "等待检查";
    public string UpdateStatus { get; private set; } = "等待检查";

    public AppServices(ClientContext context)
    {
        Context = context;
        Analytics = new AnalyticsStore(context);
        // Read returns default on IO, JSON and access errors, so a missing or corrupt file starts
        // with empty state.
        State = context.Read<ServiceCache>("services.json") ?? new();
    }

    public void StartBackground()
    {
        _background ??= BackgroundAsync();
    }

    async Task BackgroundAsync()
    {
        try
        {
            // The first check runs at once; cancellation thrown anywhere in the loop ends it
            // quietly through the catch below.
            await RefreshAsync().ConfigureAwait(false);
            int ticks = 0;
            while (!_lifetime.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token).ConfigureAwait(false);
                Analytics.Track("session_heartbeat", "engagement");
                await Analytics.FlushAsync().ConfigureAwait(false);
                // At 30 seconds per tick, every tenth tick re-checks the backend, about every 5
                // minutes, unless a check succeeded within the last 60 seconds.
                if (++ticks % 10 == 0)
                {
                    await RefreshAsync().ConfigureAwait(false);
                }
                // Fires on every tick even without a refresh, so listeners can redraw the status.
                Changed?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task RefreshAsync(bool force = false)
    {
        // Waiting on the lifetime token means a refresh queued behind another throws
        // OperationCanceledException once the services stop.
        await _refresh.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            // The network is skipped only when both checks succeeded less than 60 seconds ago; the
            // timestamps are set only on success, so a failed check is retried on the next call,
            // and force bypasses this.
            if (!force &&
                State.ControlCheckedAt is { } controlCheckedAt &&
                State.UpdateCheckedAt is { } updateCheckedAt &&
                DateTimeOffset.UtcNow - controlCheckedAt < TimeSpan.FromSeconds(60) &&
                DateTimeOffset.UtcNow - updateCheckedAt < TimeSpan.FromSeconds(60))
            {
                return;
            }
            // Both checks write separate State fields and catch their own network, JSON and
            // cancellation errors, so the save below still runs with whatever state was kept.
            await Task.WhenAll(RefreshControlAsync(), RefreshUpdateAsync()).ConfigureAwait(false);
            try
            {
                // Locked throws IOException when the mutex is busy for 2 seconds, which lands in
                // the catch below.
                Context.Locked(() =>
                {
                    Context.Write("services.json", State);
                    return true;
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The failure is only appended to the status text; the in-memory state stays in
                // use.
                ControlStatus += "；无法保存离线状态";
            }
            Changed?.Invoke();
        }
        finally
        {
            _refresh.Release();
        }
    }

    async Task RefreshControlAsync()
    {
        try
        {
            // Registers again when it never succeeded, is more than a day old, or was done by a
            // different app version.
            if (State.RegisteredAt is not { } registeredAt ||
                (DateTimeOffset.UtcNow - registeredAt) > TimeSpan.FromDays(1) ||
                State.RegisteredVersion != ThisAssembly.Version)
            {
                try
                {
                    // Sends the installation without device metrics, as a batch with empty
                    // sessions and events.
                    JsonObject registration = Context.Installation(metrics: false);
                    using HttpResponseMessage response = await Context.Http.PostAsJsonAsync("analytics/batches", new
                    {
                        installation = registration,
                        sessions = Array.Empty<object>(),
                        events = Array.Empty<object>()
                    }, ClientContext.Json, _lifetime.Token).ConfigureAwait(false);
                    // A failed status throws into the empty catch, so RegisteredAt stays unchanged
                    // for a retry while the control check below still runs.
                    response.EnsureSuccessStatusCode();
                    State.RegisteredAt = DateTimeOffset.UtcNow;
                    State.RegisteredVersion = ThisAssembly.Version;
                }
                catch (HttpRequestException)
                {
                }
            }
            // A null body becomes JsonException so it takes the same offline branch as network
            // failures.
            InstallationControl policy = await Context.Http.GetFromJsonAsync<InstallationControl>(
                $"installations/{Context.InstallationId}/control",
                ClientContext.Json,
                _lifetime.Token).ConfigureAwait(false) ?? throw new JsonException("Empty control");
            State.Control = policy;
            State.ControlCheckedAt = DateTimeOffset.UtcNow;
            ControlStatus = policy.KnownInstallation ? "已连接" : "安装登记待确认";
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException)
        {
            // The text depends on whether an earlier policy exists; any cached policy stays in
            // force.
            ControlStatus = State.Control == null ? "暂时离线，可继续本地录制" : "连接失败，保留上次使用状态";
        }
    }

    async Task RefreshUpdateAsync()
    {
        try
        {
            UpdatePolicy policy = await Context.Http.GetFromJsonAsync<UpdatePolicy>(
                "app-update/ldyconfig",
                ClientContext.Json,
                _lifetime.Token).ConfigureAwait(false) ?? throw new JsonException("Empty update policy");
            // Rejects a policy for another package, negative codes, or an enabled policy whose
            // latest code is below the minimum; for example, latest 3 with minimum 5 while enabled
            // fails, and the previous cached policy is kept.
            if (policy.PackageName != ClientContext.Package ||
                policy.LatestVersionCode < 0 ||
                policy.MinSupportedVersionCode < 0 ||
                policy.Enabled && policy.LatestVersionCode < policy.MinSupportedVersionCode)
            {
                throw new JsonException("Invalid update policy");
            }
            // The fallback URL is used unless the published release has the same version code,
            // PUBLISHED status and a URL that passes SafeUrl.
            string? download = policy.FallbackUrl;
            if (policy.Available)
            {
                using HttpResponseMessage response = await Context.Http.GetAsync("releases/latest", _lifetime.Token).ConfigureAwait(false);
                // A 204 or error status is not a failure here; it simply keeps the fallback.
                if (response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NoContent)
                {
                    PublishedRelease? release = await response.Content.ReadFromJsonAsync<PublishedRelease>(ClientContext.Json, _lifetime.Token).ConfigureAwait(false);
                    if (release?.VersionCode == policy.LatestVersionCode &&
                        release.Status == "PUBLISHED" &&
                        ClientContext.SafeUrl(release.DownloadUrl) != null)
                    {
                        download = release.DownloadUrl;
                    }
                }
            }
            State.Update = policy;
            // Stored only if it passes SafeUrl, otherwise null, which later makes
            // DownloadUpdateAsync refuse.
            State.DownloadUrl = ClientContext.SafeUrl(download)?.AbsoluteUri;
            State.UpdateCheckedAt = DateTimeOffset.UtcNow;
            UpdateStatus = policy.Available ? "发现 " + policy.LatestVersionName : "当前没有可用更新";
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException)
        {
            UpdateStatus = "检查失败，保留上次版本信息，可稍后重试";
        }
    }

    /// <summary>
    /// The key includes the version, so a new version of a notice starts with fresh counts.
    /// </summary>
    static string NoticeKey(AppNotice notice) => $"{notice.Id}:{notice.Version}";

    /// <summary>
    /// For example, with MaxShows 3, Count 2, cooldown 24 hours and the last show 30 hours ago,
    /// this returns true; MaxShows of 0 or less means no limit, and a negative cooldown counts as
    /// none.
    /// </summary>
    public bool ShouldShowNotice(AppNotice notice)
    {
        // Read without the lock; a missing or corrupt file counts as nothing shown yet.
        var receipts = Context.Read<Dictionary<string, NoticeReceipt>>("notices.json") ?? new();
        if (!receipts.TryGetValue(NoticeKey(notice), out NoticeReceipt? receipt))
        {
            return true;
        }
        return !receipt.Dismissed &&
            (notice.MaxShows <= 0 || receipt.Count < notice.MaxShows) &&
            DateTimeOffset.UtcNow - receipt.LastShown >= TimeSpan.FromHours(Math.Max(0, notice.CooldownHours));
    }

    public void NoticeShown(AppNotice notice, bool dismiss = false)
    {
        Context.Locked(() =>
        {
            var receipts = Context.Read<Dictionary<string, NoticeReceipt>>("notices.json") ?? new();
            receipts.TryGetValue(NoticeKey(notice), out NoticeReceipt? old);
            // Dismissing stamps the time and sets the flag without adding to Count; a later call
            // without dismiss replaces the record and clears the flag.
            receipts[NoticeKey(notice)] = new((old?.Count ?? 0) + (dismiss ? 0 : 1), DateTimeOffset.UtcNow, dismiss);
            // Only the 100 most recently shown receipts survive, and a dropped notice counts as
            // never shown.
            Context.Write("notices.json", receipts.OrderByDescending(p => p.Value.LastShown).Take(100).ToDictionary(p => p.Key, p => p.Value));
            return true;
        });
    }

    public async Task<string> DownloadUpdateAsync(string destination, IProgress<long>? progress, CancellationToken token)
    {
        // Checks the cached policy and URL again, since the stored URL may be null.
        Uri? uri = State.Update?.Available == true ? ClientContext.SafeUrl(State.DownloadUrl) : null;
        if (uri == null)
        {
            throw new InvalidOperationException("此版本尚未配置可用的 HTTPS 下载地址，请稍后检查。");
        }
        // The final File.Move does not overwrite either, so this fails early with a clear message.
        if (File.Exists(destination))
        {
            throw new IOException("目标文件已存在，请另选文件名。");
        }
        // One linked token covers the caller, the service lifetime and a 15-minute cap on the
        // whole download.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        limit.CancelAfter(TimeSpan.FromMinutes(15));
        // A unique name beside the destination keeps the final move on the same volume, and the
        // destination name never holds a partial file.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using HttpResponseMessage response = await Context.Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // An HTML or JSON body is a web page, not a package.
            if (response.Content.Headers.ContentType?.MediaType is "text/html" or "application/json")
            {
                throw new IOException("下载地址返回了网页，请使用“打开更新页面”或联系支持人员。");
            }
            // The header allows an early reject; the loop counts bytes as well, because the header
            // may be absent.
            if (response.Content.Headers.ContentLength is > 1024L * 1024 * 1024)
            {
                throw new IOException("更新包超过 1 GB，请使用更新页面下载。");
            }
            long size = 0;
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            await using Stream input = await response.Content.ReadAsStreamAsync(limit.Token).ConfigureAwait(false);
            // This inner block closes the file before the length check and the move below.
            await using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, limit.Token).ConfigureAwait(false)) > 0)
                {
                    size += read;
                    if (size > 1024L * 1024 * 1024)
                    {
                        throw new IOException("更新包超过大小限制。");
                    }
                    // The hash covers exactly the bytes written and goes back to the caller; it is
                    // not compared here.
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), limit.Token).ConfigureAwait(false);
                    progress?.Report(size);
                }
            }
            // An empty body or a byte count that differs from the declared length is treated as
            // incomplete.
            if (size == 0 || response.Content.Headers.ContentLength is long expected && size != expected)
            {
                throw new IOException("下载不完整，请重试。");
            }
            // A last check so that a download cancelled after reading never reaches the
            // destination.
            limit.Token.ThrowIfCancellationRequested();
            File.Move(temp, destination);
            Analytics.Track("update_download", "update", new() { ["versionCode"] = State.Update!.LatestVersionCode });
            // Returns the SHA-256 of the file as lowercase hex.
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            // Removes the partial file after any failure; after a successful move it no longer
            // exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public async Task SubmitFeedbackAsync(string id, string content, string contact, CancellationToken token)
    {
        // Lengths are counted in UTF-16 characters before trimming.
        if (string.IsNullOrWhiteSpace(content) || content.Length > 2000 || contact.Length > 120)
        {
            throw new ArgumentException("请填写 1～2000 字反馈，联系方式最多 120 字。");
        }
        using HttpResponseMessage response = await Context.Http.PostAsJsonAsync("feedback", new
        {
            id = id,
            installationId = Context.InstallationId,
            content = content.Trim(),
            contact = contact.Trim(),
            appVersion = ThisAssembly.Version,
            channel = Context.Channel,
            osVersion = ClientContext.Limit(DeviceInfo.OsVersion, 60),
            diagnostics = $"Windows desktop {ThisAssembly.Version}; {Environment.Is64BitProcess}; {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}"
        }, ClientContext.Json, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task<UserFeedback[]> MyFeedbackAsync(CancellationToken token)
    {
        // A null JSON body gives an empty array.
        return await Context.Http.GetFromJsonAsync<UserFeedback[]>(
            $"feedback/mine?installationId={Context.InstallationId}",
            ClientContext.Json,
            token).ConfigureAwait(false) ?? Array.Empty<UserFeedback>();
    }

    public async Task StopAsync()
    {
        // Cancels first, so the loop's delay and any refresh waiting on the semaphore stop.
        _lifetime.Cancel();
        if (_background != null)
        {
            await _background.ConfigureAwait(false);
        }
        // Taking and releasing the semaphore waits out a refresh still running, for example one
        // started by a caller, before analytics complete.
        await _refresh.WaitAsync().ConfigureAwait(false);
        _refresh.Release();
        await Analytics.CompleteAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        Analytics.Dispose();
        Context.Dispose();
        _lifetime.Dispose();
    }
}
