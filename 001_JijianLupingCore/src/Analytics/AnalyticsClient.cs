namespace JijianLuping.Core.Analytics;

// SKELETON: to be written (issue 5).
internal static class AnalyticsClient
{
    public static AnalyticsStore? Store { get; set; }
    public static void Start(bool enabled) => throw new NotImplementedException();
    public static void Track(string name, string category, Dictionary<string, object?>? properties = null) => throw new NotImplementedException();
    public static Task FlushAsync() => throw new NotImplementedException();
}
