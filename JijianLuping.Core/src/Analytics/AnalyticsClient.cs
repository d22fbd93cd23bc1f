/*
 * The process-wide entry point for analytics: the desktop window and the command line set Store to
 * their AppServices' store, and recording code reports through it without holding a reference.
 * Every call does nothing while Store is null.
 */
namespace JijianLuping.Core.Analytics;

internal static class AnalyticsClient
{
    public static AnalyticsStore? Store { get; set; }

    public static void Start(bool enabled) => Store?.Start(enabled);

    public static void Track(string name, string category, Dictionary<string, object?>? properties = null) =>
        Store?.Track(name, category, properties);

    public static Task FlushAsync() => Store?.FlushAsync() ?? Task.CompletedTask;
}
