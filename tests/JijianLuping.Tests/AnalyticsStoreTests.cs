/*
 * Drives AnalyticsStore through a FakeBackend that records every request body, with a
 * ClientContext over a temporary directory made for each test instance. Each test starts the store
 * with collection on or off, tracks events, and flushes or completes it. It then checks the JSON
 * batches the backend received (installation, events, sessions) against the store's pending count,
 * status and last-success time.
 */
using System.Net;
using System.Text.Json.Nodes;
using JijianLuping.Core.Analytics;
using JijianLuping.Core.Services;
using Xunit;

namespace JijianLuping.Tests;

public sealed class AnalyticsStoreTests : IDisposable
{
    readonly string _dir = FakeBackend.NewDirectory();
    readonly FakeBackend _backend = new();
    readonly ClientContext _context;
    readonly AnalyticsStore _store;

    public AnalyticsStoreTests()
    {
        _context = new ClientContext(_dir, _backend, "direct");
        _store = new AnalyticsStore(_context);
    }

    public void Dispose()
    {
        _store.Dispose();
        _context.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Parses the body of the request at the given index and returns one top-level array, so
    /// Part(_backend, 1, "events") is the events of the second post; a missing array fails the test
    /// with an exception.
    /// </summary>
    static JsonArray Part(FakeBackend backend, int request, string name) =>
        JsonNode.Parse(backend.Requests[request].Body)![name]!.AsArray();

    [Fact]
    public async Task EnabledEventsReachBatchesWithTheInstallationAndLeaveTheQueue()
    {
        // Only the first post tracks the extra event; the second post, made by CompleteAsync, just
        // answers Accepted.
        bool first = true;
        _backend.Routes["analytics/batches"] = () =>
        {
            // An event tracked while the post runs must not be dropped with the sent ones.
            if (first)
            {
                first = false;
                _store.Track("late", "engagement");
            }
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        };
        _store.Start(true);
        _store.Track("app_open", "engagement");
        _store.Track("recording_start", "recording", new() { ["fps"] = 30 });
        await _store.FlushAsync();

        // One is left: the two sent events were removed, but "late", tracked while the post ran,
        // stays queued.
        Assert.Equal(1, _store.PendingCount);
        Assert.NotNull(_store.LastSuccess);
        JsonNode installation = JsonNode.Parse(_backend.Requests[0].Body)!["installation"]!;
        Assert.Equal(_context.InstallationId, (string?)installation["id"]);
        Assert.NotNull((string?)installation["osVersion"]);
        JsonArray events = Part(_backend, 0, "events");
        Assert.Equal(["app_open", "recording_start"], events.Select(e => (string)e!["name"]!));
        Assert.Equal(30, (int)events[1]!["properties"]!["fps"]!);
        JsonNode session = Assert.Single(Part(_backend, 0, "sessions"))!;
        // Events carry the id of the single open session, which has no end time yet.
        Assert.Equal((string?)session["id"], (string?)events[0]!["sessionId"]);
        Assert.Null(session["endedAt"]);

        // Completing ends the session and sends it with the event that waited.
        await _store.CompleteAsync();
        Assert.Equal(0, _store.PendingCount);
        Assert.Equal("late", (string?)Assert.Single(Part(_backend, 1, "events"))!["name"]);
        JsonNode ended = Assert.Single(Part(_backend, 1, "sessions"))!;
        Assert.Equal((string?)session["id"], (string?)ended["id"]);
        Assert.NotNull((string?)ended["endedAt"]);
    }

    [Fact]
    public async Task DisabledKeepsAndSendsNothing()
    {
        _store.Start(true);
        _store.Track("app_open", "engagement");
        // Turning collection off drops the event already queued, and later Track calls are
        // ignored.
        _store.Start(false);
        Assert.Equal(0, _store.PendingCount);
        _store.Track("recording_start", "recording");
        Assert.Equal(0, _store.PendingCount);
        await _store.FlushAsync();
        await _store.CompleteAsync();
        Assert.Empty(_backend.Requests);
    }

    [Fact]
    public async Task FailedPostKeepsTheEventsForTheNextFlush()
    {
        // Every post fails with 500, so the flush must keep its events.
        _backend.Routes["analytics/batches"] = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        _store.Start(true);
        _store.Track("app_open", "engagement");
        await _store.FlushAsync();
        Assert.Equal(1, _store.PendingCount);
        Assert.Equal("发送失败，稍后重试", _store.Status);
        Assert.Null(_store.LastSuccess);

        _backend.Routes["analytics/batches"] = () => new HttpResponseMessage(HttpStatusCode.OK);
        await _store.FlushAsync();
        Assert.Equal(0, _store.PendingCount);
        // The retry is the second request and carries the same event.
        Assert.Equal("app_open", (string?)Assert.Single(Part(_backend, 1, "events"))!["name"]);
    }
}
