// SKELETON: to be written (issue 7).
namespace JijianLuping.Backend;

public static class BackendStub
{
    public static WebApplication Create(string[] args, string? dataPath = null)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
