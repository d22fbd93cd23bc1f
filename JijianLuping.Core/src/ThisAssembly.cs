/// <summary>应用版本名；对应上报的 versionCode 4。</summary>
internal static class ThisAssembly
{
    public const string Version = "1.0.4";
}
