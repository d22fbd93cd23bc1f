/*
 * A stand-in backend for the service tests: an HttpMessageHandler that records each request's path
 * (relative to the app's API root) and body, and answers from per-path handlers. A path without a
 * handler fails like an unreachable server. Also hands each test its own data directory.
 */
using System.Net;
using System.Net.Http.Json;
using JijianLuping.Core.Services;

namespace JijianLuping.Tests;

sealed class FakeBackend : HttpMessageHandler
{
    public Dictionary<string, Func<HttpResponseMessage>> Routes { get; } = new();
    public List<(string Path, string Query, string Body)> Requests { get; } = new();

    public int Count(string path) => Requests.Count(r => r.Path == path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        string path = request.RequestUri!.AbsolutePath.Replace("/api/public/apps/" + ClientContext.AppKey + "/", "");
        string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(token);
        lock (Requests)
        {
            Requests.Add((path, request.RequestUri.Query, body));
        }
        return Routes.TryGetValue(path, out var answer) ? answer() : throw new HttpRequestException("offline");
    }

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value, options: ClientContext.Json) };

    public static string NewDirectory() => Path.Combine(Path.GetTempPath(), "jjlp-tests-" + Guid.NewGuid().ToString("N"));
}
