namespace JijianLuping.Core;

// SKELETON: to be written (issue 6).
internal static class Program
{
    public static Task<int> Main(string[] args) => Task.FromResult(0);
}
