/*
 * Exercises AppServices over a FakeBackend whose routes return fixed JSON, with state kept in a
 * temporary directory. The tests cover a refresh that posts a registration batch and reads the
 * installation control, update config and latest release, and the saved policy surviving a restart
 * while offline. They also cover update downloads that must hash and keep only a full package,
 * feedback checking and listing, and notice show counts, cooldowns and dismissal.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using JijianLuping.Core.Services;
using Xunit;

namespace JijianLuping.Tests;

public sealed class AppServicesTests : IDisposable
{
    readonly string _dir = FakeBackend.NewDirectory();
    readonly FakeBackend _backend = new();

    /// <summary>
    /// Every call builds a new ClientContext over the same directory, so a second AppServices
    /// starts from what the first one saved, which is how a restart is shown.
    /// </summary>
    AppServices NewServices(FakeBackend backend) => new(new ClientContext(_dir, backend, "direct"));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task RefreshRegistersOnceAppliesPoliciesAndKeepsThemOffline()
    {
        // Expected block reason: a fixed prefix followed by the banReason the control route
        // returns.
        const string Ban = "当前安装已停用：测试停用";
        using (AppServices services = NewServices(_backend))
        {
            _backend.Routes["analytics/batches"] = () => new HttpResponseMessage(HttpStatusCode.OK);
            _backend.Routes[$"installations/{services.Context.InstallationId}/control"] = () =>
                FakeBackend.Json(new { knownInstallation = true, banned = true, banReason = "测试停用" });
            _backend.Routes["app-update/ldyconfig"] = () => FakeBackend.Json(new
            {
                enabled = true, packageName = ClientContext.Package, latestVersionCode = 5, latestVersionName = "1.0.5",
                minSupportedVersionCode = 5, fallbackUrl = "https://example.com/update"
            });
            _backend.Routes["releases/latest"] = () =>
                FakeBackend.Json(new { versionCode = 5, status = "PUBLISHED", downloadUrl = "https://dl.example.com/jjlp-1.0.5.exe" });
            await services.RefreshAsync();
            await services.RefreshAsync(force: true);

            // The batch went out once over both refreshes, while the forced refresh fetched the
            // update config a second time.
            Assert.Equal(1, _backend.Count("analytics/batches"));
            Assert.Equal(2, _backend.Count("app-update/ldyconfig"));
            // The ban wins over the required update.
            Assert.Equal(Ban, services.StartBlockReason);
            Assert.True(services.State.Update.Available && services.State.Update.Required);
            // The download URL comes from the release, not from the config's fallbackUrl.
            Assert.Equal("https://dl.example.com/jjlp-1.0.5.exe", services.State.DownloadUrl);
        }

        // After a restart with the backend unreachable, the saved policy stays in force and is saved again.
        string file = Path.Combine(_dir, "services.json");
        using AppServices offline = NewServices(new FakeBackend());
        // Removed after the new services were built, so the file read below can only exist if the
        // offline refresh wrote it again.
        File.Delete(file);
        // This backend has no routes, so every request throws as if the server were unreachable.
        await offline.RefreshAsync(force: true);
        Assert.Equal("连接失败，保留上次使用状态", offline.ControlStatus);
        Assert.Equal(Ban, offline.StartBlockReason);
        Assert.True(offline.Context.Read<ServiceCache>("services.json")!.Control.Banned);
    }

    [Fact]
    public async Task DownloadSavesThePackageAndRefusesPagesAndShortBodies()
    {
        using AppServices services = NewServices(_backend);
        // Policy and URL are set directly, so no refresh runs before downloading.
        services.State.Update = new UpdatePolicy { Enabled = true, PackageName = ClientContext.Package, LatestVersionCode = 5 };
        services.State.DownloadUrl = "https://dl.example.com/jjlp.exe";
        byte[] package = RandomNumberGenerator.GetBytes(200_000);
        // Ten bytes of body under a Content-Length of 100: a truncated download.
        var shortBody = new ByteArrayContent(new byte[10]);
        shortBody.Headers.ContentLength = 100;
        // Answers are handed out in order: the package, then an HTML page, then the short body.
        var answers = new Queue<HttpContent>([
            new ByteArrayContent(package),
            new StringContent("<html>登录</html>", Encoding.UTF8, "text/html"),
            shortBody]);
        // FakeBackend strips only the API prefix, so a download path keeps its leading slash.
        _backend.Routes["/jjlp.exe"] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = answers.Dequeue() };

        string saved = Path.Combine(_dir, "a.exe");
        // The download returns the lowercase hex SHA-256 of the bytes it saved.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
            await services.DownloadUpdateAsync(saved, null, default));
        Assert.Equal(package, File.ReadAllBytes(saved));
        foreach (string name in new[] { "page.exe", "short.exe" })
        {
            await Assert.ThrowsAsync<IOException>(() => services.DownloadUpdateAsync(Path.Combine(_dir, name), null, default));
            Assert.False(File.Exists(Path.Combine(_dir, name)));
        }
        // Refused downloads leave neither the target file nor a .partial file behind.
        Assert.Empty(Directory.GetFiles(_dir, "*.partial"));
    }

    [Fact]
    public async Task FeedbackIsCheckedSentAndListed()
    {
        using AppServices services = NewServices(_backend);
        _backend.Routes["feedback"] = () => new HttpResponseMessage(HttpStatusCode.Created);
        _backend.Routes["feedback/mine"] = () => FakeBackend.Json(new[]
        {
            new { id = "f1", content = "画面卡顿", createdAt = DateTimeOffset.UtcNow, reply = "已修复", repliedAt = DateTimeOffset.UtcNow }
        });
        await Assert.ThrowsAsync<ArgumentException>(() => services.SubmitFeedbackAsync("f1", "  ", "", default));
        // A 121-character contact is refused just like blank content.
        await Assert.ThrowsAsync<ArgumentException>(() => services.SubmitFeedbackAsync("f1", "画面卡顿", new string('a', 121), default));
        // Both checks fail before any request is made.
        Assert.Empty(_backend.Requests);

        // Content and contact are trimmed before sending.
        await services.SubmitFeedbackAsync("f1", " 画面卡顿 ", " qq 1 ", default);
        JsonNode sent = JsonNode.Parse(_backend.Requests[0].Body)!;
        Assert.Equal(services.Context.InstallationId, (string?)sent["installationId"]);
        Assert.Equal("画面卡顿", (string?)sent["content"]);
        Assert.Equal("qq 1", (string?)sent["contact"]);

        UserFeedback item = Assert.Single(await services.MyFeedbackAsync(default));
        Assert.Equal("已修复", item.Reply);
        // The list is requested with the installation id in the query; it is request 1 because
        // only one feedback post came before it.
        Assert.Equal("?installationId=" + services.Context.InstallationId, _backend.Requests[1].Query);
    }

    [Fact]
    public void NoticeReceiptsLimitShowsCooldownAndDismissal()
    {
        using AppServices services = NewServices(_backend);
        AppNotice Notice(long id, int version, int maxShows, int cooldownHours) =>
            new(id, version, "公告", "内容", null, null, null, null, maxShows, cooldownHours);

        // With two shows allowed, the notice may appear until NoticeShown has been called twice.
        AppNotice limited = Notice(1, 1, maxShows: 2, cooldownHours: 0);
        Assert.True(services.ShouldShowNotice(limited));
        services.NoticeShown(limited);
        Assert.True(services.ShouldShowNotice(limited));
        services.NoticeShown(limited);
        Assert.False(services.ShouldShowNotice(limited));
        // A new version of the same notice starts with fresh counts.
        Assert.True(services.ShouldShowNotice(Notice(1, 2, 2, 0)));

        // No show limit, but a 24-hour cooldown hides it right after one show.
        AppNotice cooling = Notice(2, 1, maxShows: 0, cooldownHours: 24);
        services.NoticeShown(cooling);
        Assert.False(services.ShouldShowNotice(cooling));

        AppNotice dismissed = Notice(3, 1, maxShows: 0, cooldownHours: 0);
        // Dismissal hides a notice even without a limit or cooldown.
        services.NoticeShown(dismissed, dismiss: true);
        Assert.False(services.ShouldShowNotice(dismissed));
    }
}
