/*
 * Drives the signed-in app against the running backend and checks its quotes, symbol sheet,
 * account, positions, pending orders, history and More tab, plus the pure formatting and
 * validation rules underneath them. The jobs place orders over the trading hub and move prices
 * with app.Backend.SetPrice, then wait with TheApp.Until for the app's view models to catch up,
 * because hub updates arrive asynchronously. View model reads and command calls go through
 * TheApp.Ui. All tests in the xUnit collection "app" get the same app, so each test restores what
 * it changed (account, tab, language, theme, open orders) in a finally block.
 */
using System.Globalization;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using DorlaZo.StandIn.Platform;

namespace DorlaZo.Mobile.Tests;

/// <summary>Quotes, the symbol sheet, the account, positions and orders, history and the More tab.</summary>
[Collection("app")]
public class MarketsTests(TheApp app)
{
    /// <summary>
    /// Resolved through app.Get on every use; Place, Find and the waits all read the open orders
    /// and quotes from this view model.
    /// </summary>
    private DashboardViewModel Dash => app.Get<DashboardViewModel>();

    /// <summary>Places an order over the trading hub and waits for it in the app's open orders.</summary>
    private async Task<Order> Place(string symbol, string type, double lots, double price = 0)
    {
        // Tickets already open are recorded first, so a second order with the same symbol and type
        // is not mistaken for an earlier one.
        var known = await TheApp.Ui(() => Dash.OpenOrders.Select(o => o.Ticket).ToHashSet());
        await app.Get<SignalRService>().PlaceOrderAsync(new { symbol, type, lots, price });
        Order? o = null;
        // Polls until a ticket outside the snapshot appears with the same symbol and type string
        // ("Buy", "Buy Limit", ...); the assignment inside the condition keeps the match for the
        // return.
        await TheApp.Until(() => (o = Dash.OpenOrders.FirstOrDefault(x => !known.Contains(x.Ticket) && x.Symbol == symbol && x.Type == type)) != null);
        return o!;
    }

    /// <summary>
    /// Returns null once the ticket is no longer among the open orders, which lets callers check
    /// whether a close or delete has gone through.
    /// </summary>
    private Task<Order?> Find(int ticket) => TheApp.Ui(() => Dash.OpenOrders.FirstOrDefault(o => o.Ticket == ticket));

    /// <summary>
    /// Fails the test unless the page's binding context is exactly T, and returns it already cast.
    /// </summary>
    private static T Vm<T>(Page page) => Assert.IsType<T>(page.BindingContext);

    /// <summary>
    /// Parsed with the invariant culture, so a value such as "1.08500" reads the same under any
    /// thread culture.
    /// </summary>
    private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// VisibleQuotes also holds non-quote rows such as SectionHeaderRow; OfType drops them so only
    /// symbol names are compared.
    /// </summary>
    private static string[] Shown(DashboardViewModel vm) => vm.VisibleQuotes.OfType<QuoteItem>().Select(q => q.Symbol).ToArray();

    [Fact]
    public async Task Quotes_tick_live_and_filter_by_rail_and_search_with_top_movers()
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/markets");
        var vm = Vm<DashboardViewModel>(TheApp.Page<QuotesTab>());
        // Waiting for five movers before checking them also ensures the first quote list has
        // loaded; each mover's daily change ends in a percent sign.
        await TheApp.Until(() => vm.AllQuotes.Any(q => q.Symbol == "EURUSD") && vm.VisibleMovers.Count == 5);
        Assert.All(vm.VisibleMovers, m => Assert.EndsWith("%", m.DailyStr));

        // The tab on screen streams (here the licence notice covers it, and its leaving stopped the stream).
        await TheApp.Ui(() => vm.StartAsync());
        var eur = vm.AllQuotes.First(q => q.Symbol == "EURUSD");
        // Moves the bid up by 0.003 and rounds it to the 5 digits EURUSD quotes in; SetPrice
        // applies it under the backend's gate, the same lock HTTP requests wait on.
        var target = Math.Round(eur.BidRaw + 0.003, 5);
        app.Backend.SetPrice("EURUSD", target);
        await TheApp.Until(() => Math.Abs(eur.BidRaw - target) < 0.0005 && eur.TickDirection == 1);

        await TheApp.Ui(() => vm.SelectRailCommand.Execute("metals"));
        Assert.Equal(new[] { "XAUUSD" }, Shown(vm));
        await TheApp.Ui(() => vm.SelectRailCommand.Execute("forex"));
        Assert.Contains("EURUSD", Shown(vm));
        Assert.DoesNotContain("XAUUSD", Shown(vm));
        // Selecting the rail that is already active runs the command again; the test then expects
        // Price mode and section header rows back in the list.
        await TheApp.Ui(() => vm.SelectRailCommand.Execute("forex"));
        Assert.Equal(DashboardViewModel.Price, vm.SelectedMode);
        Assert.Contains(vm.VisibleQuotes, r => r is SectionHeaderRow);

        await TheApp.Ui(() => { vm.ToggleSearchCommand.Execute(null); vm.SearchText = "gold"; });
        Assert.Equal(new[] { "XAUUSD" }, Shown(vm));
        // Closing the search empties SearchText and brings back the unfiltered list, checked by
        // EURUSD showing again.
        await TheApp.Ui(() => vm.ToggleSearchCommand.Execute(null));
        Assert.Equal("", vm.SearchText);
        Assert.Contains("EURUSD", Shown(vm));

        // "+" offers the symbols not yet in the favourites (this group has no watchlist, so all are listed); a pick adds one.
        await TheApp.Go("addsymbol");
        var list = TheApp.Top<AddSymbolPage>().GetVisualTreeDescendants().OfType<CollectionView>().Single();
        await TheApp.Until(() => list.ItemsSource is IList<Symbol> { Count: > 0 });
        // Picks the first offered symbol; it must not be a favourite yet, otherwise the later
        // check on the "fav" rail would prove nothing.
        var pick = ((IList<Symbol>)list.ItemsSource)[0];
        Assert.DoesNotContain(pick.Name, DashboardViewModel.Favourites);
        await TheApp.Ui(() => list.SelectedItem = pick);
        // Selecting an item makes the page navigate back by itself; the test waits for that
        // instead of navigating.
        await TheApp.Until(() => Shell.Current.CurrentPage is not AddSymbolPage);
        await TheApp.Ui(() => vm.SelectRailCommand.Execute("fav"));
        Assert.Contains(pick.Name, Shown(vm));
        await TheApp.Ui(() => vm.SelectRailCommand.Execute("fav"));
    }

    [Fact]
    public async Task A_symbol_sheet_shows_prices_range_spread_swaps_and_line_and_its_specification()
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/markets");
        var vm = Vm<DashboardViewModel>(TheApp.Page<QuotesTab>());
        await TheApp.Until(() => vm.AllQuotes.Any(q => q.Symbol == "XAUUSD"));
        // The row object is kept, so later asserts read the same QuoteItem that the sheet's load
        // and updates write to.
        var gold = await TheApp.Ui(() => vm.AllQuotes.First(q => q.Symbol == "XAUUSD"));

        await TheApp.Ui(() => vm.OpenSheetCommand.ExecuteAsync(gold));
        Assert.True(vm.IsSheetOpen);
        Assert.Equal("XAUUSD", vm.SelectedSymbol);
        // Waits for the sheet's 48-point sparkline, which is loaded after the sheet opens.
        await TheApp.Until(() => vm.SheetSparkline?.Length == 48);
        Assert.Equal("30", gold.Spread);
        Assert.True(gold.LowRaw <= gold.BidRaw && gold.BidRaw <= gold.HighRaw);
        Assert.True(gold.HasSwapData);
        // The sheet formats swaps to two decimals ("-32.50"), while the specification rows further
        // down show the raw value ("-32.5").
        Assert.Equal(("-32.50", "14.10"), (gold.SwapLong, gold.SwapShort));
        Assert.Contains(gold.BidStr, vm.SellCapsLabel);

        await TheApp.Ui(() => vm.OpenSpecCommand.ExecuteAsync(null));
        Assert.True(vm.IsSpecOpen && !vm.IsSpecLoading);
        Assert.Contains(vm.SpecRows, r => r.Label == Loc.T("symbolInfo.contractSize") && r.Value == "100");
        Assert.Contains(vm.SpecRows, r => r.Label == Loc.T("symbolInfo.swapLong") && r.Value == "-32.5");
        await TheApp.Ui(() => vm.CloseSheetCommand.Execute(null));
        Assert.False(vm.IsSheetOpen || vm.IsSpecOpen);
    }

    [Fact]
    public async Task The_account_page_shows_the_account_switches_to_a_linked_one_and_logs_out()
    {
        await app.SignedIn();
        await TheApp.Go("profile");
        var vm = Vm<DashboardViewModel>(TheApp.Top<AccountTab>());
        // Two linked accounts are expected, the current one and 100002, which the switch below
        // uses.
        await TheApp.Until(() => vm.IsConnected && vm.LinkedAccounts.Count == 2);
        var (a, pnl) = await TheApp.Ui(() => (vm.Account!, vm.TotalPnlStr));
        Assert.Equal(("Alice Moreau", TheApp.Login), (a.Name, a.Login));
        Assert.EndsWith(" USD", a.BalanceStr + a.FreeMarginStr);
        // Floating P/L is equity minus balance with "+" added when it is zero or more; for example
        // equity 10,050 and balance 10,000 give "+" followed by FormatAmount(50).
        Assert.Equal((a.Equity - a.Balance >= 0 ? "+" : "") + TradingPrefs.FormatAmount(a.Equity - a.Balance), pnl);
        Assert.True(vm.StatusText == "Connected" && vm.HasLinkedAccounts);

        // Tickets are sorted so they can be compared with the list after switching back, whatever
        // order the orders arrive in.
        var mine = await TheApp.Ui(() => vm.OpenOrders.Select(o => o.Ticket).Order().ToArray());
        try
        {
            await TheApp.Ui(() => vm.SwitchAccountCommand.ExecuteAsync(vm.LinkedAccounts.First(x => x.Login == 100002)));
            Assert.Equal(100002L, vm.Account!.Login);
            Assert.DoesNotContain(vm.OpenOrders, o => mine.Contains(o.Ticket));
            // Account 100002 trades its own four symbols; Union merges them with the favourites so
            // a symbol in both counts once, and sorting removes order from the comparison.
            Assert.Equal(new[] { "BTCUSD", "EURUSD", "US30", "XAUUSD" }.Union(DashboardViewModel.Favourites).Order(), vm.AllQuotes.Select(q => q.Symbol).Order());
        }
        finally
        {
            // The switch back sits in finally so later tests in the collection still run on the
            // main login.
            await TheApp.Ui(() => vm.SwitchAccountCommand.ExecuteAsync(vm.LinkedAccounts.First(x => x.Login == TheApp.Login)));
        }
        Assert.Equal(TheApp.Login, vm.Account!.Login);
        Assert.Equal(mine, vm.OpenOrders.Select(o => o.Ticket).Order());

        await TheApp.Ui(() => vm.LogoutCommand.ExecuteAsync(null));
        Assert.False(app.Get<ApiService>().HasToken);
        // Fails unless the login page is showing after logout; signing in again leaves the shared
        // app as the other tests expect.
        TheApp.Page<LoginPage>();
        await app.SignedIn();
    }

    [Fact]
    public async Task Positions_and_pending_orders_show_live_PL_and_open_the_close_page_from_the_order_sheet()
    {
        await app.SignedIn();
        var pos = await Place("EURUSD", "Buy", 0.1);
        var ask = await TheApp.Ui(() => Dash.AllQuotes.First(q => q.Symbol == "GBPUSD").AskRaw);
        // The Buy Limit is placed 0.02 below the ask, well away from the market, so it stays
        // pending during the test.
        var pending = await Place("GBPUSD", "Buy Limit", 0.1, Math.Round(ask - 0.02, 5));
        try
        {
            await TheApp.Go("//dashboard/orders");
            var vm = Vm<OrdersViewModel>(TheApp.Page<OrdersTab>());
            await TheApp.Ui(() => vm.SetTabCommand.Execute("positions"));
            await TheApp.Until(() => vm.Orders.Any(o => o.Ticket == pos.Ticket));
            // The "positions" tab lists only filled positions, so the pending order must not
            // appear in it.
            Assert.DoesNotContain(vm.Orders, o => o.Ticket == pending.Ticket);

            app.Backend.SetPrice("EURUSD", Math.Round(pos.OpenPrice + 0.005, 5));
            // A buy opens at the ask and is valued at the bid; the bid is moved 0.005 above the
            // open price, and the threshold of 40 sits below the full move to leave room for that
            // spread.
            await TheApp.Until(() => vm.Orders.First(o => o.Ticket == pos.Ticket).Profit > 40);

            await TheApp.Ui(() => vm.SetTabCommand.Execute("pending"));
            Assert.Contains(vm.Orders, o => o.Ticket == pending.Ticket);
            Assert.All(vm.Orders, o => Assert.True(o.IsPending));

            await TheApp.Ui(() => vm.SetTabCommand.Execute("positions"));
            // The sheet's choice is queued before the command runs, so it is already waiting when
            // the order sheet is executed.
            PhonePlatform.Answers.Enqueue(Loc.T("common.close"));
            await TheApp.Ui(() => vm.OpenOrderSheetCommand.ExecuteAsync(vm.Orders.First(o => o.Ticket == pos.Ticket)));
            var close = Vm<ClosePositionViewModel>(TheApp.Top<ClosePositionPage>());
            Assert.Equal(("EURUSD", "0.10"), (close.Symbol, close.Volume));
            Assert.Contains($"#{pos.Ticket}", close.Title);
            await TheApp.Ui(() => close.CancelCommand.ExecuteAsync(null));
            TheApp.Page<OrdersTab>();
        }
        finally
        {
            // Cleanup goes through the hub directly, so the position and the pending order are
            // removed even when an assert above fails.
            await app.Get<SignalRService>().CloseOrderAsync(pos.Ticket, 0);
            await app.Get<SignalRService>().DeletePendingOrderAsync(pending.Ticket);
        }
    }

    [Fact]
    public async Task A_position_closes_in_part_then_in_full_and_the_balance_follows()
    {
        await app.SignedIn();
        var pos = await Place("EURUSD", "Buy", 0.3);
        // Balance before the partial close; once part of the position is closed the balance must
        // differ.
        var balance = Dash.Account!.Balance;

        await TheApp.Go($"closeposition?ticket={pos.Ticket}");
        var vm = Vm<ClosePositionViewModel>(TheApp.Top<ClosePositionPage>());
        await TheApp.Ui(() => vm.SetPercentCommand.Execute("50"));
        // 50% of 0.30 lots gives 0.15, shown against the full volume as "0.15 / 0.30".
        Assert.Equal("0.15 / 0.30", vm.ClosingVolumeStr);
        await TheApp.Ui(() => vm.SubmitCommand.ExecuteAsync(null));
        Assert.False(vm.HasError);
        await TheApp.Until(() => Dash.OpenOrders.FirstOrDefault(o => o.Ticket == pos.Ticket)?.Lots == 0.15 && Dash.Account!.Balance != balance);

        balance = Dash.Account!.Balance;
        await TheApp.Go($"closeposition?ticket={pos.Ticket}");
        vm = Vm<ClosePositionViewModel>(TheApp.Top<ClosePositionPage>());
        // Opened again, the page defaults to the whole remaining 0.15 lots, so submitting closes
        // the rest.
        Assert.Equal("0.15", vm.Volume);
        await TheApp.Ui(() => vm.SubmitCommand.ExecuteAsync(null));
        await TheApp.Until(() => Dash.OpenOrders.All(o => o.Ticket != pos.Ticket) && Dash.Account!.Balance != balance);
    }

    [Fact]
    public async Task SL_TP_and_a_pending_price_change_a_pending_order_cancels_and_a_position_closes_by_its_opposite()
    {
        await app.SignedIn();
        var buy = await Place("EURUSD", "Buy", 0.1);
        await TheApp.Go($"modifyorder?ticket={buy.Ticket}");
        var vm = Vm<ModifyOrderViewModel>(TheApp.Top<ModifyOrderPage>());
        // A fresh buy opens with preset SL and TP at a 1 : 1.5 risk to reward; they are parsed and
        // saved unchanged, then matched on the order.
        Assert.Equal("1 : 1.5", vm.RiskRewardStr);
        var (sl, tp) = (Num(vm.StopLoss), Num(vm.TakeProfit));
        await TheApp.Ui(() => vm.SaveCommand.ExecuteAsync(null));
        Assert.False(vm.HasError, vm.ErrorMessage);
        await TheApp.Until(() => Dash.OpenOrders.First(o => o.Ticket == buy.Ticket) is { } o && o.StopLoss == sl && o.TakeProfit == tp);

        var ask = await TheApp.Ui(() => Dash.AllQuotes.First(q => q.Symbol == "GBPUSD").AskRaw);
        var pending = await Place("GBPUSD", "Buy Limit", 0.1, Math.Round(ask - 0.02, 5));
        await TheApp.Go($"modifyorder?ticket={pending.Ticket}");
        vm = Vm<ModifyOrderViewModel>(TheApp.Top<ModifyOrderPage>());
        Assert.True(vm.IsPending);
        var price = Math.Round(ask - 0.03, 5);
        // The trigger moves 0.03 below the ask, and both stops are cleared with "0" so they cannot
        // conflict with the new price.
        await TheApp.Ui(() => { vm.TriggerPrice = price.ToString(CultureInfo.InvariantCulture); vm.StopLoss = vm.TakeProfit = "0"; });
        await TheApp.Ui(() => vm.SaveCommand.ExecuteAsync(null));
        await TheApp.Until(() => Dash.OpenOrders.First(o => o.Ticket == pending.Ticket).OpenPrice == price);

        await TheApp.Go("//dashboard/orders");
        var orders = Vm<OrdersViewModel>(TheApp.Page<OrdersTab>());
        PhonePlatform.Answers.Enqueue(Loc.T("orders.cancelPending"));
        await TheApp.Ui(() => orders.OpenOrderSheetCommand.ExecuteAsync(Dash.OpenOrders.First(o => o.Ticket == pending.Ticket)));
        await TheApp.Until(() => Dash.OpenOrders.All(o => o.Ticket != pending.Ticket));

        var sell = await Place("EURUSD", "Sell", 0.1);
        PhonePlatform.Answers.Enqueue(Loc.T("orders.closeBy"));
        // The trailing space in "#ticket " stops ticket 12 from matching a button for ticket 123;
        // Ask is reset in finally so later prompts use the queue again.
        PhonePlatform.Ask = (_, _, _, buttons) => Task.FromResult<object?>(buttons.First(b => b.StartsWith($"#{sell.Ticket} ")));
        try { await TheApp.Ui(() => orders.OpenOrderSheetCommand.ExecuteAsync(Dash.OpenOrders.First(o => o.Ticket == buy.Ticket))); }
        finally { PhonePlatform.Ask = null; }
        // Closing by the opposite sell removes both tickets at once.
        await TheApp.Until(() => Dash.OpenOrders.All(o => o.Ticket != buy.Ticket && o.Ticket != sell.Ticket));
    }

    [Fact]
    public async Task The_history_tab_lists_closed_trades_newest_first_and_balance_operations()
    {
        await app.SignedIn();
        var pos = await Place("XAUUSD", "Sell", 0.01);
        await app.Get<SignalRService>().CloseOrderAsync(pos.Ticket, 0);
        await TheApp.Until(() => Dash.OpenOrders.All(o => o.Ticket != pos.Ticket));

        await TheApp.Go("//dashboard/orders");
        var vm = Vm<OrdersViewModel>(TheApp.Page<OrdersTab>());
        // The history start date is kept and put back in finally, because the shared view model
        // keeps it.
        var from = vm.History.From;
        try
        {
            // Widened to 90 days so the seeded deals and the initial deposit fall inside the
            // range.
            vm.History.From = DateTime.Today.AddDays(-90);
            await TheApp.Ui(() => vm.SetTabCommand.Execute("history"));
            await TheApp.Until(() => !vm.History.IsLoading && vm.History.Deals.Count > 0);
            // Deals come newest first, so the trade just closed is first.
            Assert.Equal(pos.Ticket, vm.History.Deals[0].Ticket);
            Assert.Contains(vm.History.Deals, d => d.Symbol == "EURUSD" && d.Lots == 0.5);
            // Balance operations are kept out of Deals and listed in BalanceOps instead.
            Assert.DoesNotContain(vm.History.Deals, d => d.Type == "Balance");
            var op = Assert.Single(vm.History.BalanceOps, b => b.Comment == "Initial deposit");
            Assert.StartsWith("+", op.AmountStr);
            Assert.Equal(Loc.T("history.deposit"), op.TypeLabel);

            // A deal's row as the list shows it, swiped and its edit action tapped.
            await TheApp.Ui(() =>
            {
                var list = TheApp.Page<OrdersTab>().FindByName<CollectionView>("DealsList");
                // Builds one row from the list's own template, as the list would, so the test runs
                // the real swipe item and its binding.
                var row = (SwipeView)list.ItemTemplate.CreateContent();
                row.BindingContext = vm.History.Deals[0];
                // The row is parented to the list before its swipe item's command is read.
                row.Parent = list;
                var edit = (SwipeItem)row.RightItems[1];
                edit.Command.Execute(edit.CommandParameter);
            });
            // Editing a closed deal opens the modify page with an error naming the ticket instead
            // of a form.
            Assert.Contains($"#{pos.Ticket}", Vm<ModifyOrderViewModel>(TheApp.Top<ModifyOrderPage>()).ErrorMessage);
            await TheApp.Go("..");
        }
        finally
        {
            vm.History.From = from;
            await TheApp.Ui(() => vm.SetTabCommand.Execute("positions"));
        }
    }

    [Fact]
    public async Task The_more_tab_shows_the_account_and_badges_switches_language_and_theme_and_links_on()
    {
        await app.SignedIn();
        await TheApp.Go("//dashboard/more");
        var vm = Vm<MoreViewModel>(TheApp.Page<MoreTab>());
        var ask = await TheApp.Ui(() => Dash.AllQuotes.First(q => q.Symbol == "GBPUSD").AskRaw);
        var pending = await Place("GBPUSD", "Buy Limit", 0.1, Math.Round(ask - 0.02, 5));
        await app.Get<SignalRService>().DeletePendingOrderAsync(pending.Ticket);
        await TheApp.Until(() => vm.HasAccount && vm.HasAlertsValue);
        Assert.Equal("Alice Moreau", vm.AccountName);
        Assert.StartsWith($"{TheApp.Login} · ", vm.AccountSubtitle);
        Assert.EndsWith(" USD", vm.BalanceStr);
        // The alerts badge must show the inbox's unread count as it is at this point.
        Assert.Equal(app.Get<NotificationInbox>().UnreadCount.ToString(), vm.AlertsValueStr);

        // "Switch account": the header follows the account picked.
        foreach (var login in new[] { 100002L, TheApp.Login })
        {
            // The picker's answer is the "#login" choice, queued before the command runs; the loop
            // switches to 100002 and back to the main login.
            PhonePlatform.Answers.Enqueue($"#{login}");
            await TheApp.Ui(() => vm.SwitchAccountCommand.Execute(null));
            await TheApp.Until(() => vm.AccountSubtitle.StartsWith($"{login} · ") && vm.ProfileValueStr == $"{login}");
        }

        var (lang, light) = (vm.LanguageIndex, vm.IsLightTheme);
        // Whichever of English and Spanish is not active is chosen, so setting it always changes
        // the language.
        var other = Array.FindIndex(Loc.Languages, l => l.Code == (Loc.Code == "es" ? "en" : "es"));
        try
        {
            await TheApp.Ui(() => vm.LanguageIndex = other);
            Assert.Equal(Loc.Languages[other].Code, Loc.Code);
            Assert.Equal(Loc.Languages[other].Name, vm.LanguageValueStr);
            await TheApp.Ui(() => vm.IsLightTheme = !light);
            Assert.Equal(!light, ThemeService.IsLight);
        }
        finally
        {
            // Language and theme are restored together even if an assert above fails; the check
            // below confirms the theme came back.
            await TheApp.Ui(() => { vm.LanguageIndex = lang; vm.IsLightTheme = light; });
        }
        Assert.Equal(light, ThemeService.IsLight);

        foreach (var (open, page) in new (Func<Task>, Type)[]
                 {
                     (() => vm.OpenAlertsCommand.ExecuteAsync(null), typeof(AlertsTab)),
                     (() => vm.OpenFundsCommand.ExecuteAsync(null), typeof(FundsTab)),
                     (() => vm.OpenSettingsCommand.ExecuteAsync(null), typeof(SettingsPage)),
                     (() => vm.OpenTicketingCommand.ExecuteAsync(null), typeof(TicketsTab)),
                 })
        {
            // Each More-tab link must open its page as the current Shell page; ".." returns to the
            // More tab before the next link.
            await TheApp.Ui(open);
            Assert.IsType(page, Shell.Current.CurrentPage);
            await TheApp.Go("..");
        }
        TheApp.Page<MoreTab>();
    }

    // ── The rules the jobs rest on ───────────────────────────────────────────

    [Fact]
    public void Prices_split_into_big_figure_pips_and_fraction_and_day_change_uses_the_previous_close()
    {
        // Builds a quote row directly, with no app or server, to test the price-splitting and
        // day-change rules alone.
        QuoteItem Row(double bid, double ask, int digits, double prevClose = 0, double open = 0) =>
            new(new Quote { Symbol = "X", Bid = bid, Ask = ask, Digits = digits, PrevClose = prevClose, Open = open });

        var eur = Row(1.08457, 1.08469, 5, prevClose: 1.08);
        // With 5 digits, 1.08457 splits into "1.08", pips "45" and fraction "7"; the spread
        // (1.08469 − 1.08457) / 0.00001 is 12 points.
        Assert.Equal(("1.08", "45", "7", "1.08", "46", "9"), (eur.BidLead, eur.BidRest, eur.BidFrac, eur.AskLead, eur.AskRest, eur.AskFrac));
        Assert.Equal("12", eur.Spread);
        // Day change is measured from the previous close: (1.08457 − 1.08) / 1.08 ≈ 0.423%, shown
        // as "+0.42%".
        Assert.Equal("+0.42%", eur.DayPctStr);

        var jpy = Row(155.302, 155.316, 3);
        Assert.Equal(("155.", "30", "2"), (jpy.BidLead, jpy.BidRest, jpy.BidFrac));
        // With neither previous close nor open given, the change shows as "+0.00%".
        Assert.Equal("+0.00%", jpy.DayPctStr);

        var gold = Row(2330.5, 2330.8, 2, open: 2400);
        Assert.Equal(("2330.", "50", "", "2330.50"), (gold.BidLead, gold.BidRest, gold.BidFrac, gold.BidStr));
        // Without a previous close the open is used: (2330.5 − 2400) / 2400 ≈ −2.896%, shown as
        // "-2.90%"; with 2 digits the fraction part is empty.
        Assert.Equal("-2.90%", gold.DayPctStr);
        Assert.False(gold.IsUp);

        gold.Update(new Quote { Symbol = "X", Bid = 2329.5, Ask = 2329.8, Digits = 2, Open = 2400 });
        Assert.Equal(-1, gold.TickDirection);
        // An update with a lower bid sets the tick direction to −1 and adds the new bid to the
        // sparkline after the first one.
        Assert.Equal(new[] { 2330.5, 2329.5 }, gold.Sparkline);
    }

    [Fact]
    public async Task A_partial_close_stays_within_one_step_and_the_position_and_previews_its_share_of_the_PL()
    {
        await app.SignedIn();
        var pos = await Place("EURUSD", "Buy", 0.2);
        // The view model is used without its page: Load returns false for tickets it cannot close,
        // and OnDisappearingAsync in finally releases it.
        var vm = app.Get<ClosePositionViewModel>();
        try
        {
            await TheApp.Ui(() =>
            {
                var half = Dash.OpenOrders.First(o => o.Ticket == pos.Ticket).Profit / 2;
                Assert.True(vm.Load(pos.Ticket));
                // Nudging up at the full 0.20 lots leaves the volume at 0.20.
                vm.NudgeUpCommand.Execute(null);
                Assert.Equal("0.20", vm.Volume);
                vm.SetPercentCommand.Execute("25");
                Assert.Equal("0.05", vm.Volume);
                // 1% of 0.20 is 0.002, below the smallest lot; the result and a nudge down both
                // end at 0.01.
                vm.SetPercentCommand.Execute("1");
                vm.NudgeDownCommand.Execute(null);
                Assert.Equal("0.01", vm.Volume);
                vm.Volume = "0.10";
                // Closing 0.10 of 0.20 lots previews half the position's profit, with "+" when
                // zero or more.
                Assert.Equal((half >= 0 ? "+" : "") + half.ToString("N2", CultureInfo.InvariantCulture), vm.RealisedStr);
            });
            foreach (var v in new[] { "0.25", "0", "abc" })
            {
                await TheApp.Ui(() => { vm.Volume = v; return vm.SubmitCommand.ExecuteAsync(null); });
                // An amount too large, zero or not a number all give the same range error, and the
                // position keeps its 0.20 lots.
                Assert.Equal("Volume must be between 0.01 and 0.20", vm.ErrorMessage);
            }
            Assert.Equal(0.2, (await Find(pos.Ticket))!.Lots);

            var pending = Dash.OpenOrders.FirstOrDefault(o => o.IsPending);
            Assert.False(vm.Load(999999));
            Assert.Contains("#999999", vm.ErrorMessage);
            // A pending order is not a position, so loading one for a close is refused too; it is
            // skipped when none is open.
            if (pending != null) Assert.False(vm.Load(pending.Ticket));
        }
        finally
        {
            await vm.OnDisappearingAsync();
            await app.Get<SignalRService>().CloseOrderAsync(pos.Ticket, 0);
        }
    }

    [Fact]
    public async Task SL_TP_presets_sit_on_the_right_side_by_R_and_a_refused_stop_keeps_the_page_with_the_error()
    {
        await app.SignedIn();
        var sell = await Place("EURUSD", "Sell", 0.1);
        try
        {
            await TheApp.Go($"modifyorder?ticket={sell.Ticket}");
            var vm = Vm<ModifyOrderViewModel>(TheApp.Top<ModifyOrderPage>());
            // Converts points to a price at 5 digits; for example 100 points above an open price
            // of 1.08000 gives "1.08100".
            string At(double pts) => Math.Round(sell.OpenPrice + pts * 0.00001, 5).ToString("F5", CultureInfo.InvariantCulture);
            await TheApp.Ui(() =>
            {
                vm.QuickCommand.Execute("sl:1");
                vm.QuickCommand.Execute("tp:2");
                // For a sell, "sl:1" puts the stop 100 points above the open price and "tp:2" puts
                // the take profit twice that distance below it.
                Assert.Equal((At(100), At(-200)), (vm.StopLoss, vm.TakeProfit));
                vm.QuickCommand.Execute("sl:0.5");
                Assert.Equal(At(50), vm.StopLoss);
                vm.QuickCommand.Execute("sl:be");
                Assert.Equal(At(0), vm.StopLoss);
                vm.QuickCommand.Execute("tp:clear");
                Assert.Equal("0", vm.TakeProfit);
                vm.NudgeSlUpCommand.Execute(null);
                // After "sl:be" the stop equals the open price; one nudge up moves it by a single
                // point.
                Assert.Equal(At(1), vm.StopLoss);
            });

            // A sell's stop below the price is refused by the server: the error shows, the page stays.
            await TheApp.Ui(() => { vm.StopLoss = At(-500); return vm.SaveCommand.ExecuteAsync(null); });
            Assert.True(vm.HasError);
            TheApp.Top<ModifyOrderPage>();
            // The stop refused by the server is not stored: the position still has a stop loss of
            // 0.
            Assert.Equal(0, (await Find(sell.Ticket))!.StopLoss);
            await TheApp.Go("..");
        }
        finally { await app.Get<SignalRService>().CloseOrderAsync(sell.Ticket, 0); }
    }
}
