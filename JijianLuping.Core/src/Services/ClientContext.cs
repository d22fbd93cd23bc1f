/*
 * Provides the shared plumbing: a data directory, a named mutex derived from that directory's path
 * that serializes file access across processes, a lasting installation id, and an HttpClient bound
 * to the backend. Read and Write keep JSON files in the directory, and Write replaces a file
 * through a temporary copy. Callers wrap read-modify-write steps in Locked. The constructor
 * creates the directory and then reads or creates the id under the mutex, so two processes
 * starting together agree on one id.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using JijianLuping.Core.Analytics;

namespace JijianLuping.Core.Services;

internal sealed class ClientContext : IDisposable
{
    public const string AppKey = "jjlp_win";
    public const string Package = "com.milemex.jjlp.win";
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive property matching.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly Mutex _mutex;
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JijianLuping");
    public string DirectoryPath { get; }
    public string InstallationId { get; }
    public string Channel { get; }
    public HttpClient Http { get; }

    public ClientContext(string? directory = null, HttpMessageHandler? handler = null, string channel = "direct")
    {
        DirectoryPath = Path.GetFullPath(directory ?? DefaultDirectory);
        Directory.CreateDirectory(DirectoryPath);
        Channel = channel;
        // The name comes from a SHA-256 of the uppercased full path, so paths that differ only in
        // case share one lock; the Local prefix limits it to the current session.
        _mutex = new(false, @"Local\JijianLuping." + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(DirectoryPath.ToUpperInvariant())))[..24]);
        InstallationId = Locked(() =>
        {
            var file = Path.Combine(DirectoryPath, "install_id");
            // A missing or malformed id file is replaced with a newly generated id.
            if (File.Exists(file) && Guid.TryParseExact(File.ReadAllText(file).Trim(), "N", out Guid id))
            {
                return id.ToString("N");
            }
            var generated = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, generated);
            return generated;
        });
        // Redirects are off and every request times out after 8 seconds.
        Http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri((Environment.GetEnvironmentVariable("JIJIANLUPING_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') : "https://api.recorder.example:18443") + "/api/public/apps/" + AppKey + "/"),
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public T Locked<T>(Func<T> action)
    {
        bool held = false;
        try
        {
            try
            {
                // Waits up to 2 seconds; a mutex abandoned by an ended process still counts as
                // acquired.
                held = _mutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                held = true;
            }
            if (!held)
            {
                throw new IOException("本地服务数据正忙，请稍后重试。");
            }
            return action();
        }
        finally
        {
            if (held)
            {
                _mutex.ReleaseMutex();
            }
        }
    }

    public T? Read<T>(string name)
    {
        try
        {
            // Any missing file, bad JSON or access error gives default, never an exception.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(DirectoryPath, name)), Json);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    public void Write<T>(string name, T value)
    {
        string path = Path.Combine(DirectoryPath, name), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            // The overwriting move means readers see either the old or the new whole file.
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// With metrics false, the device fields are sent as nulls.
    /// </summary>
    public JsonObject Installation(bool metrics) => new()
    {
        ["id"] = InstallationId,
        ["appVersion"] = ThisAssembly.Version,
        ["versionCode"] = 4,
        ["appPackage"] = Package,
        ["channel"] = Channel,
        ["deviceBrand"] = metrics ? Limit(DeviceInfo.Brand, 80) : null,
        ["deviceModel"] = metrics ? Limit(DeviceInfo.Model, 120) : null,
        ["osVersion"] = metrics ? Limit(DeviceInfo.OsVersion, 60) : null,
        ["localeTag"] = metrics ? Limit(DeviceInfo.LocaleTag, 40) : null,
        ["timeZoneId"] = metrics ? Limit(DeviceInfo.TimeZoneId, 80) : null
    };

    public static string Limit(string text, int length)
    {
        // Cuts by UTF-16 characters.
        return text.Length <= length ? text : text[..length];
    }

    public static Uri? SafeUrl(string? value)
    {
        // Accepts only absolute HTTPS URLs with no user info; anything else, including null, gives
        // null.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            string.IsNullOrEmpty(uri.UserInfo)
            ? uri
            : null;
    }

    public void Dispose()
    {
        Http.Dispose();
        _mutex.Dispose();
    }
}
