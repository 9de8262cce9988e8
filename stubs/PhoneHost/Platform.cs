// Stands in for the phone platform, which this machine lacks (MAUI on plain net10.0 has none): the UI
// thread and its dispatcher, the Essentials hooks a platform sets, and handlers that make elements "shown".
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace WelriNix.Maui.Student.PhoneHost;

// The phone's main thread: one thread with its own SynchronizationContext, and the dispatcher over it.
sealed class UiThread : SynchronizationContext, IDispatcher
{
    [ThreadStatic] static UiThread? t_current;
    readonly BlockingCollection<(Action Work, bool Probe)> _queue = new();
    readonly Thread _thread;
    int _pending;
    long _appWork;
    internal readonly HashSet<UiTimer> Timers = new();

    public UiThread(Action<Exception> onCrash)
    {
        _thread = new Thread(() =>
        {
            t_current = this;
            SetSynchronizationContext(this);
            foreach (var (work, probe) in _queue.GetConsumingEnumerable())
            {
                try { work(); } catch (Exception ex) { onCrash(ex); }
                if (!probe) Interlocked.Increment(ref _appWork);
                Interlocked.Decrement(ref _pending);
            }
        }) { IsBackground = true, Name = "phone-ui" };
        _thread.Start();
    }

    public static UiThread? OnThisThread => t_current;
    public bool IsCurrent => t_current == this;
    public bool IsIdle => Volatile.Read(ref _pending) == 0;
    // The app's work items run so far (the host's screen probes don't count): settling watches it.
    public long AppWork => Interlocked.Read(ref _appWork);

    bool Enqueue(Action work, bool probe = false)
    {
        Interlocked.Increment(ref _pending);
        try { _queue.Add((work, probe)); return true; }
        catch (InvalidOperationException) { Interlocked.Decrement(ref _pending); return false; }
    }

    public Task<T> InvokeAsync<T>(Func<T> func, bool probe = false)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Work() { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } }
        if (IsCurrent) Work();
        else if (!Enqueue(Work, probe)) done.SetException(new ObjectDisposedException("phone"));
        return done.Task;
    }

    public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return 0; });

    public void Stop()
    {
        lock (Timers) foreach (var t in Timers.ToList()) t.Stop();
        _queue.CompleteAdding();
        if (!IsCurrent) _thread.Join(TimeSpan.FromSeconds(2));
    }

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => InvokeAsync(() => d(state)).GetAwaiter().GetResult();
    public override SynchronizationContext CreateCopy() => this;
    public bool IsDispatchRequired => !IsCurrent;
    public bool Dispatch(Action action) => Enqueue(action);
    /// <summary>
    /// The returned true comes back at once, before the delay has passed, whatever the later
    /// enqueue does. MAUI's dispatchers instead report whether the work was scheduled.
    /// </summary>
    public bool DispatchDelayed(TimeSpan delay, Action action) =>
        Task.Delay(delay).ContinueWith(_ => Enqueue(action), TaskScheduler.Default) != null;
    public IDispatcherTimer CreateTimer() => new UiTimer(this);
}

// Ticks on the UI thread every Interval; Phone.FireTimers can also tick it at once.
sealed class UiTimer(UiThread ui) : IDispatcherTimer
{
    Timer? _timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler? Tick;

    public void Start()
    {
        if (IsRunning) return;
        lock (ui.Timers) ui.Timers.Add(this);
        var every = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
        _timer = new Timer(_ => ui.Dispatch(Fire), null, every, IsRepeating ? every : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        lock (ui.Timers) ui.Timers.Remove(this);
    }

    internal void Fire()
    {
        if (!IsRunning) return;
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

// What a platform fills in, set once per process and pointing at the phone started last.
sealed class PlatformHooks : IDispatcherProvider, IConnectivity, IFileSystem, ILauncher
{
    static PlatformHooks? s_hooks;
    static int s_httpInFlight;

    // HTTP requests in flight in this process: the app's calls run off the UI thread, and settling waits for them.
    public static int HttpInFlight => Volatile.Read(ref s_httpInFlight);
    public static PlatformHooks Current => s_hooks ?? throw new InvalidOperationException("No phone has started.");

    public static void Install()
    {
        if (s_hooks != null) return;
        var hooks = s_hooks = new PlatformHooks();
        DispatcherProvider.SetCurrent(hooks);
        SetInternal(typeof(MainThread), "SetCustomImplementation",
            (Func<bool>)(() => Phone.Active?.Ui.IsCurrent == true), (Action<Action>)(a => Phone.Active?.Ui.Dispatch(a)));
        SetInternal(typeof(Connectivity), "SetCurrent", hooks);
        SetInternal(typeof(FileSystem), "SetCurrent", hooks);
        SetInternal(typeof(Launcher), "SetDefault", hooks);
        ActivitySource.AddActivityListener(new ActivityListener
        {
            ShouldListenTo = source => source.Name == "System.Net.Http",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStarted = _ => Interlocked.Increment(ref s_httpInFlight),
            ActivityStopped = _ => Interlocked.Decrement(ref s_httpInFlight),
        });
    }

    static void SetInternal(Type type, string method, params object[] args) =>
        (type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)
         ?? throw new MissingMethodException(type.FullName, method)).Invoke(null, args);

    static Phone Phone => Phone.Active ?? throw new InvalidOperationException("No phone is running.");

    public IDispatcher? GetForCurrentThread() => UiThread.OnThisThread;

    bool Online => Phone.Active?.Online ?? true;
    public NetworkAccess NetworkAccess => Online ? NetworkAccess.Internet : NetworkAccess.None;
    /// <summary>
    /// Online here means one Wi-Fi profile, and offline means none. A real platform reports
    /// whatever connections the device has.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => Online ? [ConnectionProfile.WiFi] : [];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
    public void RaiseConnectivityChanged() => ConnectivityChanged?.Invoke(this, new(NetworkAccess, ConnectionProfiles));

    public string AppDataDirectory => Phone.DataDir;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Phone.DataDir, "cache")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

    /// <summary>
    /// Reports true for every URI in this stub, whereas MAUI's launcher asks the platform whether
    /// some app can handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Phone.OpenInBrowser(uri.OriginalString));
    /// <summary>
    /// A file request is turned into a URI and sent to the same browser path, whereas MAUI's
    /// launcher hands the file to an app on the device.
    /// </summary>
    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File!.FullPath));
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

// The app's services as a platform's MauiContext holds them, plus the dialogs, which the phone shows.
sealed class HostServices(IServiceProvider inner, Phone phone) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => serviceType == typeof(IDispatcher) ? phone.Ui : inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)phone.ShowAlert,
        "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)phone.ShowActionSheet,
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No {serviceType} keyed {serviceKey}.");
}

sealed record HostApplication(IServiceProvider Services, IApplication Application) : IPlatformApplication;

// A handler with no native view: enough for MAUI to count the element as on screen (IsPlatformEnabled).
sealed class HostHandler(IMauiContext context, Action<string, object?>? onInvoke = null) : IViewHandler
{
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public IMauiContext? MauiContext { get; private set; } = context;
    public object? PlatformView => null;
    public object? ContainerView => null;
    public bool HasContainer { get; set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    /// <summary>
    /// Property changes are ignored here, whereas a real MAUI handler maps each one onto its native
    /// view.
    /// </summary>
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) => onInvoke?.Invoke(command, args);
    /// <summary>
    /// Returns the constraints themselves as the size, where a real handler measures its native
    /// view.
    /// </summary>
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => new(widthConstraint, heightConstraint);
    public void PlatformArrange(Rect frame) { }

    public void DisconnectHandler()
    {
        var view = VirtualView;
        VirtualView = null;
        if (view?.Handler == this) view.Handler = null;
    }
}
