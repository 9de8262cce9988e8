// Stand-in for the app's REST backend (the real one can't be had here): `dotnet run -- --urls http://127.0.0.1:PORT`.
namespace WelriNix.Maui.Student.Backend;

static class Program
{
    static async Task Main(string[] args)
    {
        var at = Array.IndexOf(args, "--urls");
        await using var host = await BackendHost.StartAsync(at >= 0 && at + 1 < args.Length ? args[at + 1] : "http://127.0.0.1:5080");
        Console.WriteLine($"Backend stand-in listening on {host.Url} (Ctrl+C stops it)");
        await Task.Delay(Timeout.Infinite);
    }
}
