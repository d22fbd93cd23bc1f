namespace JijianLuping.Core.Analytics;

// SKELETON: to be written (issue 5).
internal static class DeviceInfo
{
    public static string Brand => throw new NotImplementedException();
    public static string Model => throw new NotImplementedException();
    public static string OsVersion => throw new NotImplementedException();
    public static string LocaleTag => throw new NotImplementedException();
    public static string TimeZoneId => throw new NotImplementedException();
}
