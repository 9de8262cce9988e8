// Stand-in for the app's REST backend (the real one can't be had here): starts the API on one URL.
namespace WelriNix.Maui.Student.Backend;

public sealed class BackendHost : IAsyncDisposable
{
    readonly WebApplication _app;

    BackendHost(WebApplication app, BackendState state)
    {
        _app = app;
        State = state;
        Url = app.Urls.First().TrimEnd('/') + "/";
    }

    // The bound base URL, with the real port when started on port 0, e.g. "http://127.0.0.1:41234/".
    public string Url { get; }
    public BackendState State { get; }

    public static async Task<BackendHost> StartAsync(string url = "http://127.0.0.1:0")
    {
        var state = BackendState.Load(AppContext.BaseDirectory);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Ctrl+C belongs to whoever embeds this host (the phone host, a test run, Program), not to the host.
        builder.Services.AddSingleton<IHostLifetime, NoSignalLifetime>();
        var app = builder.Build();
        app.MapStudentApi(state);
        await app.StartAsync();
        return new BackendHost(app, state);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    sealed class NoSignalLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
