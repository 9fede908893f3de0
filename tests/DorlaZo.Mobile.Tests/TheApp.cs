using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using DorlaZo.StandIn.Platform;
using DorlaZo.StandIn.Server;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.Mobile.Tests;

/// <summary>
/// The app as the program joins it: MauiProgram.CreateMauiApp() on the phone platform stand-in,
/// pointed at the backend stand-in by its setting. One app for the whole run (MAUI's statics are
/// global), shared by the tests of the "app" collection, which run one after another.
/// </summary>
public sealed class TheApp : IAsyncLifetime
{
    public const long Login = 100001;
    public const string Password = "Demo#1001";

    public RunningBackend Backend { get; private set; } = null!;
    public IServiceProvider Services { get; private set; } = null!;
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "dorlazo-tests", Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        Backend = await BackendStandIn.StartAsync();
        Environment.SetEnvironmentVariable("DORLAZO_API_BASE", Backend.BaseUrl);
        Environment.SetEnvironmentVariable("DORLAZO_REGISTER_API", Backend.BaseUrl);
        PhonePlatform.Install(DataDir);
        await StartAsync();
    }

    /// <summary>Starts the app as the phone does: a new MauiApp, its App and window.</summary>
    public async Task StartAsync()
    {
        var app = MauiProgram.CreateMauiApp();
        Services = app.Services;
        PhonePlatform.Start(app);
        await Idle();
    }

    public async Task DisposeAsync()
    {
        await PhonePlatform.Stop();
        await Backend.DisposeAsync();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Signs in on the login screen (once per app run) and waits for the dashboard.</summary>
    public async Task SignedIn()
    {
        if (Get<ApiService>().HasToken && Get<DashboardViewModel>().Account != null) return;
        await Go("//login");
        var vm = (LoginViewModel)Page<LoginPage>().BindingContext;
        await Ui(() =>
        {
            vm.UseEmail = false;
            vm.Login = Login.ToString();
            vm.Password = Password;
            return vm.SignInCommand.ExecuteAsync(null);
        });
        await Until(() => Shell.Current.CurrentState.Location.OriginalString.StartsWith("//dashboard"));
    }

    public static Task Idle() => PhonePlatform.IdleAsync();

    /// <summary>Runs on the UI thread, then waits for what it started to settle.</summary>
    public static async Task Ui(Func<Task> work)
    {
        await PhonePlatform.OnUi(work);
        await Idle();
    }

    public static async Task Ui(Action work)
    {
        await PhonePlatform.OnUi(work);
        await Idle();
    }

    public static async Task<T> Ui<T>(Func<T> work)
    {
        var r = await PhonePlatform.OnUi(work);
        await Idle();
        return r;
    }

    public static Task Go(string route) => Ui(() => Shell.Current.GoToAsync(route));

    /// <summary>The Shell's current page (under the licence notice, which covers it once signed in).</summary>
    public static T Page<T>() where T : Page
    {
        var section = Shell.Current.CurrentItem.CurrentItem;
        return Assert.IsType<T>(section.Stack.LastOrDefault(p => p != null) ?? ((IShellContentController)section.CurrentItem).Page);
    }

    /// <summary>The page on top: a page pushed by route while the notice shows lies above it.</summary>
    public static T Top<T>() where T : Page => Assert.IsType<T>(Shell.Current.CurrentPage);

    /// <summary>Waits until the probe holds: hub pushes, timers and loads arrive in their own time.</summary>
    public static async Task Until(Func<bool> probe, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await PhonePlatform.OnUi(probe))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the expected state was not reached");
            await Task.Delay(50);
        }
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<TheApp>;
