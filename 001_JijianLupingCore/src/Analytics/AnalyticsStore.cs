using JijianLuping.Core.Services;

namespace JijianLuping.Core.Analytics;

// SKELETON: to be written (issue 5).
internal sealed class AnalyticsStore : IDisposable
{
    public AnalyticsStore(ClientContext context) { }
    public bool Enabled => throw new NotImplementedException();
    public string Status => throw new NotImplementedException();
    public int PendingCount => throw new NotImplementedException();
    public DateTimeOffset? LastSuccess => throw new NotImplementedException();
    public void Track(string name, string category, Dictionary<string, object?>? properties = null) => throw new NotImplementedException();
    public Task FlushAsync() => throw new NotImplementedException();
    public Task CompleteAsync() => throw new NotImplementedException();
    public void Dispose() { }
}
