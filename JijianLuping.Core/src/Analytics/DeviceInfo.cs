/*
 * Describes the device for analytics and feedback: maker and model from the BIOS keys of the
 * Windows registry, the OS description, the UI language tag and the local time zone. Nothing here
 * throws; values that cannot be read come back as "unknown" (or "und" for the language).
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JijianLuping.Core.Analytics;

internal static class DeviceInfo
{
    public static string Brand { get; } = Bios("SystemManufacturer");
    public static string Model { get; } = Bios("SystemProductName");
    public static string OsVersion => RuntimeInformation.OSDescription;
    public static string LocaleTag => CultureInfo.CurrentUICulture.Name is { Length: > 0 } name ? name : "und";
    public static string TimeZoneId => TimeZoneInfo.Local.Id;

    static string Bios(string name)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                if ((key?.GetValue(name) as string)?.Trim() is { Length: > 0 } value)
                {
                    return value;
                }
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
            }
        }
        return "unknown";
    }
}
