// Stand-in for the phone platform (Android) that MAUI runs on here; not a real device.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace DorlaZo.StandIn.Platform;

/// <summary>
/// The phone the app runs on: a UI thread, storage, device facts and a screen (window) without pixels.
/// Call <see cref="Install"/> before building the MauiApp, then <see cref="Start(MauiApp)"/>.
/// </summary>
public static class PhonePlatform
{
    static UiThread? _ui;
    static UiDispatcher? _dispatcher;
    static StandInContext? _windowContext;
    static readonly HashSet<object> _failedContent = new(ReferenceEqualityComparer.Instance);

    /// <summary>The UI thread (created by Install).</summary>
    public static UiThread Ui => _ui ?? throw new InvalidOperationException("PhonePlatform.Install was not called.");
    public static IDispatcher Dispatcher => _dispatcher ?? throw new InvalidOperationException("PhonePlatform.Install was not called.");

    /// <summary>Folder where the phone keeps this app's data (preferences, secure storage, files, cache).</summary>
    public static string DataDir { get; private set; } = "";

    /// <summary>The "app package" that FileSystem.OpenAppPackageFileAsync reads. Default: entry assembly folder
    /// (first its Resources/Raw, then the folder itself).</summary>
    public static string? PackageDir { get; set; }

    /// <summary>The phone's system theme (AppInfo.RequestedTheme).</summary>
    public static AppTheme SystemTheme { get; set; } = AppTheme.Dark;

    public static Uri? LastOpenedUri { get; internal set; }
    public static List<Uri> OpenedUris { get; } = new();
    public static string? ClipboardText { get; set; }
    /// <summary>Path of the photo the next PickPhotoAsync hands back (then reset); null = the user cancels.</summary>
    public static string? NextPickedPhoto { get; set; }
    internal static int hapticCount;
    public static int HapticCount => Volatile.Read(ref hapticCount);

    /// <summary>Every dialog shown so far (lock it to read while the app runs).</summary>
    public static List<DialogRecord> Dialogs { get; } = new();
    /// <summary>Answers for the next dialogs: bool (alert), button text or index (action sheet), text (prompt).</summary>
    public static ConcurrentQueue<object?> Answers { get; } = new();
    public static event Action<DialogRecord>? DialogShown;
    /// <summary>Asked for the answer when none is queued (the host asks its user): kind, title, message, buttons.</summary>
    public static Func<DialogKind, string?, string?, IReadOnlyList<string>, Task<object?>>? Ask { get; set; }
    internal static void RaiseDialogShown(DialogRecord r) => DialogShown?.Invoke(r);

    /// <summary>Exceptions that escaped work on the UI thread (on a phone: a crash).</summary>
    public static List<Exception> Errors { get; } = new();
    public static event Action<Exception>? UnhandledException;

    internal static void Report(Exception e)
    {
        lock (Errors) Errors.Add(e);
        if (UnhandledException != null) UnhandledException(e);
        else Console.Error.WriteLine($"[phone] unhandled on UI thread: {e}");
    }

    public static Application? App { get; private set; }
    public static Window? Window { get; private set; }
    public static IServiceProvider? Services { get; private set; }

    /// <summary>Installs the phone: UI thread + dispatcher, and the Essentials implementations, data kept under dataDir.</summary>
    public static void Install(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        if (_ui == null)
        {
            _ui = new UiThread();
            _dispatcher = new UiDispatcher(_ui);
            _ui.AfterWork += Sync;
        }
        DispatcherProvider.SetCurrent(_dispatcher);
        Hook(typeof(MainThread), "SetCustomImplementation", new Func<bool>(() => _ui.IsCurrent), new Action<Action>(_ui.Post));
        Hook(typeof(Preferences), "SetDefault", new StandInPreferences(new JsonStore(Path.Combine(DataDir, "preferences.json"))));
        Hook(typeof(SecureStorage), "SetDefault", new StandInSecureStorage(new JsonStore(Path.Combine(DataDir, "securestorage.json"))));
        Hook(typeof(FileSystem), "SetCurrent", new StandInFileSystem(DataDir));
        Hook(typeof(AppInfo), "SetCurrent", new StandInAppInfo());
        Hook(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
        Hook(typeof(HapticFeedback), "SetDefault", new StandInHaptics());
        var launcher = new StandInLauncher();
        Hook(typeof(Launcher), "SetDefault", launcher);
        Hook(typeof(Browser), "SetDefault", launcher);
        Hook(typeof(Clipboard), "SetDefault", new StandInClipboard());
        Hook(typeof(MediaPicker), "SetDefault", new StandInMediaPicker());
    }

    static void Hook(Type type, string method, params object[] args)
    {
        var m = type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, method);
        m.Invoke(null, args);
    }

    internal static IEnumerable<string> PackageDirs()
    {
        if (PackageDir != null) { yield return PackageDir; yield break; }
        var baseDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) is { Length: > 0 } d ? d : AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Resources", "Raw");
        yield return baseDir;
    }

    // ---------------------------------------------------------------- the screen

    /// <summary>Starts the app like the phone's launcher: resolves IApplication, gives it a window and shows it.</summary>
    public static Window Start(MauiApp mauiApp) => Start(mauiApp.Services);

    public static Window Start(IServiceProvider services) =>
        OnUi(() => StartCore(services, () => (Application)services.GetRequiredService<IApplication>())).GetAwaiter().GetResult();

    /// <summary>Starts an Application object made by the caller (services: the MauiApp's, for DI of pages).</summary>
    public static Window Start(Application app, IServiceProvider services) =>
        OnUi(() => StartCore(services, () => app)).GetAwaiter().GetResult();

    sealed class PlatformApp(IServiceProvider services) : IPlatformApplication
    {
        public IServiceProvider Services => services;
        public IApplication Application => App!;
    }

    static Window StartCore(IServiceProvider services, Func<Application> makeApp)
    {
        if (Window != null) throw new InvalidOperationException("The app was already started.");
        DispatcherProvider.SetCurrent(_dispatcher);
        var appServices = new PlatformServices(services);
        Services = appServices;
        IPlatformApplication.Current = new PlatformApp(appServices);
        var app = makeApp();
        App = app;
        app.Handler = new StandInHandler(new StandInContext(appServices));
        // A page that joins the shown window gets its handler at once (as a renderer would give it a view),
        // so that dialogs it opens right away are not left pending; so does a web view, so that its scripts end.
        app.DescendantAdded += (_, e) => { if (e.Element is Page or WebView && Window?.Handler != null) Attach(e.Element); };

        var scope = services.CreateScope();
        _windowContext = new StandInContext(new PlatformServices(scope.ServiceProvider));
        foreach (var s in scope.ServiceProvider.GetServices<IMauiInitializeScopedService>())
            s.Initialize(scope.ServiceProvider);
        DispatcherProvider.SetCurrent(_dispatcher); // MAUI's init may have put back the provider it captured
        var window = (Window)((IApplication)app).CreateWindow(new ActivationState(_windowContext));
        Window = window;
        window.Handler = new StandInHandler(_windowContext);
        window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) Sync(); };
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        Sync();
        return window;
    }

    /// <summary>Closes the window (Window.Destroying) and forgets the app, so that Start can run again.</summary>
    public static Task Stop() => OnUi(() =>
    {
        if (Window is IWindow w) w.Destroying();
        Window = null;
        App = null;
        Services = null;
        _windowContext = null;
        _failedContent.Clear();
        IPlatformApplication.Current = null;
    });

    /// <summary>The app goes to the background (Android onPause/onStop): App.OnSleep.</summary>
    public static Task Sleep() => OnUi(() =>
    {
        var w = (IWindow)Window!;
        w.Deactivated();
        w.Stopped();
    });

    /// <summary>The app comes back (Android onRestart/onResume): App.OnResume.</summary>
    public static Task Resume() => OnUi(() =>
    {
        var w = (IWindow)Window!;
        w.Resumed();
        w.Activated();
    });

    /// <summary>What the platform's renderers would do: every page on screen gets a (stand-in) handler,
    /// and the Shell's current content page is created.</summary>
    static void Sync()
    {
        var window = Window;
        if (window?.Page is not { } root || _windowContext == null) return;
        Attach(root);
        if (root is Shell shell) SyncShell(shell);
        if (root is NavigationPage np) foreach (var p in np.Navigation.NavigationStack) Attach(p);
        foreach (var m in window.Navigation.ModalStack)
        {
            Attach(m);
            if (m is NavigationPage mnp) foreach (var p in mnp.Navigation.NavigationStack) Attach(p);
            if (m is Shell ms) SyncShell(ms);
        }
    }

    static void SyncShell(Shell shell)
    {
        var section = shell.CurrentItem?.CurrentItem;
        if (section?.CurrentItem is IShellContentController content && !_failedContent.Contains(content))
        {
            try { Attach(content.GetOrCreateContent()); }
            catch (Exception e) { _failedContent.Add(content); Report(e); }
        }
        if (section != null)
            foreach (var p in section.Navigation.NavigationStack) Attach(p);
    }

    static void Attach(Element? e)
    {
        if (e == null || e.Handler != null || _windowContext == null) return;
        e.Handler = new StandInHandler(_windowContext);
    }

    /// <summary>The page on top: the modal stack's top, else the Shell's current page, else the window's page.</summary>
    public static Page? CurrentPage
    {
        get
        {
            var w = Window;
            if (w == null) return null;
            var modal = w.Navigation.ModalStack;
            var top = modal.Count > 0 ? modal[^1] : w.Page;
            return top switch
            {
                Shell s => s.CurrentPage ?? (s.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.Page,
                NavigationPage n => n.CurrentPage,
                _ => top,
            };
        }
    }

    // ---------------------------------------------------------------- running code on the UI thread

    public static Task OnUi(Action action) => OnUi(() => { action(); return 0; });

    public static Task<T> OnUi<T>(Func<T> func)
    {
        if (Ui.IsCurrent) return Task.FromResult(func());
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Ui.Post(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task;
    }

    public static Task OnUi(Func<Task> func) => OnUi(async () => { await func(); return 0; });

    public static Task<T> OnUi<T>(Func<Task<T>> func)
    {
        if (Ui.IsCurrent) return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Ui.Post(async () =>
        {
            try { tcs.SetResult(await func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task;
    }

    /// <summary>Waits until the UI thread has had nothing to do for <paramref name="quiet"/> (default 50 ms),
    /// or until <paramref name="timeout"/> (default 10 s) passes. Returns false on timeout.</summary>
    public static async Task<bool> IdleAsync(TimeSpan? quiet = null, TimeSpan? timeout = null)
    {
        var q = quiet ?? TimeSpan.FromMilliseconds(50);
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        var idleSince = DateTime.MaxValue;
        while (DateTime.UtcNow < end)
        {
            if (Ui.IsIdle)
            {
                if (idleSince == DateTime.MaxValue) idleSince = DateTime.UtcNow;
                else if (DateTime.UtcNow - idleSince >= q) return true;
            }
            else idleSince = DateTime.MaxValue;
            await Task.Delay(5).ConfigureAwait(false);
        }
        return false;
    }
}
