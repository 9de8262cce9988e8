// Stands in for the phone platform, which this machine lacks: runs the app against the backend stand-in,
// shows its window and pages, taps, types and answers dialogs as a student would, and prints the screen.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using WelriNix.Maui.Student.Backend;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.PhoneHost;

public sealed record PendingDialog(string? Title, string? Message, IReadOnlyList<string> Choices);

public sealed class Phone : IAsyncDisposable
{
    const double WindowHeight = 800;
    static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(150), SettleCap = TimeSpan.FromSeconds(10);
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    readonly TextWriter _out;
    readonly List<(PendingDialog Dialog, Action<string> Complete)> _dialogs = new();
    readonly string _offlineUrl = ClosedPortUrl();
    double _width;
    bool _disposed;
    MauiApp? _mauiApp;
    Window? _window;
    IMauiContext? _context;

    Phone(string? dataDir, double width, TextWriter? output)
    {
        DataDir = Directory.CreateDirectory(dataDir ?? Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N")[..12])).FullName;
        _width = width;
        _out = TextWriter.Synchronized(output ?? TextWriter.Null);
        Ui = new UiThread(Crash);
    }

    // An exception the app left unhandled on the UI thread, where a phone would have crashed.
    void Crash(Exception ex) => _out.WriteLine($"[crash] {ex.GetType().Name}: {ex.Message}");

    // The phone the platform hooks serve: the one started last.
    internal static Phone? Active { get; private set; }
    internal UiThread Ui { get; }
    internal bool Online { get; private set; } = true;
    string ApiUrl => Online ? Backend.Url : _offlineUrl;

    public BackendHost Backend { get; private set; } = null!;
    public string DataDir { get; }
    public List<string> OpenedUrls { get; } = new();
    public PendingDialog? Dialog { get { lock (_dialogs) return _dialogs.Count > 0 ? _dialogs[0].Dialog : null; } }

    public Page CurrentPage
    {
        get
        {
            var window = _window ?? throw new InvalidOperationException("The phone has no window.");
            return Top(window.Navigation.ModalStack.LastOrDefault() ?? window.Page!);
            static Page Top(Page p) => p is NavigationPage { CurrentPage: { } c } ? Top(c) : p;
        }
    }

    public static async Task<Phone> StartAsync(string? dataDir = null, string? student = null, double width = 1200, TextWriter? output = null)
    {
        var phone = new Phone(dataDir, width, output);
        try { await phone.BootAsync(student); }
        catch { await phone.DisposeAsync(); throw; }
        return phone;
    }

    async Task BootAsync(string? student)
    {
        Backend = await BackendHost.StartAsync("http://127.0.0.1:0");
        Environment.SetEnvironmentVariable("STUDENT_API_URL", Backend.Url);
        Active = this;
        PlatformHooks.Install();
        // The sign-in service's part. Signing in again on this device keeps the student's id, as the server would.
        if (student != null)
            await AuthUserCache.SaveAsync(new AuthUserProfile { UserId = (await AuthUserCache.LoadAsync())?.UserId ?? Guid.NewGuid(), FullName = student });

        await Ui.InvokeAsync(() =>
        {
            // Built on the UI thread: MAUI takes the building thread's dispatcher as the app's.
            _mauiApp = MauiProgram.CreateMauiApp();
            var services = new HostServices(_mauiApp.Services, this);
            _context = new MauiContext(services);
            var app = (Application)_mauiApp.Services.GetRequiredService<IApplication>();
            IPlatformApplication.Current = new HostApplication(services, app);
            Attach(app);
            // As on a phone: the window is created (its page appears), then gets its handler, then its pages.
            var window = _window = (Window)((IApplication)app).CreateWindow(new ActivationState(_context));
            window.ModalPushing += (_, e) => Attach(e.Modal);
            Attach(window);
            ((IWindow)window).FrameChanged(new Rect(0, 0, _width, WindowHeight));
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            if (window.Page is NavigationPage nav) nav.ChildAdded += (_, e) => Attach(e.Element);
            Attach(window.Page);
            Attach(CurrentPage);
        });
        await SettleAsync();
    }

    void Attach(Element? element)
    {
        if (element is null || element.Handler is not null || _context is null) return;
        element.Handler = new HostHandler(_context, element is not NavigationPage nav ? null : (command, args) =>
        {
            // The platform's half of a push or pop: the new stack is shown, then MAUI hears it's done.
            if (command != "RequestNavigation" || args is not NavigationRequest request) return;
            foreach (var page in request.NavigationStack) Attach(page as Element);
            Ui.Dispatch(() => ((IStackNavigation)nav).NavigationFinished(request.NavigationStack));
        });
    }

    // Lays the shown page out at the window's width, so Width is set and SizeChanged runs.
    void Layout()
    {
        foreach (var page in new[] { _window?.Page, CurrentPage }.OfType<Page>().Distinct())
        {
            if (page.Width == _width && page.Height == WindowHeight) continue;
            try
            {
                ((IView)page).Measure(_width, WindowHeight);
                ((IView)page).Arrange(new Rect(0, 0, _width, WindowHeight));
            }
            catch (Exception ex) { Crash(ex); }
        }
    }

    internal Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var result = new TaskCompletionSource<bool>();
        string[] choices = args.Accept is null ? [args.Cancel] : [args.Accept, args.Cancel];
        lock (_dialogs) _dialogs.Add((new(args.Title, args.Message, choices), c => result.TrySetResult(args.Accept != null && c == args.Accept)));
        return result.Task;
    }

    internal Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
    {
        var result = new TaskCompletionSource<string>();
        var choices = (args.Buttons ?? []).Append(args.Destruction).Append(args.Cancel).OfType<string>().ToArray();
        lock (_dialogs) _dialogs.Add((new(args.Title, null, choices), c => result.TrySetResult(c)));
        return result.Task;
    }

    internal bool OpenInBrowser(string url)
    {
        lock (OpenedUrls) OpenedUrls.Add(url);
        _out.WriteLine($"[browser] {url}");
        return true;
    }

    public string Screen() => Ui.IsCurrent || _disposed ? Render() : Ui.InvokeAsync(Render, probe: true).GetAwaiter().GetResult();

    string Render()
    {
        var page = CurrentPage;
        var screen = new StringBuilder($"== {page.Title} ==\n");
        foreach (var element in Visible(page).Skip(1))
        {
            var line = element switch
            {
                Button b => $"[button: {b.Text}]",
                Label l when !string.IsNullOrWhiteSpace(l.Text) => l.Text,
                Entry e => $"[entry: {e.Text}|{e.Placeholder}]",
                WebView w => $"[web: {(w.Source as UrlWebViewSource)?.Url ?? "(html)"}]",
                MediaElement m => $"[media: {m.Source}]",
                _ => null,
            };
            if (line != null) screen.Append(line).Append('\n');
        }
        if (Dialog is { } d)
            screen.Append($"[dialog] {d.Title}{(string.IsNullOrEmpty(d.Message) ? "" : ": " + d.Message)}\n  choices: {string.Join(" | ", d.Choices)}\n");
        return screen.ToString();
    }

    static IEnumerable<Element> Visible(Element element) =>
        element is VisualElement { IsVisible: false } ? []
            : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Visible).Prepend(element);

    public Task TapAsync(string text) => ActAsync(() =>
    {
        var shown = Visible(CurrentPage).Select(e => (Element: e, Text: (e as Button)?.Text ?? (e as Label)?.Text))
            .Where(x => !string.IsNullOrWhiteSpace(x.Text)).ToList();
        var target = shown.Where(x => x.Text!.Trim() == text.Trim())
            .Concat(shown.Where(x => x.Text!.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(x => Tappable(x.Element)).FirstOrDefault(t => t != null)
            ?? throw new InvalidOperationException($"Nothing visible that can be tapped shows \"{text}\".\n{Render()}");
        if (target is Button button) ((IButtonController)button).SendClicked();
        else if (target.IsEnabled) SendTapped.Invoke(target.GestureRecognizers.OfType<TapGestureRecognizer>().First(), [target, null]);
    });

    // The nearest ancestor-or-self that takes a tap.
    static View? Tappable(Element? e)
    {
        for (; e is not null and not Page; e = e.Parent)
            if (e is Button || e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) return (View)e;
        return null;
    }

    public Task TypeAsync(string text) => ActAsync(() =>
        (Visible(CurrentPage).OfType<InputView>().FirstOrDefault() ?? throw new InvalidOperationException($"No entry is visible.\n{Render()}")).Text = text);

    public Task SetWidthAsync(double width) => ActAsync(() =>
    {
        _width = width;
        ((IWindow)_window!).FrameChanged(new Rect(0, 0, width, WindowHeight));
        Layout();
    });

    public Task BackAsync() => ActAsync(() => ((IWindow)_window!).BackButtonClicked());

    // Offline is both the OS saying so and the network being gone: the backend can't be reached.
    public Task SetOnlineAsync(bool online) => ActAsync(() =>
    {
        Online = online;
        Environment.SetEnvironmentVariable("STUDENT_API_URL", ApiUrl);
        PlatformHooks.Current.RaiseConnectivityChanged();
    });

    public async Task AnswerAsync(string choice)
    {
        (PendingDialog Dialog, Action<string> Complete) pending;
        lock (_dialogs) pending = _dialogs.Count > 0 ? _dialogs[0] : throw new InvalidOperationException("No dialog is pending.");
        var choices = pending.Dialog.Choices;
        // The filter sheet marks the active choice with "•", which a student needn't type.
        var pick = choices.FirstOrDefault(c => string.Equals(c.Trim('•', ' '), choice.Trim('•', ' '), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"\"{choice}\" is not a choice: {string.Join(" | ", choices)}");
        lock (_dialogs) _dialogs.Remove(pending);
        await Ui.InvokeAsync(() => pending.Complete(pick));
        await SettleAsync();
    }

    public async Task WaitForAsync(string text, int timeoutMs = 10000)
    {
        var clock = Stopwatch.StartNew();
        string screen;
        while (!(screen = await Ui.InvokeAsync(Render, probe: true)).Contains(text))
        {
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException($"\"{text}\" didn't show within {timeoutMs} ms.\n{screen}");
            await Task.Delay(50);
        }
    }

    // Every running timer ticks once now, as if its interval had passed.
    public void FireTimers() => Ui.InvokeAsync(() =>
    {
        UiTimer[] timers;
        lock (Ui.Timers) timers = Ui.Timers.ToArray();
        foreach (var timer in timers) timer.Fire();
    }).GetAwaiter().GetResult();

    async Task ActAsync(Action action)
    {
        if (Dialog is { } d) throw new InvalidOperationException($"A dialog is pending ({d.Title}); answer it first.");
        await Ui.InvokeAsync(action);
        await SettleAsync();
    }

    // Settled: no UI work queued or run, no HTTP request in flight and the screen unchanged for a quiet
    // moment; or a dialog waits. Capped, since a playing video never falls fully still.
    async Task SettleAsync()
    {
        var clock = Stopwatch.StartNew();
        var (quietFrom, work, last) = (TimeSpan.Zero, -1L, (string?)null);
        while (clock.Elapsed < SettleCap && !_disposed)
        {
            await Task.Delay(20);
            if (Dialog != null) return;
            if (!Ui.IsIdle || PlatformHooks.HttpInFlight > 0 || Ui.AppWork != work)
            {
                (work, quietFrom) = (Ui.AppWork, clock.Elapsed);
                continue;
            }
            var screen = await Ui.InvokeAsync(() => { Layout(); return Render(); }, probe: true);
            if (screen != last) (last, quietFrom) = (screen, clock.Elapsed);
            else if (clock.Elapsed - quietFrom >= Quiet) return;
        }
    }

    // A local port nothing listens on: requests to it fail at once, as without a network.
    static string ClosedPortUrl()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndPoint!).Port}/";
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        Ui.Stop();
        if (Backend != null) await Backend.DisposeAsync();
        _mauiApp?.Dispose();
        // A phone's process ends with the app; here the next phone shares it, so the app's static state goes too.
        foreach (var name in new[] { nameof(AppNavigation.SectionRequested), nameof(AppNavigation.SecuritySettingsRequested) })
            typeof(AppNavigation).GetField(name, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, null);
        ActiveUserTracker.CurrentUserId = null;
        IPlatformApplication.Current = null;
        Application.Current = null;
        Active = null;
        Environment.SetEnvironmentVariable("STUDENT_API_URL", null);
    }
}
