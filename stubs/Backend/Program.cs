// Stand-in for the app's REST backend (the real one can't be had here): `dotnet run -- --urls http://127.0.0.1:PORT`.
using System.Runtime.InteropServices;

namespace WelriNix.Maui.Student.Backend;

static class Program
{
    static async Task Main(string[] args)
    {
        var url = "http://127.0.0.1:5080";
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
            else if (args[i].StartsWith("--urls=")) url = args[i]["--urls=".Length..];

        await using var host = await BackendHost.StartAsync(url);
        Console.WriteLine($"Backend stand-in listening on {host.Url} (Ctrl+C stops it)");
        var stop = new TaskCompletionSource();
        void Stop(PosixSignalContext c) { c.Cancel = true; stop.TrySetResult(); }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        await stop.Task;
    }
}
