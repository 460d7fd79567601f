// Stand-ins for the phone's device services, which MAUI on plain net10.0 leaves unimplemented:
// the main thread with its dispatcher, the platform's window, touch, the clipboard, the display
// and the launcher.
// The host in example/ and the tests install them; the app's own code never does.
using System.Collections.Concurrent;
using System.Reflection;

namespace YouTubeDownloaderApp.Stubs;

// The phone's main thread: one thread that runs queued work in order. MAUI's dispatcher,
// MainThread and the app's awaits all come back to it.
public sealed class MainThreadStandIn : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    // What the queued work threw, where the phone would stop the app.
    public List<Exception> Errors { get; } = new();

    public MainThreadStandIn()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception e) { Errors.Add(e); Console.Error.WriteLine(e); }
            }
        }) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

    public IDispatcher GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

    // Runs one act on the main thread, as the phone does with a touch, and waits until it is done.
    public void Run(Action act)
    {
        var done = new TaskCompletionSource();
        Dispatch(() =>
        {
            try { act(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        done.Task.GetAwaiter().GetResult();
    }
}

// Holds the text that the user copied.
public sealed class ClipboardStandIn : IClipboard
{
    public string? Text { get; set; }
    public bool HasText => !string.IsNullOrEmpty(Text);
    public event EventHandler<EventArgs>? ClipboardContentChanged { add { } remove { } }

    public Task SetTextAsync(string? text)
    {
        Text = text;
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(Text);
}

public sealed class DisplayStandIn : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => default;
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

// Prints what it was asked to open, where the phone would hand it to another app.
public sealed class LauncherStandIn : ILauncher
{
    public List<string> Opened { get; } = new();

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());
    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File!.FullPath);

    private Task<bool> Open(string what)
    {
        Opened.Add(what);
        Console.WriteLine($"[launcher] open {what}");
        return Task.FromResult(true);
    }
}

// The platform's window: it carries the app's services, from which Shell makes its pages.
public sealed class WindowHandlerStandIn(IServiceProvider services) : IElementHandler
{
    public IMauiContext MauiContext { get; private set; } = new MauiContext(services);
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public void SetMauiContext(IMauiContext context) => MauiContext = context;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args) { }
    public void DisconnectHandler() { }
}

public static class DeviceStandIns
{
    public static MainThreadStandIn MainThread { get; } = new();
    public static ClipboardStandIn Clipboard { get; } = new();
    public static DisplayStandIn Display { get; } = new();
    public static LauncherStandIn Launcher { get; } = new();

    // MAUI keeps these setters internal; only this stand-in reaches them.
    public static void Install()
    {
        DispatcherProvider.SetCurrent(MainThread);
        SetInternal(typeof(Microsoft.Maui.ApplicationModel.MainThread), "SetCustomImplementation",
            (Func<bool>)(() => !MainThread.IsDispatchRequired), (Action<Action>)(a => MainThread.Dispatch(a)));
        SetInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", Clipboard);
        SetInternal(typeof(DeviceDisplay), "SetCurrent", Display);
        SetInternal(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", Launcher);
    }

    // A finger's tap on a view, as the platform reports it to the view's tap recognizer.
    public static void Tap(View view) =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(view.GestureRecognizers.OfType<TapGestureRecognizer>().First(), [view, null]);

    private static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);
}
