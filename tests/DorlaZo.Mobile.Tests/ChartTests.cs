/*
 * Integration tests that drive the chart, order ticket, depth, analysis and explore screens
 * through Shell navigation against the backend behind the shared app fixture, then check the rules
 * behind those screens by calling view-model members directly. Browser takes the chart web view's
 * handler so scripts the view model runs can be recorded and answered. Top, Pushed and Ticket find
 * or open pages and wait until they are current. Boot and Tf read the boot.js written beside the
 * chart HTML. Open polls the open orders by comment. The market and pending orders the ticket test
 * places are closed or deleted at its end.
 */
using System.Globalization;
using System.Text.Json;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using Microsoft.Maui;

namespace DorlaZo.Mobile.Tests;

/// <summary>Chart, order entry, depth, analysis and explore: the jobs of the trading screens, then their rules.</summary>
[Collection("app")]
public class ChartTests(TheApp app)
{
    /// <summary>Stands where the web view's platform would: records the scripts the page runs and answers them.</summary>
    sealed class Browser(Func<string, string?> answer) : IViewHandler
    {
        /// <summary>
        /// Every script passed through Invoke, in arrival order; both Invoke and Ran take its lock,
        /// so the two can run on different threads.
        /// </summary>
        public List<string> Scripts { get; } = new();
        public object? PlatformView { get; } = new();
        public IElement? VirtualView { get; private set; }
        /// <summary>
        /// Explicit interface form of VirtualView: the element cast to IView, or null when it is
        /// not a view.
        /// </summary>
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public IMauiContext? MauiContext { get; private set; }
        public bool HasContainer { get; set; }
        public object? ContainerView => null;
        public void SetMauiContext(IMauiContext c) => MauiContext = c;
        public void SetVirtualView(IElement v) => VirtualView = v;
        public void UpdateValue(string property) { }
        /// <summary>
        /// Disconnecting only clears the element; the recorded scripts stay readable.
        /// </summary>
        public void DisconnectHandler() => VirtualView = null;
        /// <summary>
        /// Reports a zero size, so this handler takes part in no layout.
        /// </summary>
        public Size GetDesiredSize(double w, double h) => new(0, 0);
        public void PlatformArrange(Rect frame) { }
        /// <summary>
        /// Only script evaluation requests are handled and any other command is ignored; whatever
        /// the answer delegate returns becomes the request's result, which is what the awaiting
        /// caller receives.
        /// </summary>
        public void Invoke(string command, object? args = null)
        {
            if (args is not EvaluateJavaScriptAsyncRequest r) return;
            lock (Scripts) Scripts.Add(r.Script);
            r.SetResult(answer(r.Script));
        }
        /// <summary>
        /// True once any script recorded so far matches; tests poll this with TheApp.Until.
        /// </summary>
        public bool Ran(Func<string, bool> match) { lock (Scripts) return Scripts.Any(match); }
    }

    /// <summary>The page on top of the current tab, under the licence notice.</summary>
    private static Page? Top()
    {
        var page = Shell.Current.CurrentPage;
        // When the notice page is current, the chain goes from the shell item through its section
        // to the shell content, whose controller exposes the page that sits under the notice.
        return page is HubLicenseNoticePage ? ((IShellContentController)Shell.Current.CurrentItem.CurrentItem.CurrentItem).Page : page;
    }

    /// <summary>
    /// Navigates, then waits until the top page has the requested type, so the final cast holds
    /// unless the page changes between the wait and the read.
    /// </summary>
    private static async Task<T> Pushed<T>(string route) where T : Page
    {
        await TheApp.Go(route);
        await TheApp.Until(() => Top() is T);
        return (T)Top()!;
    }

    /// <summary>Android's evaluateJavascript hands back the value JSON-encoded, quotes escaped as \".</summary>
    private static readonly JsonSerializerOptions AsAndroid = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Yields the timeframe stored in boot.js, or null while the source, the file or its JSON is
    /// not ready; every exception is swallowed so TheApp.Until can keep polling.
    /// </summary>
    private static string? Tf(WebView web)
    {
        try { return Boot(HtmlPath(web)).GetProperty("tf").GetString(); } catch { return null; }
    }

    /// <summary>
    /// Reads boot.js from the chart HTML's folder, drops the prefix by its length and any trailing
    /// semicolons, and parses what is left; for example "window.__BOOT = {...};" becomes "{...}".
    /// The file must begin with exactly that prefix.
    /// </summary>
    private static JsonElement Boot(string chartHtml) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(chartHtml)!, "boot.js"))["window.__BOOT = ".Length..].TrimEnd(';')).RootElement;

    /// <summary>
    /// The web view's source must be a UrlWebViewSource; the local path of its URL is the HTML file
    /// on disk.
    /// </summary>
    private static string HtmlPath(WebView web) => new Uri(((UrlWebViewSource)web.Source).Url).LocalPath;

    /// <summary>
    /// Opens markets first so the orderentry route is pushed onto that tab, and returns only after
    /// BidStr has left its "—" placeholder, that is, once a quote has arrived.
    /// </summary>
    private async Task<OrderEntryViewModel> Ticket(string query)
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/markets");
        var vm = (OrderEntryViewModel)(await Pushed<OrderEntryPage>("orderentry?" + query)).BindingContext;
        await TheApp.Until(() => vm.BidStr != "—");
        return vm;
    }

    /// <summary>
    /// Polls open orders for one comment every 50 ms, up to 100 tries. It returns once the order's
    /// presence equals present. With present false it returns null after the order has gone, and it
    /// fails the test when the tries run out.
    /// </summary>
    private async Task<Order?> Open(string comment, bool present)
    {
        for (var i = 0; ; i++)
        {
            var o = (await app.Get<ApiService>().GetOpenOrdersAsync()).FirstOrDefault(x => x.Comment == comment);
            if (o != null == present) return o;
            Assert.True(i < 100, "the order did not " + (present ? "open" : "close"));
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Not null, because Open with present true only returns after it finds the order.
    /// </summary>
    private async Task<Order> Placed(string comment) => (await Open(comment, true))!;

    [Fact]
    public async Task Chart_loads_bars_into_boot_js_pushes_ticks_saves_drawings_and_applies_a_template()
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/chart?symbol=GBPUSD");
        var page = TheApp.Page<ChartPage>();
        var vm = (ChartViewModel)page.BindingContext;
        var web = page.FindByName<WebView>("ChartWebView");
        // The drawing list the fake page hands back when the view model reads __pendingDraw.
        const string drawn = "[{\"type\":\"hline\",\"price\":1.25}]";
        // For __pendingDraw scripts the drawing text is serialized once more as a JSON string, so
        // it arrives quoted and escaped the way Android returns values; every other script gets
        // "null".
        var browser = new Browser(js => js.Contains("__pendingDraw") ? JsonSerializer.Serialize(drawn, AsAndroid) : "null");
        // The fake handler goes in before the timeframe changes, so it captures the scripts that
        // follow; the wait then lasts until boot.js has been rewritten for M15.
        await TheApp.Ui(() => { web.Handler = browser; vm.Timeframe = "M15"; });
        await TheApp.Until(() => Tf(web) == "M15");

        var html = HtmlPath(web);
        var boot = Boot(html);
        Assert.Equal("GBPUSD", boot.GetProperty("symbol").GetString());
        var bars = boot.GetProperty("bars").EnumerateArray().Select(b => b.GetProperty("time").GetInt64()).ToList();
        Assert.True(bars.Count > 10);
        // The last two bars' times are 900 seconds apart, which is one M15 step.
        Assert.Equal(900, bars[^1] - bars[^2]);
        Assert.Contains("boot.js", File.ReadAllText(html));
        // Each chart asset must be copied byte for byte from Resources/Raw in the output folder
        // into the chart HTML's folder.
        foreach (var asset in ChartAssets.AssetNames)
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", asset)), File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(html)!, asset)));

        // the licence notice covers the chart, so it is not on screen: attach as its OnAppearing does
        await TheApp.Ui(vm.Attach);
        // A backend price change has to reach the page as a pushTick script that carries the price
        // and the 900-second M15 period.
        app.Backend.SetPrice("GBPUSD", 1.23456);
        await TheApp.Until(() => browser.Ran(s => s.Contains("pushTick(1.23456,") && s.Contains(",900,5);")));

        await TheApp.Ui(() => ((IWebViewController)web).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, "app://drawsave")));
        await TheApp.Until(() => browser.Ran(s => s.Contains("__pendingDraw")));
        // PrepareChartAsync returns the chart HTML path; it is called again every 50 ms, up to 100
        // times, until the saved drawing appears in the regenerated boot.js.
        for (var i = 0; Boot(await vm.PrepareChartAsync()).GetProperty("drawings").GetArrayLength() == 0; i++)
        {
            Assert.True(i < 100, "the drawings did not come back");
            await Task.Delay(50);
        }
        // The drawing's price of 1.25 survives the save and the regeneration unchanged.
        Assert.Equal(1.25, Boot(html).GetProperty("drawings")[0].GetProperty("price").GetDouble());

        // The template is saved with M15 and sma20 on. The indicator is then turned off and the
        // timeframe moved to H4, so applying the template later has both to restore.
        await TheApp.Ui(async () =>
        {
            await vm.ToggleIndicatorCommand.ExecuteAsync("sma20");
            vm.NewTemplateName = "Scalp M15";
            await vm.SaveTemplateCommand.ExecuteAsync(null);
            await vm.ToggleIndicatorCommand.ExecuteAsync("sma20");
            vm.Timeframe = "H4";
        });
        await TheApp.Until(() => Tf(web) == "H4");
        // A second view model from the container only sees the template after it has loaded the
        // saved templates on Attach; it is detached again before the first view model applies the
        // template.
        var fresh = app.Get<ChartViewModel>();
        await TheApp.Ui(fresh.Attach);
        await TheApp.Until(() => fresh.Templates.Any(t => t.Name == "Scalp M15"));
        await TheApp.Ui(fresh.Detach);
        // Takes the last template with that name.
        await TheApp.Ui(() => vm.ApplyTemplateCommand.ExecuteAsync(fresh.Templates.Last(t => t.Name == "Scalp M15")));
        await TheApp.Until(() => Tf(web) == "M15");
        // After the template is applied, sma20 is the only indicator in boot.js.
        Assert.Equal(new[] { "sma20" }, Boot(html).GetProperty("indicators").EnumerateArray().Select(e => e.GetString()));
        await TheApp.Ui(vm.Detach);
    }

    [Fact]
    public async Task Chart_buttons_open_the_ticket_on_each_side_and_share_to_the_composer()
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/chart?symbol=USDJPY");
        var page = TheApp.Page<ChartPage>();
        await TheApp.Ui(() => ((ChartViewModel)page.BindingContext).Timeframe = "D1");
        // Takes the first button whose text matches, among all visual descendants of the chart
        // page.
        Button Btn(string text) => page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == text);

        // SELL must open the ticket as a sell and BUY as a buy, both for the chart's symbol; ".."
        // returns to the chart after each one.
        foreach (var (text, sell) in new[] { ("SELL", true), ("BUY", false) })
        {
            await TheApp.Ui(() => ((IButtonController)Btn(text)).SendClicked());
            await TheApp.Until(() => Top() is OrderEntryPage);
            var ticket = (OrderEntryViewModel)Top().BindingContext;
            Assert.Equal(("USDJPY", sell), (ticket.Symbol, ticket.IsSell));
            await TheApp.Go("..");
        }

        await TheApp.Ui(() => ((IButtonController)Btn("Share")).SendClicked());
        await TheApp.Until(() => Top() is SocialComposePage);
        // The composer's source label joins the chart's symbol and timeframe.
        Assert.Equal("USDJPY · D1", ((SocialComposeViewModel)Top().BindingContext).ChartSourceLabel);
        await TheApp.Go("..");
    }

    [Fact]
    public async Task Ticket_places_market_and_pending_orders_and_shows_the_servers_refusal()
    {
        var vm = await Ticket("symbol=EURUSD&side=buy");
        // The comment is the key that Placed uses to find this order among the open ones; leaving
        // the ticket page marks a successful submit.
        await TheApp.Ui(() => { vm.Lots = "0.03"; vm.Comment = "chart-market"; return vm.SubmitCommand.ExecuteAsync(null); });
        await TheApp.Until(() => Top() is not OrderEntryPage);
        var market = await Placed("chart-market");
        Assert.Equal(("Buy", 0.03), (market.Type, market.Lots));

        // The query alone preselects a sell stop at 1.00000, so only a comment is set before
        // submitting.
        vm = await Ticket("symbol=EURUSD&side=sell&type=stop&price=1.00000");
        await TheApp.Ui(() => { vm.Comment = "chart-stop"; return vm.SubmitCommand.ExecuteAsync(null); });
        await TheApp.Until(() => Top() is not OrderEntryPage);
        var stop = await Placed("chart-stop");
        Assert.Equal(("Sell Stop", 1.0), (stop.Type, stop.OpenPrice));

        vm = await Ticket("symbol=EURUSD&side=buy");
        // A stop loss of 9.99999 on a buy is refused with "Invalid stops": the ticket stays open
        // and not busy, and shows the message.
        await TheApp.Ui(() => { vm.StopLoss = "9.99999"; return vm.SubmitCommand.ExecuteAsync(null); });
        await TheApp.Until(() => vm.HasError);
        Assert.Equal("Invalid stops", vm.ErrorMessage);
        Assert.False(vm.IsBusy);
        Assert.IsType<OrderEntryPage>(Top());
        await TheApp.Go("..");

        // Cleanup through the hub: the market order is closed and the pending order deleted.
        var hub = app.Get<SignalRService>();
        await hub.CloseOrderAsync(market.Ticket, 0);
        await hub.DeletePendingOrderAsync(stop.Ticket);
    }

    [Fact]
    public async Task Ticket_sizes_by_risk_once_a_stop_and_a_risk_are_set_with_margin_and_risk_read_outs()
    {
        var vm = await Ticket("symbol=EURUSD&side=buy&type=limit&price=1.00000");
        var dash = app.Get<DashboardViewModel>();
        // Sizing with no stop loss set only reports an error.
        await TheApp.Ui(() => vm.SizeByRiskCommand.Execute(null));
        Assert.Equal("Set a stop loss first.", vm.ErrorMessage);
        // A risk of 0 percent gives the equity and risk error.
        await TheApp.Ui(() => { vm.StopLoss = "0.99500"; vm.RiskPercent = "0"; vm.SizeByRiskCommand.Execute(null); });
        Assert.Equal("Risk % and account equity are needed.", vm.ErrorMessage);

        // Equity is read on the UI thread in the same step as the sizing, so both see the same
        // account value.
        var equity = await TheApp.Ui(() =>
        {
            vm.TakeProfit = "1.01000";
            vm.RiskPercent = "2";
            vm.SizeByRiskCommand.Execute(null);
            return dash.Account!.Equity;
        });
        // Risk money divided by the loss per lot, where the stop distance is 1.00000 minus
        // 0.99500, or 0.005, times a contract of 100000, floored to a 0.01 step; 1e-9 keeps float
        // error from dropping a step. For example, 10000 equity gives 200 / 500 = 0.40 lots.
        var lots = Math.Floor(equity * 0.02 / (0.005 * 100000) / 0.01 + 1e-9) * 0.01;
        Assert.Equal(lots, vm.LotsValue, 6);
        // Margin is lots times 100000 times the price of 1.0, divided by the account's leverage.
        Assert.Equal($"Margin {TradingPrefs.FormatAmount(lots * 100000 * 1.0 / dash.Account!.Leverage)} USD", vm.MarginStr);
        Assert.Equal($"Max risk {TradingPrefs.FormatAmount(0.005 * lots * 100000)} USD", vm.MaxRiskStr);
        // The take profit is 0.01 away and the stop 0.005 away, giving 1 : 2.0.
        Assert.Equal("1 : 2.0", vm.RiskRewardStr);
        Assert.Equal("", vm.ErrorMessage);
        await TheApp.Ui(() => { vm.RiskPercent = "0.0001"; vm.SizeByRiskCommand.Execute(null); });
        Assert.Equal(0.01, vm.LotsValue); // below the minimum: the smallest volume
        await TheApp.Go("..");
    }

    [Fact]
    public async Task Depth_shows_the_ladder_and_a_tapped_price_starts_a_pending_order_there()
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/markets");
        var page = await Pushed<DepthPage>("depth?symbol=EURUSD");
        var vm = (DepthViewModel)page.BindingContext;
        // The ladder has five rows once the depth data has loaded.
        await TheApp.Until(() => vm.DisplayRows.Count == 5);
        var bid = await TheApp.Ui(() => app.Get<DashboardViewModel>().AllQuotes.First(q => q.Symbol == "EURUSD").BidRaw);
        var (bestBid, bestAsk) = (double.Parse(vm.DisplayRows[0].BidPriceStr, CultureInfo.InvariantCulture), double.Parse(vm.DisplayRows[0].AskPriceStr, CultureInfo.InvariantCulture));
        // The best bid must be below the best ask and within 0.01 of the dashboard's EURUSD bid.
        Assert.True(bestBid < bestAsk && Math.Abs(bestBid - bid) < 0.01);
        Assert.Equal($"{vm.DisplayRows[0].BidPriceStr} / {vm.DisplayRows[0].AskPriceStr}", vm.PriceText);
        Assert.NotEqual("—", vm.SpreadText);

        // The third level's ask, as the list shows its row and a finger taps the price.
        var row = vm.DisplayRows[2];
        // The cell is built from the list's ItemTemplate, bound to the row and parented to the
        // list, and then the tap command on the label showing the ask price runs with its
        // parameter.
        await TheApp.Ui(() =>
        {
            var list = page.GetVisualTreeDescendants().OfType<CollectionView>().Single();
            var cell = (View)list.ItemTemplate.CreateContent();
            cell.BindingContext = row;
            cell.Parent = list;
            var tap = cell.GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text == row.AskPriceStr).GestureRecognizers.OfType<TapGestureRecognizer>().Single();
            tap.Command.Execute(tap.CommandParameter);
        });
        await TheApp.Until(() => Top() is OrderEntryPage);
        var ticket = (OrderEntryViewModel)Top().BindingContext;
        // A tapped ask opens a sell limit on the same symbol, at that price string.
        Assert.Equal(("EURUSD", true, "Limit", row.AskPriceStr), (ticket.Symbol, ticket.IsSell, ticket.OrderType, ticket.PendingPrice));
        await TheApp.Go("..");
        // The second pop leaves the depth page after the first has left the ticket.
        await TheApp.Go("..");
    }

    [Fact]
    public async Task Analysis_reports_each_window_with_findings_curve_and_breakdowns()
    {
        await app.SignedIn();
        var hub = app.Get<SignalRService>();
        for (var i = 0; i < 7; i++) // quick round trips: eight deals this month, and fees a large share of the gross profit
        {
            // Each 3-lot order is closed and confirmed gone before the next opens, so Placed
            // always finds the order just placed.
            await hub.PlaceOrderAsync(new { symbol = "EURUSD", type = "Buy", lots = 3.0, comment = "chart-analysis" });
            await hub.CloseOrderAsync((await Placed("chart-analysis")).Ticket, 0);
            await Open("chart-analysis", false);
        }
        await TheApp.Go("//dashboard/markets");
        var vm = (AnalysisViewModel)(await Pushed<AnalysisPage>("analysis")).BindingContext;
        // Analysis is checked only once trades have loaded and loading has stopped.
        await TheApp.Until(() => vm.HasTrades && !vm.IsLoading);
        Assert.True(vm.HasFindings && vm.HasCurve && vm.HasMonthlyBars && vm.HasWeekdayBars && vm.HasHourBars && vm.HasPerTradeBars);
        Assert.Contains(vm.SymbolRows, r => r.Symbol == "EURUSD");
        Assert.True(vm.HasAssetClassChart && vm.HasSymbolChart);

        // Each window command reloads the analysis; the 3M and All windows show a curve note about
        // balance and deposits.
        await TheApp.Ui(() => vm.Show3MCommand.ExecuteAsync(null));
        Assert.StartsWith("Balance, deposits", vm.CurveNote);
        await TheApp.Ui(() => vm.Show1YCommand.ExecuteAsync(null));
        Assert.True(vm.HasTrades);
        await TheApp.Ui(() => vm.ShowAllCommand.ExecuteAsync(null));
        Assert.Equal("All history", vm.WindowLabel);
        Assert.StartsWith("Balance, deposits", vm.CurveNote);
        await TheApp.Go("..");
    }

    [Fact]
    public async Task Explore_filters_the_calendar_and_shows_holidays_expirations_sentiment_and_movers()
    {
        await app.SignedIn();
        var vm = (ExploreViewModel)(await Pushed<ExploreTab>("//dashboard/explore/calendar")).BindingContext;
        // Waits for idle, runs the action on the UI thread and waits for idle again, so each
        // command's load finishes before the next one starts.
        async Task Do(Action a) { await TheApp.Until(() => !vm.IsBusy); await TheApp.Ui(a); await TheApp.Until(() => !vm.IsBusy); }

        await Do(() => { vm.ShowCalendarSectionCommand.Execute(null); vm.ShowEconTabCommand.Execute(null); });
        await Do(() => vm.ShowTodayCommand.Execute(null));
        await Do(() => vm.ShowImpAnyCommand.Execute(null));
        await Do(() => vm.RefreshCommand.Execute(null));
        // Today at any impact has two events.
        Assert.Equal(new[] { "Non-Farm Payrolls", "ECB President Speaks" }, vm.Events.Select(e => e.Event));
        await Do(() => vm.ShowImpHighCommand.Execute(null));
        // High impact leaves only the payrolls release, and the high-impact and currency counts
        // drop to 1.
        Assert.Equal(("Non-Farm Payrolls", "1", "1"), (Assert.Single(vm.Events).Event, vm.StatHighImpactStr, vm.StatCurrenciesStr));
        await Do(() => vm.ShowTomorrowCommand.Execute(null));
        // Tomorrow has no events, so the calendar reports itself empty.
        Assert.True(vm.EconEmpty);
        await Do(() => { vm.ShowTodayCommand.Execute(null); vm.ShowImpAnyCommand.Execute(null); });

        await Do(() => { vm.RefreshCommand.Execute(null); vm.ShowHolidaysTabCommand.Execute(null); }); // switched while the calendar still loads
        Assert.Contains(vm.Holidays, h => h.Name == "Bank Holiday");
        await Do(() => vm.ShowExpiryTabCommand.Execute(null));
        Assert.Contains(vm.Expirations, x => x.Symbol == "US30" && x.Kind == "rollover");
        await Do(() => vm.ShowEconTabCommand.Execute(null));

        await TheApp.Ui(() => vm.ShowSentimentSectionCommand.Execute(null));
        // Sentiment and movers load separately, each with its own busy flag and six rows expected.
        await TheApp.Until(() => vm.SentimentRows.Count == 6 && !vm.SentimentBusy);
        await TheApp.Ui(() => vm.ShowMoversSectionCommand.Execute(null));
        await TheApp.Until(() => vm.Movers.Count == 6 && !vm.MoversBusy);
        await TheApp.Ui(() => vm.ShowCalendarSectionCommand.Execute(null));
    }

    [Fact]
    public async Task Lots_snap_to_the_symbols_step_and_stay_inside_its_limits()
    {
        await app.SignedIn();
        var vm = app.Get<OrderEntryViewModel>();
        await TheApp.Ui(() => { vm.Symbol = "US30"; return vm.RefreshQuoteAsync(); });
        // US30 case: 0.05 rises to the 0.1 minimum, 0.26 snaps to 0.3, and 500 is capped at 100.
        Assert.Equal(new[] { 0.1, 0.3, 100 }, new[] { 0.05, 0.26, 500 }.Select(vm.ClampLots));
        // Stepping down from the minimum stays at 0.10, and stepping up adds one 0.1 step.
        await TheApp.Ui(() => { vm.Lots = "0.1"; vm.StepDownCommand.Execute(null); });
        Assert.Equal("0.10", vm.Lots);
        await TheApp.Ui(() => vm.StepUpCommand.Execute(null));
        Assert.Equal("0.20", vm.Lots);

        await TheApp.Ui(() => { vm.Symbol = "EURUSD"; return vm.RefreshQuoteAsync(); });
        // EURUSD case: 0.001 rises to 0.01, 0.123 snaps down to 0.12, and 80 is capped at 50.
        Assert.Equal(new[] { 0.01, 0.12, 50 }, new[] { 0.001, 0.123, 80 }.Select(vm.ClampLots));
    }

    [Fact]
    public async Task Pending_prices_must_sit_on_the_right_side_of_the_quote()
    {
        await app.SignedIn();
        var vm = app.Get<OrderEntryViewModel>();
        await TheApp.Ui(() => { vm.Symbol = "EURUSD"; return vm.RefreshQuoteAsync(); });
        // Sets side, type and price, then returns the check's message; null means the price is
        // accepted.
        string? Check(bool sell, string type, string price)
        {
            vm.IsSell = sell; vm.OrderType = type; vm.PendingPrice = price;
            return vm.CheckPendingPrice();
        }
        // With the EURUSD quote between 0.5 and 5, a buy limit passes at 0.5 and a buy stop at 5,
        // and sells are the mirror image. A stop with an empty price is refused, while a market
        // order passes without a price.
        var results = await TheApp.Ui(() => new[]
        {
            Check(false, "Limit", "0.5"), Check(false, "Limit", "5"), Check(false, "Stop", "5"), Check(false, "Stop", "0.5"),
            Check(true, "Limit", "5"), Check(true, "Limit", "0.5"), Check(true, "Stop", "0.5"), Check(true, "Stop", "5"),
            Check(true, "Stop", ""), Check(true, "Market", ""),
        });
        Assert.Equal(new[] { true, false, true, false, true, false, true, false, false, true }, results.Select(r => r == null));
        Assert.StartsWith("A buy limit must be below the ask", results[1]);
        Assert.StartsWith("A sell stop must be below the bid", results[7]);

        // Submitting a buy limit above the ask is stopped by the same check before the ticket goes
        // busy.
        await TheApp.Ui(() => { Check(false, "Limit", "5"); return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.False(vm.IsBusy);
        Assert.StartsWith("A buy limit must be below", vm.ErrorMessage);
    }

    [Fact]
    public async Task Depth_sums_volumes_from_the_best_price_and_picks_limit_or_stop_by_side()
    {
        await app.SignedIn();
        var vm = app.Get<DepthViewModel>();
        // Three bid levels and a single ask level, so the ladder has rows where the ask side is
        // empty.
        var book = new BookSnapshotDto
        {
            Bids = { new() { Price = 1.1000, Volume = 1 }, new() { Price = 1.0999, Volume = 2 }, new() { Price = 1.0998, Volume = 3 } },
            Asks = { new() { Price = 1.1002, Volume = 4 } },
        };
        await TheApp.Ui(() => vm.Apply(book, null));

        // Bid volumes add up from the best price down: 1, 1+2, 1+2+3; the ask shows 4 and then
        // blanks where no level exists.
        Assert.Equal(new[] { "1", "3", "6" }, vm.DisplayRows.Select(r => r.BidVolStr));
        Assert.Equal(new[] { "4", "", "" }, vm.DisplayRows.Select(r => r.AskVolStr));
        // A row with no ask level offers no ask price to pick.
        Assert.Null(vm.DisplayRows[1].AskPick);
        // Percentages are taken against the largest running total on either side, 6: bid 1/6 and
        // 6/6, ask 4/6.
        Assert.Equal(new[] { 1 / 6.0 * 100, 100 }, new[] { vm.DisplayRows[0].BidVolPct, vm.DisplayRows[2].BidVolPct });
        Assert.Equal(4 / 6.0 * 100, vm.DisplayRows[0].AskVolPct, 6);
        // The spread of 1.1002 minus 1.1000 reads as 20 at five decimals, and the mid price 1.1001
        // is shown with five decimals.
        Assert.Equal(("20", "1.10010"), (vm.SpreadText, vm.MidPriceText));
        // Against a bid of 1.1000 and an ask of 1.1002, a buy below the ask is a limit and above
        // it a stop; a sell above the bid is a limit and below it a stop.
        Assert.Equal(new[] { "limit", "stop", "limit", "stop" }, new[]
        {
            vm.PendingTypeFor(new("buy", 1.1001)), vm.PendingTypeFor(new("buy", 1.1003)),
            vm.PendingTypeFor(new("sell", 1.1001)), vm.PendingTypeFor(new("sell", 1.0999)),
        });
    }

    [Fact]
    public void Analysis_windows_end_now_and_reach_back_by_calendar_months_and_years()
    {
        // From the last day of a 31-day month, one month back lands on the last day of the shorter
        // month before it, three months back on the 31st, and a year back on the same day; All
        // reaches back to the year 2000 or earlier.
        var now = new DateTime(2026, 3, 31, 10, 0, 0, DateTimeKind.Utc);
        Assert.Equal(new DateTime(2026, 2, 28, 10, 0, 0), AnalysisViewModel.WindowStart("1M", now));
        Assert.Equal(new DateTime(2025, 12, 31, 10, 0, 0), AnalysisViewModel.WindowStart("3M", now));
        Assert.Equal(new DateTime(2025, 3, 31, 10, 0, 0), AnalysisViewModel.WindowStart("1Y", now));
        Assert.True(AnalysisViewModel.WindowStart("All", now).Year <= 2000);
    }
}
