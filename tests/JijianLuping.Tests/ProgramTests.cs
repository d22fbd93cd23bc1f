/*
 * Runs Program.Main in the test process, capturing its standard output, error and exit code. The
 * backend tests start BackendStub on a local port with a JSON data file and point the program at
 * it through the JIJIANLUPING_SERVER variable. Afterwards they read the stub's BackendState to see
 * registrations and analytics batches. The console writers and that variable are shared by the
 * whole process, so this collection runs without parallelism.
 */
using System.Text.Json.Nodes;
using JijianLuping.Backend;
using JijianLuping.Core;
using JijianLuping.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JijianLuping.Tests;

/// <summary>These tests swap the console and the backend setting, so they run alone.</summary>
[CollectionDefinition(nameof(ProgramTests), DisableParallelization = true)]
public class ProgramCollection;

[Collection(nameof(ProgramTests))]
public class ProgramTests : IDisposable
{
    /// <summary>
    /// A new temporary directory for each test, deleted in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("jjlp-cli").FullName;

    static async Task<(int Code, string Output, string Error)> Run(params string[] args)
    {
        var (output, error) = (Console.Out, Console.Error);
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        // The original writers are restored even if Main throws.
        try { return (await Program.Main(args), o.ToString(), e.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    /// <summary>Runs the program against the backend stand-in, whose control data is given.</summary>
    async Task<(int Code, string Error, BackendState State)> RunAgainstBackend(JsonObject installations, params string[] args)
    {
        string data = Path.Combine(_dir, "backend-data.json");
        // Nothing is banned by default, per-installation entries come from the caller, updates are
        // off and there is no release.
        File.WriteAllText(data, new JsonObject
        {
            ["control"] = new JsonObject { ["default"] = new JsonObject { ["banned"] = false }, ["installations"] = installations },
            ["update"] = new JsonObject { ["enabled"] = false, ["packageName"] = ClientContext.Package, ["latestVersionCode"] = 4 },
            ["release"] = null
        }.ToJsonString());
        // Port 0 lets the system pick a free port; the bound address is read from Urls after
        // StartAsync.
        await using var backend = BackendStub.Create(["--urls", "http://127.0.0.1:0"], data);
        await backend.StartAsync();
        Environment.SetEnvironmentVariable("JIJIANLUPING_SERVER", backend.Urls.First());
        try
        {
            // Profile and output always sit inside the temporary directory; the caller's arguments
            // follow.
            var (code, _, error) = await Run(["--profile", Path.Combine(_dir, "profile"), "--output", Path.Combine(_dir, "out.mp4"), .. args]);
            return (code, error, backend.Services.GetRequiredService<BackendState>());
        }
        finally { Environment.SetEnvironmentVariable("JIJIANLUPING_SERVER", null); }
    }

    /// <summary>
    /// Opens a context on the same profile directory the runs use. Calling it before a run, as the
    /// ban test does, settles the id that the program then sends.
    /// </summary>
    string InstallationId()
    {
        using var context = new ClientContext(Path.Combine(_dir, "profile"));
        return context.InstallationId;
    }

    [Fact]
    public async Task Help_prints_every_flag_and_exits_0()
    {
        var (code, output, _) = await Run("--help");
        Assert.Equal(0, code);
        foreach (var flag in new[] { "--list-monitors", "--list-windows", "--monitor", "--window", "--region", "--duration",
                                     "--output", "--fps", "--bitrate", "--no-cursor", "--audio", "--analytics", "--no-analytics", "--profile" })
            Assert.Contains(flag, output);
    }

    [Fact]
    public async Task A_bad_argument_exits_2_with_its_message()
    {
        var (code, output, error) = await Run("--output", "clip.avi");
        Assert.Equal(2, code);
        Assert.Contains("输出文件必须是 .mp4", error);
        Assert.Empty(output);
    }

    [Fact]
    public async Task A_banned_installation_is_refused_with_its_reason_and_records_nothing()
    {
        string id = InstallationId();
        var (code, error, state) = await RunAgainstBackend(new JsonObject { [id] = new JsonObject { ["banned"] = true, ["banReason"] = "测试停用" } });
        // Exit code 3 marks a blocked start; the installation was still registered before the
        // refusal.
        Assert.Equal(3, code);
        Assert.Contains("测试停用", error);
        Assert.True(state.Registered.ContainsKey(id));
        Assert.False(File.Exists(Path.Combine(_dir, "out.mp4")));
        // No mp4 file, nor any file whose name goes on past .mp4, was written.
        Assert.Empty(Directory.GetFiles(_dir, "*.mp4*"));
    }

    [Theory]
    [InlineData("--analytics", true)]
    [InlineData("--no-analytics", false)]
    public async Task The_analytics_flag_decides_whether_batches_carry_usage(string flag, bool sent)
    {
        var (_, _, state) = await RunAgainstBackend([], flag);
        Assert.Contains(state.Batches, b => b["installation"]?["id"]?.GetValue<string>() == InstallationId());
        // A batch with the installation arrives either way; only with analytics on does any batch
        // carry events or sessions.
        Assert.Equal(sent, state.Batches.Any(b => b["events"]!.AsArray().Count > 0 || b["sessions"]!.AsArray().Count > 0));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
