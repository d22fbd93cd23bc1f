/*
 * Keeps anonymous usage events in memory while the user allows it and posts them to the backend's
 * analytics/batches endpoint together with the installation and the sessions they belong to. A
 * session begins when analytics is switched on (or with the first event after the previous one
 * ended) and ends in CompleteAsync. Switching analytics off drops everything waiting. Flushes run
 * one at a time; a failure keeps the queue for the next flush and only changes Status, so callers
 * may start FlushAsync without awaiting it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using JijianLuping.Core.Services;

namespace JijianLuping.Core.Analytics;

internal sealed class AnalyticsStore : IDisposable
{
    sealed record Session(string Id, DateTimeOffset StartedAt, DateTimeOffset? EndedAt);
    sealed record Event(string Id, string SessionId, string Name, string Category,
        Dictionary<string, object?> Properties, DateTimeOffset OccurredAt);

    /// <summary>
    /// Guards every field below; the HTTP post runs outside it.
    /// </summary>
    readonly object _gate = new();
    readonly List<Event> _events = new();
    /// <summary>
    /// The running session, if any, and ended sessions that have not been sent yet.
    /// </summary>
    readonly List<Session> _sessions = new();
    Session? _current;
    bool _enabled;
    string _status = "不记录也不发送";
    DateTimeOffset? _lastSuccess;
    /// <summary>
    /// One slot, so only one batch is in flight at a time.
    /// </summary>
    readonly SemaphoreSlim _flush = new(1, 1);
    readonly ClientContext _context;

    public bool Enabled { get { lock (_gate) return _enabled; } }
    public string Status { get { lock (_gate) return _status; } }
    public int PendingCount { get { lock (_gate) return _events.Count; } }
    /// <summary>
    /// Local time of the last accepted batch.
    /// </summary>
    public DateTimeOffset? LastSuccess { get { lock (_gate) return _lastSuccess; } }

    public AnalyticsStore(ClientContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Turning on begins a session unless one is running; turning off drops the queue and all
    /// sessions, so nothing collected before reaches the backend.
    /// </summary>
    public void Start(bool enabled)
    {
        lock (_gate)
        {
            if (enabled)
            {
                _status = _enabled ? _status : "等待同步";
                _enabled = true;
                CurrentSession();
                return;
            }
            _enabled = false;
            _events.Clear();
            _sessions.Clear();
            _current = null;
            _status = "不记录也不发送";
        }
    }

    public void Track(string name, string category, Dictionary<string, object?>? properties = null)
    {
        lock (_gate)
        {
            if (_enabled)
            {
                _events.Add(new(Guid.NewGuid().ToString("N"), CurrentSession().Id, name, category,
                    properties ?? new(), DateTimeOffset.UtcNow));
            }
        }
    }

    /// <summary>
    /// Sends the waiting events, the sessions they belong to and any ended sessions. Events queued
    /// while the post runs stay for the next flush.
    /// </summary>
    public async Task FlushAsync()
    {
        try
        {
            await _flush.WaitAsync().ConfigureAwait(false);
            try
            {
                Event[] events;
                Session[] sessions;
                lock (_gate)
                {
                    events = _events.ToArray();
                    sessions = _sessions.Where(s => s.EndedAt != null || events.Any(e => e.SessionId == s.Id)).ToArray();
                    if (!_enabled || events.Length == 0 && sessions.Length == 0)
                    {
                        return;
                    }
                }
                using HttpResponseMessage response = await _context.Http.PostAsJsonAsync("analytics/batches", new
                {
                    installation = _context.Installation(metrics: true),
                    sessions,
                    events
                }, ClientContext.Json).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                lock (_gate)
                {
                    var sent = events.ToHashSet();
                    _events.RemoveAll(sent.Contains);
                    // Ended sessions never change again, so the ones sent can go; the running one stays.
                    _sessions.RemoveAll(s => s.EndedAt != null && sessions.Contains(s));
                    _lastSuccess = DateTimeOffset.Now;
                    _status = "已同步";
                }
            }
            finally
            {
                _flush.Release();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or ObjectDisposedException)
        {
            // A timeout surfaces as TaskCanceledException; after Dispose the semaphore throws
            // ObjectDisposedException. Either way the queue is kept.
            lock (_gate)
            {
                _status = "发送失败，稍后重试";
            }
        }
    }

    /// <summary>
    /// Ends the running session and sends it with whatever still waits.
    /// </summary>
    public Task CompleteAsync()
    {
        lock (_gate)
        {
            if (_current != null)
            {
                _sessions[_sessions.IndexOf(_current)] = _current with { EndedAt = DateTimeOffset.UtcNow };
                _current = null;
            }
        }
        return FlushAsync();
    }

    /// <summary>
    /// Must be called with _gate held.
    /// </summary>
    Session CurrentSession()
    {
        if (_current == null)
        {
            _current = new(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, null);
            _sessions.Add(_current);
        }
        return _current;
    }

    /// <summary>
    /// Stops collecting, so late events from a finishing recording are not kept; the context
    /// belongs to the caller.
    /// </summary>
    public void Dispose()
    {
        Start(false);
        _flush.Dispose();
    }
}
