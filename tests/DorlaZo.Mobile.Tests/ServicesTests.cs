/*
 * Exercises the app's services, resolved from its container, against the running backend: token
 * refresh, hub quotes across reconnects, resume after sleep, fan-out of a refused trade, and the
 * licence notice. Waiter and Within give a one-shot signal with a 10-second limit, and Tag makes a
 * unique order comment for each run. Tests that change backend settings or subscribe to service
 * events undo this in finally blocks, because the app is shared across the collection.
 */
using System.Collections.Concurrent;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using DorlaZo.StandIn.Platform;

namespace DorlaZo.Mobile.Tests;

/// <summary>The app's services as the program joins them (from its DI), against the backend stand-in.</summary>
[Collection("app")]
public class ServicesTests(TheApp app)
{
    private static string Tag() => "svc-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Continuations run asynchronously, so the event handler that completes the source does not
    /// run the awaiting test code inline.
    /// </summary>
    private static TaskCompletionSource<T> Waiter<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static Task<T> Within<T>(TaskCompletionSource<T> w) => w.Task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task A_call_made_after_the_access_token_expired_succeeds_through_the_refresh()
    {
        await app.SignedIn();
        var api = app.Get<ApiService>();
        var life = app.Backend.AccessTokenLifetime;
        string? stale;
        try
        {
            // Signing in while the lifetime is one second gives a token that expires during the
            // delay below.
            app.Backend.AccessTokenLifetime = TimeSpan.FromSeconds(1);
            await api.LoginAsync(TheApp.Login, TheApp.Password, "");
            stale = api.AccessToken;
        }
        finally { app.Backend.AccessTokenLifetime = life; } // tokens issued from now on (refreshes) last as usual
        await Task.Delay(2100); // the token's exp (whole seconds) has passed

        // The call must notice the expired token, refresh it and retry, returning my accounts
        // under a new access token.
        var accounts = await api.GetAccountsAsync();

        Assert.Equal(TheApp.Login, accounts?.Current);
        Assert.NotEqual(stale, api.AccessToken);
        Assert.Equal(TheApp.Login, api.CurrentLogin);
    }

    [Fact]
    public async Task Quotes_arrive_over_the_hub_after_subscribing_and_again_after_the_hubs_reconnect()
    {
        await app.SignedIn();
        var hub = app.Get<SignalRService>();
        var start = (await app.Get<ApiService>().GetQuoteAsync("USDJPY"))!.Bid;
        var seen = new ConcurrentQueue<Quote>();
        Action<Quote> on = seen.Enqueue;
        hub.QuoteReceived += on;
        try
        {
            await hub.SubscribeAsync("USDJPY");
            // A bid 0.5 above the start, rounded to three places, stands out in the queue. The
            // match allows 0.0005 for rounding.
            var bid = Math.Round(start + 0.5, 3);
            app.Backend.SetPrice("USDJPY", bid);
            await TheApp.Until(() => seen.Any(q => q.Symbol == "USDJPY" && Math.Abs(q.Bid - bid) < 0.0005));

            // Reconnecting opens new sockets; the server forgets subscriptions per socket.
            await hub.DisconnectAsync();
            // Clearing the queue means only quotes that arrive after the reconnect count, which
            // shows the subscription was restored.
            seen.Clear();
            await hub.ConnectAsync();
            Assert.True(hub.IsConnected);
            await TheApp.Until(() => seen.Any(q => q.Symbol == "USDJPY"));
        }
        finally
        {
            hub.QuoteReceived -= on;
            app.Backend.SetPrice("USDJPY", start);
        }
    }

    [Fact]
    public async Task Coming_back_to_the_app_reconnects_the_hubs_once_without_reporting_a_drop()
    {
        await app.SignedIn();
        var hub = app.Get<SignalRService>();
        var events = new ConcurrentQueue<string>();
        Action<bool> onLink = up => events.Enqueue(up ? "up" : "down");
        Action<Account> onSnapshot = _ => events.Enqueue("snapshot");
        hub.ConnectionChanged += onLink;
        hub.AccountSnapshot += onSnapshot;
        try
        {
            // Sleep and then Resume must cause exactly one reconnect: an up event, one account
            // snapshot and no down event.
            await PhonePlatform.Sleep();
            await PhonePlatform.Resume();
            await TheApp.Until(() => events.Contains("up"));
            await Task.Delay(1500); // a needless reconnect would follow after its 1 s back-off

            Assert.DoesNotContain("down", events);
            Assert.Single(events, "snapshot");
            Assert.True(hub.IsConnected);
        }
        finally
        {
            hub.ConnectionChanged -= onLink;
            hub.AccountSnapshot -= onSnapshot;
        }
    }

    [Fact]
    public async Task A_trade_the_server_refuses_reaches_the_trade_alerts_and_the_inbox_with_its_reason()
    {
        await app.SignedIn();
        var alerts = app.Get<TradeAlerts>();
        var inbox = app.Get<NotificationInbox>();
        var raised = Waiter<string>();
        Action<string> on = m => raised.TrySetResult(m);
        alerts.Raised += on;
        try
        {
            // Zero lots makes the server refuse the order. The reason must reach the alert event,
            // LastError, the inbox as trade_error and a "Trade rejected" dialog.
            await app.Get<SignalRService>().PlaceOrderAsync(new { symbol = "EURUSD", type = "Buy", lots = 0.0, comment = Tag() });

            Assert.Equal("Volume is missing", await Within(raised));
            Assert.Equal("Volume is missing", alerts.LastError);
            await TheApp.Until(() => inbox.Items.Any(i => i.Kind == "trade_error" && i.Message == "Volume is missing"));
            await TheApp.Until(() => { lock (PhonePlatform.Dialogs) return PhonePlatform.Dialogs.Any(d => d.Title == "Trade rejected" && d.Message == "Volume is missing"); });
        }
        finally { alerts.Raised -= on; }
    }

    [Fact]
    public async Task The_refused_licence_denies_features_and_its_notice_stays_on_top_once_over_navigation_and_leaves_the_login_uncovered()
    {
        await app.SignedIn();
        var lic = app.Get<HubLicenseService>();
        static int Notices() => Shell.Current.Navigation.ModalStack.Count(p => p is HubLicenseNoticePage);
        await TheApp.Go("//dashboard/markets"); // pages other tests pushed by route lie above the notice

        await TheApp.Until(() => lic.Loaded && PhonePlatform.CurrentPage is HubLicenseNoticePage);
        // The backend runs licensed but expired, so nothing is served and copy-trading is denied.
        Assert.Equal(("licensed", "expired", false), (lic.Mode, lic.State, lic.Serving));
        Assert.False(lic.Has("copy-trading"));

        await TheApp.Go("//dashboard/orders");
        await TheApp.Until(() => PhonePlatform.CurrentPage is HubLicenseNoticePage);
        TheApp.Page<OrdersTab>();
        await TheApp.Go("//dashboard/markets");
        await TheApp.Until(() => PhonePlatform.CurrentPage is HubLicenseNoticePage);
        // Moving between tabs keeps exactly one notice on the modal stack.
        Assert.Equal(1, await PhonePlatform.OnUi(Notices));

        var dash = app.Get<DashboardViewModel>();
        await TheApp.Ui(() => dash.LogoutCommand.ExecuteAsync(null));
        await TheApp.Until(() => PhonePlatform.CurrentPage is LoginPage);
        // Logging out removes the notice, and signing in again brings back a single one.
        Assert.Equal(0, await PhonePlatform.OnUi(Notices));

        await app.SignedIn();
        await TheApp.Until(() => PhonePlatform.CurrentPage is HubLicenseNoticePage);
        Assert.Equal(1, await PhonePlatform.OnUi(Notices));
    }
}
