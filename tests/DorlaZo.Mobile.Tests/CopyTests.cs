/*
 * Drives copy trading end to end through the app's view models and pages, while the other accounts
 * act over their own HTTP clients against the same backend. Helpers sign those accounts in, open
 * and close their orders, and set or clear my own subscription through ApiService, so each test
 * starts from a known follow state. Effects of a master's trade or of a toggle arrive
 * asynchronously, so the tests poll either the UI (TheApp.Until) or the server (Eventually). Most
 * tests undo what they change in finally blocks, because the "app" collection shares one app and
 * one backend. The last two tests check CopyPeriodMath and CopyMasterRow rules on hand-built
 * masters.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using DorlaZo.StandIn.Platform;

namespace DorlaZo.Mobile.Tests;

/// <summary>Copy trading: the copy centre, a master's page, copy origin and my master profile.
/// The other side of a copy (the master trading, a follower copying me) acts through the backend
/// from its own device, as those people would.</summary>
[Collection("app")]
public class CopyTests(TheApp app)
{
    /// <summary>
    /// The assertions rely on the backend holding these accounts under the names Keller Macro and
    /// Nguyen Scalps.
    /// </summary>
    const long Keller = 100003, Nguyen = 100004, Dave = 100005;
    ApiService Api => app.Get<ApiService>();

    // ── the other parties, each on their own device ──
    async Task<HttpClient> As(long login)
    {
        // Each call builds a fresh client, so every party keeps its own session. It logs in with a
        // password computed from the login and puts the returned access token in a bearer header
        // for all later requests.
        var h = new HttpClient { BaseAddress = new Uri(app.Backend.BaseUrl) };
        var r = await (await h.PostAsJsonAsync("/api/auth/login", new { login, password = $"Demo#{login - 99000}" })).Content.ReadFromJsonAsync<JsonObject>();
        h.DefaultRequestHeaders.Authorization = new("Bearer", (string)r!["accessToken"]!);
        return h;
    }
    /// <summary>
    /// Places a market Buy and returns the server's ticket. The defaults of 0.1 lots of EURUSD are
    /// what later checks expect, such as the 0.10 order lots on copy origin.
    /// </summary>
    static async Task<int> Open(HttpClient h, string symbol = "EURUSD", double lots = 0.1)
    {
        var r = await h.PostAsJsonAsync("/api/orders", new { symbol, type = "Buy", lots });
        return (int)(await r.Content.ReadFromJsonAsync<JsonObject>())!["ticket"]!;
    }
    /// <summary>
    /// The response is not checked, so a close in a finally block still runs on when the ticket was
    /// already closed or refused.
    /// </summary>
    static Task Close(HttpClient h, int ticket) => h.PostAsJsonAsync($"/api/orders/{ticket}/close", new { });
    static async Task<JsonArray> OpenOrders(HttpClient h) => (await h.GetFromJsonAsync<JsonArray>("/api/orders/open"))!;
    /// <summary>
    /// Reads the EURUSD bid so a test can move the price relative to it and put it back afterwards.
    /// </summary>
    static async Task<double> Bid(HttpClient h) => (double)(await h.GetFromJsonAsync<JsonObject>("/api/market/quotes/EURUSD"))!["bid"]!;

    async Task<CopySubscription?> Sub(long master) => (await Api.GetCopySubscriptionsAsync())!.FirstOrDefault(s => s.Master == master);
    /// <summary>
    /// Checks first, so it can serve as cleanup whether or not a follow exists.
    /// </summary>
    async Task Unfollow(long master) { if (await Sub(master) != null) await Api.UnsubscribeCopyAsync(master, false); }
    /// <summary>
    /// Replaces any existing follow. The anonymous terms are serialised into a JSON object, the
    /// master login is added, and SubscribeCopyAsync must return null (no error) for the test to go
    /// on.
    /// </summary>
    async Task Follow(long master, object terms)
    {
        await Unfollow(master);
        var body = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(terms))!.AsObject();
        body["master"] = master;
        Assert.Null(await Api.SubscribeCopyAsync(body));
    }

    /// <summary>
    /// Awaits an async probe every 50 ms for up to 10 seconds and then throws TimeoutException. It
    /// is used for state read from the server rather than from the UI.
    /// </summary>
    static async Task Eventually(Func<Task<bool>> probe)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!await probe())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the expected state was not reached");
            await Task.Delay(50);
        }
    }

    /// <summary>A pushed route's page (pushed above the licence notice while it shows).</summary>

    static async Task<CopyViewModel> OpenCopy()
    {
        // Waits until loading has finished and at least the two seeded masters are on the board,
        // so no test reads a half-filled list.
        await TheApp.Go("copy");
        var vm = (CopyViewModel)TheApp.Top<CopyTab>().BindingContext;
        await TheApp.Until(() => !vm.IsLoading && vm.Masters.Count >= 2);
        return vm;
    }

    static Task<long[]> Seeded(CopyViewModel vm) => TheApp.Ui(() => vm.Masters.Select(m => m.Login).Where(l => l is Keller or Nguyen).ToArray());

    [Fact]
    public async Task Board_searches_sorts_filters_by_category_and_sheet_and_shows_the_chosen_period()
    {
        await app.SignedIn();
        var vm = await OpenCopy();
        try
        {
            // Search matches the name ("keller") and part of the login ("0004" is inside 100004).
            await TheApp.Ui(() => vm.Search = "keller");
            Assert.Equal(new[] { Keller }, await TheApp.Ui(() => vm.Masters.Select(m => m.Login).ToArray()));
            await TheApp.Ui(() => vm.Search = "0004");
            Assert.Equal(new[] { Nguyen }, await TheApp.Ui(() => vm.Masters.Select(m => m.Login).ToArray()));
            await TheApp.Ui(() => vm.Search = "");

            // Without verified-first the name sort decides, and reversing it flips the order.
            await TheApp.Ui(() => { vm.OpenBoardSheetCommand.Execute(null); vm.SheetVerifiedFirst = false; vm.BoardSheetApplyCommand.Execute(null); });
            // Turning verified-first off in the sheet counts as an active filter.
            Assert.True(vm.BoardFilterActive);
            // With sort index 5, Keller comes before Nguyen. The reverse command flips both the
            // glyph and the order.
            await TheApp.Ui(() => vm.SortIndex = 5);
            Assert.Equal(new[] { Keller, Nguyen }, await Seeded(vm));
            await TheApp.Ui(() => vm.ReverseSortCommand.Execute(null));
            Assert.Equal("↓", vm.SortDirGlyph);
            Assert.Equal(new[] { Nguyen, Keller }, await Seeded(vm));
            await TheApp.Ui(() => vm.SortIndex = 2); // copiers, most first
            Assert.Equal(new[] { Keller, Nguyen }, await Seeded(vm));

            // Only Nguyen is a scalper. Toggling the same category a second time goes back to All.
            await TheApp.Ui(() => vm.ToggleCategoryCommand.Execute("scalpers"));
            Assert.True(vm.IsCatScalpers);
            Assert.Equal(new[] { Nguyen }, await TheApp.Ui(() => vm.Masters.Select(m => m.Login).ToArray()));
            await TheApp.Ui(() => vm.ToggleCategoryCommand.Execute("scalpers"));
            Assert.True(vm.IsCatAll);

            // A minimum of 20 copiers drops Nguyen, and applying the sheet also closes it. Reset
            // brings both seeded masters back.
            await TheApp.Ui(() => { vm.OpenBoardSheetCommand.Execute(null); vm.SheetMinCopiers = "20"; vm.BoardSheetApplyCommand.Execute(null); });
            Assert.Equal(new[] { Keller }, await TheApp.Ui(() => vm.Masters.Select(m => m.Login).ToArray()));
            Assert.False(vm.BoardSheetOpen);
            await TheApp.Ui(() => vm.BoardSheetResetCommand.Execute(null));
            Assert.Equal(2, (await Seeded(vm)).Length);

            await TheApp.Ui(() => { vm.ShowMastersCommand.Execute(null); vm.ShowListViewCommand.Execute(null); });
            Assert.True(vm.ShowMastersList && !vm.ShowMastersGrid);

            // The windowed return on a card is the server's own figure for that window.
            var server = (await Api.GetCopyMastersAsync())!.Single(m => m.Login == Keller).ReturnPct;
            // The row is read once and reused, so each period change must update this same row's
            // Return in place. A 0.1 tolerance allows for rounding on the card.
            var row = await TheApp.Ui(() => vm.Masters.Single(m => m.Login == Keller));
            // Board period codes m1, m3 and m6 match the server's return-map keys 1m, 3m and 6m.
            foreach (var (period, key) in new[] { ("m1", "1m"), ("m3", "3m"), ("m6", "6m") })
            {
                await TheApp.Ui(() => vm.SetBoardPeriodCommand.Execute(period));
                Assert.InRange(row.Return!.Value - server[key], -0.1, 0.1);
            }
            Assert.True(vm.IsPeriodM6);
        }
        finally
        {
            // Puts the board back to its defaults (no sheet filter, sort 0, one-month period, grid
            // view), because other tests in the collection open the board through the same app.
            await TheApp.Ui(() => { vm.BoardSheetResetCommand.Execute(null); vm.SortIndex = 0; vm.SetBoardPeriodCommand.Execute("m1"); vm.ShowGridViewCommand.Execute(null); });
        }
    }

    [Fact]
    public async Task A_master_opened_from_the_board_shows_the_record_and_follows_with_fixed_sizing_and_limits_after_refusing_a_bad_value()
    {
        await app.SignedIn();
        // Starting unfollowed makes the page show an empty follow form rather than saved settings.
        await Unfollow(Nguyen);
        var board = await OpenCopy();
        var row = await TheApp.Ui(() => board.Masters.Single(m => m.Login == Nguyen));
        await TheApp.Ui(() => board.OpenMasterCommand.ExecuteAsync(row));
        var page = TheApp.Top<CopyMasterPage>();
        var vm = (CopyMasterViewModel)page.BindingContext;
        await TheApp.Until(() => vm.Loaded);

        // Nguyen is seeded as high-frequency with a fee. The risk band, the equity curve and at
        // least four monthly bars must be loaded before the form is used.
        Assert.Equal(("Nguyen Scalps", true, false), (vm.Name, vm.HighFrequency, vm.Following));
        Assert.True(vm.HasFee);
        Assert.NotNull(vm.RiskBand);
        Assert.True(vm.HasEquity && vm.MonthlyReturnBars.Count >= 4);

        // Sizing index 1 is fixed lots, saved below as "fixed". A zero lot value is refused with a
        // message and leaves the master unfollowed.
        await TheApp.Ui(() => { vm.SizingIndex = 1; vm.ValueText = "0"; return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.Equal(("Enter the lot size to copy", false), (vm.Error, vm.Following));

        await TheApp.Ui(() =>
        {
            // The comma decimal "0,05" is accepted and stored as 0.05, as the subscription check
            // below shows.
            vm.ValueText = "0,05"; vm.MaxLotText = "1"; vm.MaxPositionsText = "3"; vm.MaxDrawdownText = "40";
            vm.CopySlTp = false; vm.EquityFloorText = "1000";
            return vm.SubmitCommand.ExecuteAsync(null);
        });
        Assert.True(vm.Following && vm.HasStatus && !vm.HasError);
        // The server's subscription is compared field by field with what was typed, including
        // CopySlTp off and the equity floor.
        var s = await Sub(Nguyen);
        Assert.Equal(("fixed", 0.05, 1.0, 3, 40.0, false, 1000.0),
            (s!.Sizing, s.Value, s.MaxLotPerTrade, s.MaxOpenPositions, s.MaxDrawdownPercent, s.CopySlTp, s.EquityFloor));
        await Unfollow(Nguyen);
    }

    [Fact]
    public async Task My_settings_for_a_master_I_follow_are_seeded_then_changed_and_a_bad_limit_is_refused()
    {
        await app.SignedIn();
        await Follow(Nguyen, new { sizing = "fixed", value = 0.05, maxLotPerTrade = 1, copySlTp = false, equityFloor = 1000 });
        await TheApp.Go($"copymaster?login={Nguyen}");
        var vm = (CopyMasterViewModel)TheApp.Top<CopyMasterPage>().BindingContext;
        await TheApp.Until(() => vm.Loaded);
        // The form is seeded from the existing subscription: fixed sizing shows as index 1, and
        // the numbers show as text.
        Assert.Equal((true, 1, "0.05", "1", false, "1000"), (vm.Following, vm.SizingIndex, vm.ValueText, vm.MaxLotText, vm.CopySlTp, vm.EquityFloorText));

        await TheApp.Ui(() =>
        {
            // Index 2 saves as multiplier sizing, and an empty equity floor saves as null. A 150 %
            // drawdown is refused with a range message.
            vm.SizingIndex = 2; vm.ValueText = "1.5"; vm.CopySlTp = true; vm.EquityFloorText = ""; vm.MaxDrawdownText = "150";
            return vm.SubmitCommand.ExecuteAsync(null);
        });
        Assert.Contains("max drawdown is 0 to 100", vm.Error);
        // Only the drawdown is corrected here. The other edits made before the refused submit stay
        // in the form and are saved along with it, as the next check shows.
        await TheApp.Ui(() => { vm.MaxDrawdownText = "25"; return vm.SubmitCommand.ExecuteAsync(null); });
        Assert.False(vm.HasError);
        var s = await Sub(Nguyen);
        Assert.Equal(("multiplier", 1.5, true, (double?)null, 25.0), (s!.Sizing, s.Value, s.CopySlTp, s.EquityFloor, s.MaxDrawdownPercent));
        await Unfollow(Nguyen);
    }

    [Fact]
    public async Task A_subscription_pauses_and_enables_resumes_when_halted_and_stops_keeping_or_closing_the_copies()
    {
        await app.SignedIn();
        using var keller = await As(Keller);
        using var me = await As(TheApp.Login);
        // Counts my open positions whose copyMaster field is Keller, that is, my copies of
        // Keller's trades.
        async Task<int> Legs() => (await OpenOrders(me)).Count(o => (long?)o!["copyMaster"] == Keller);
        await Follow(Keller, new { sizing = "fixed", value = 0.01 });
        // Keller's trade gives me one copied leg. That leg stays open so the stop-and-keep path
        // can be checked.
        var t1 = await Open(keller);
        var vm = await OpenCopy();
        CopySubRow Row() => vm.Subs.Single(r => r.Master == Keller);
        await TheApp.Until(() => vm.Subs.Any(r => r.Master == Keller));
        try
        {
            var row = await TheApp.Ui(Row);
            // Flipping the row's Enabled switch sends the change to the server by itself;
            // Eventually waits for it to arrive.
            await TheApp.Ui(() => row.Enabled = false);
            await Eventually(async () => (await Sub(Keller))!.Enabled == false);
            await TheApp.Ui(() => row.Enabled = true);
            await Eventually(async () => (await Sub(Keller))!.Enabled);

            // A huge equity floor makes the server halt the link. The floor is set back to 0, yet
            // the halt stays, with a reason that mentions the floor, until Resume is used.
            await Api.UpdateCopySubscriptionAsync(Keller, new { equityFloor = 1e9 });
            await Eventually(async () => (await Sub(Keller))!.Halted);
            await Api.UpdateCopySubscriptionAsync(Keller, new { equityFloor = 0 });
            await TheApp.Ui(() => vm.RefreshCommand.ExecuteAsync(null));
            row = await TheApp.Ui(Row);
            Assert.True(row.Halted);
            Assert.Contains("floor", row.HaltReason);
            await TheApp.Ui(() => vm.ResumeCommand.ExecuteAsync(row));
            Assert.False((await Sub(Keller))!.Halted);
            Assert.False(await TheApp.Ui(() => Row().Halted));

            // The stop command asks a question. The queued answer picks the keep choice, so the
            // subscription ends while the one copied leg stays open.
            PhonePlatform.Answers.Enqueue(Loc.T("copy.mine.stopLeave"));
            await TheApp.Ui(() => vm.StopCommand.ExecuteAsync(Row()));
            Assert.Null(await Sub(Keller));
            Assert.Equal(1, await Legs());
            Assert.DoesNotContain(vm.Subs, r => r.Master == Keller);

            // A switch on a link the server no longer has snaps back, with the server's reason.
            await TheApp.Ui(() => row.Enabled = false);
            // The row still refers to the removed subscription. The failed update snaps Enabled
            // back to true, and the server's reason appears as the last dialog.
            await TheApp.Until(() => row.Enabled);
            lock (PhonePlatform.Dialogs) Assert.Equal("You do not copy this master", PhonePlatform.Dialogs[^1].Message);

            // Following again and choosing stop-and-close this time closes my copies of Keller's
            // trades, leaving no leg.
            await Follow(Keller, new { sizing = "fixed", value = 0.01 });
            await TheApp.Ui(() => vm.RefreshCommand.ExecuteAsync(null));
            PhonePlatform.Answers.Enqueue(Loc.T("copy.mine.stopClose"));
            await TheApp.Ui(() => vm.StopCommand.ExecuteAsync(Row()));
            Assert.Null(await Sub(Keller));
            Assert.Equal(0, await Legs());
        }
        finally { await Close(keller, t1); await Unfollow(Keller); }
    }

    [Fact]
    public async Task Copy_history_filters_by_status_symbol_and_side_and_fee_statements_show_what_I_paid()
    {
        await app.SignedIn();
        using var keller = await As(Keller);
        // With maxOpenPositions 1, the server refuses to copy Keller's second order, which gives
        // the history a refused entry.
        await Follow(Keller, new { sizing = "fixed", value = 0.1, maxOpenPositions = 1 });
        var bid = await Bid(keller);
        var t1 = await Open(keller);
        var t2 = await Open(keller); // refused: one open copy at most
        try
        {
            // Moving the bid 0.004 up puts my copy in profit when Keller closes. SettleCopyFees
            // then turns the accrued fee into a statement.
            app.Backend.SetPrice("EURUSD", bid + 0.004);
            await Close(keller, t1); // my copy closes in profit; 20 % accrues to Keller
            app.Backend.SettleCopyFees();
        }
        finally { app.Backend.SetPrice("EURUSD", bid); await Close(keller, t2); await Unfollow(Keller); }

        var vm = await OpenCopy();
        // Both the fee statement and the refused row load after the page opens.
        await TheApp.Until(() => vm.FeeStatements.Count > 0 && vm.History.Any(r => r.Verdict == "refused"));
        await TheApp.Ui(() => vm.SetHistStatusCommand.Execute("refused"));
        Assert.All(vm.History, r => Assert.Equal("refused", r.Verdict));
        Assert.Contains(vm.History, r => r.Reason == "Max open positions reached");
        await TheApp.Ui(() => vm.SetHistStatusCommand.Execute("copied"));
        // With both sides at 0.1 lots, the copied row reads 0.10 → 0.10.
        Assert.Contains(vm.History, r => r.Symbol == "EURUSD" && r.LotsStr == "0.10 → 0.10");
        await TheApp.Ui(() => vm.SetHistStatusCommand.Execute("all"));

        // Finds a picker by the exact list instance bound as its ItemsSource, so the sheet's
        // pickers are told apart by reference.
        Picker Picking(List<string> names) => TheApp.Top<CopyTab>().GetVisualTreeDescendants().OfType<Picker>().Single(p => p.ItemsSource == names);
        await TheApp.Ui(() =>
        {
            vm.OpenHistSheetCommand.Execute(null);
            var symbols = Picking(vm.HistSymbolNames);
            symbols.SelectedIndex = symbols.Items.IndexOf("EURUSD");
            Picking(vm.HistSideNames).SelectedIndex = 2; // sell: Keller only bought
            vm.HistSheetApplyCommand.Execute(null);
        });
        // No EURUSD sell exists, so the filter is active and the list shows its filtered-empty
        // state.
        Assert.True(vm.HistFilterActive && vm.HistoryEmptyFiltered && vm.History.Count == 0);
        await TheApp.Ui(() => vm.HistSheetResetCommand.Execute(null));
        Assert.NotEmpty(vm.History);

        var fee = vm.FeeStatements[0];
        Assert.Equal((false, "Keller Macro", Loc.T("copy.fee.settled"), true), (fee.Earned, fee.CounterpartyName, fee.StatusStr, fee.ShowMoved));
        Assert.StartsWith("-", fee.MovedStr);
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM"), fee.Period);
    }

    [Fact]
    public async Task A_copied_position_shows_the_master_and_the_masters_order_it_came_from()
    {
        await app.SignedIn();
        using var keller = await As(Keller);
        using var me = await As(TheApp.Login);
        await Follow(Keller, new { sizing = "fixed", value = 0.02 });
        var mt = await Open(keller);
        try
        {
            // My copy is found by its copyOf field, which holds the master's ticket.
            var leg = (int)(await OpenOrders(me)).Single(o => (int?)o!["copyOf"] == mt)!["ticket"]!;
            await TheApp.Go($"copyorigin?ticket={leg}");
            var vm = (CopyOriginViewModel)TheApp.Top<CopyOriginPage>().BindingContext;
            await TheApp.Until(() => vm.Loaded);
            // The page shows 0.02 lots for my copy and 0.10 for Keller's order (Open's default),
            // both tickets with a # prefix, and that the order is still open.
            Assert.Equal((true, "Keller Macro", $"#{Keller}", $"#{mt}", $"#{leg}", "0.02", "0.10", true),
                (vm.HasOrigin, vm.MasterName, vm.MasterLoginStr, vm.OrderTicketStr, vm.CopyTicketStr, vm.CopyLotsStr, vm.OrderLotsStr, vm.IsOpen));
            Assert.Equal(Loc.T("order.buy"), vm.OrderSideStr);
        }
        finally { await Close(keller, mt); await Unfollow(Keller); }
    }

    /// <summary>
    /// If the profile already loaded earlier in the run it is refreshed first. Then the method
    /// waits for a finished load.
    /// </summary>
    async Task<CopyProfileViewModel> OpenProfile()
    {
        var vm = await OpenCopy();
        await TheApp.Ui(() => vm.ShowProfileCommand.Execute(null));
        if (vm.Profile.Loaded) await TheApp.Ui(() => vm.Profile.RefreshAsync());
        await TheApp.Until(() => vm.Profile.Loaded && !vm.Profile.IsLoading);
        return vm.Profile;
    }

    /// <summary>
    /// Makes me a public master with a monthly fee through the API, without the form. The save must
    /// report no error.
    /// </summary>
    async Task BecomeMaster(double fee) =>
        Assert.Null((await Api.SaveCopyProfileAsync(new MasterProfileUpdate { Name = "Alice Moreau", FeePercent = fee, FeePeriod = "monthly", Open = true })).error);

    [Fact]
    public async Task I_become_a_master_save_my_profile_see_the_copies_of_my_trades_and_resign()
    {
        await app.SignedIn();
        if ((await Api.GetCopyProfileAsync())!.IsMaster) await Api.ResignCopyMasterAsync();
        using var me = await As(TheApp.Login);
        using var dave = await As(Dave);
        var p = await OpenProfile();
        Assert.True(p.ShowBecome);
        await TheApp.Ui(() => p.BecomeCommand.Execute(null));
        Assert.True(p.ShowForm);

        // An 80 % fee is refused by the 0–50 % rule. FeePeriodIndex 1 then saves as weekly.
        await TheApp.Ui(() => { p.Name = "Alice Moreau"; p.Bio = "Majors, patiently."; p.FeePercentText = "80"; return p.SaveCommand.ExecuteAsync(null); });
        Assert.Contains("Fee 0-50 %", p.Error);
        await TheApp.Ui(() => { p.FeePercentText = "10"; p.FeePeriodIndex = 1; return p.SaveCommand.ExecuteAsync(null); });
        Assert.Equal((Loc.T("copy.prof.saved"), true), (p.Status, p.IsMaster));
        var saved = await Api.GetCopyProfileAsync();
        Assert.Equal((true, 10.0, "weekly", "Majors, patiently."), (saved!.IsMaster, saved.FeePercent, saved.FeePeriod, saved.Bio));

        // Unlisted, I am on the boards of the logins I name only; public, on everyone's. A removed logo stays removed.
        using var nguyen = await As(Nguyen);
        // True when the board seen by that client lists my login.
        async Task<bool> Listed(HttpClient h) => (await h.GetFromJsonAsync<JsonArray>("/api/copy/masters"))!.Any(m => (long)m!["login"]! == TheApp.Login);
        // Uploads a one-byte PNG under the form field "logo" straight to the server, so the
        // refreshed profile has a logo.
        await me.PostAsync("/api/copy/profile/logo", new MultipartFormDataContent { { new ByteArrayContent([1]) { Headers = { ContentType = new("image/png") } }, "logo", "logo.png" } });
        await TheApp.Ui(() => p.RefreshAsync());
        // A new master starts unlisted and has a link.
        Assert.True(p.HasLogo && p.HasLink && !p.IsPublic);
        // Adds Dave to the allowed logins and clears the logo in one save. Afterwards Dave sees me
        // on his board and Nguyen does not.
        await TheApp.Ui(() => { p.AllowedDraft = $"{Dave}"; p.AddAllowedCommand.Execute(null); p.ClearLogoCommand.Execute(null); return p.SaveCommand.ExecuteAsync(null); });
        Assert.Equal((true, false), (await Listed(dave), await Listed(nguyen)));
        await TheApp.Ui(() => { p.IsPublic = true; return p.SaveCommand.ExecuteAsync(null); });
        saved = await Api.GetCopyProfileAsync();
        // Going public lists me for Nguyen too. The logo removal and the allowed list from the
        // earlier save are kept.
        Assert.Equal((true, false, true, Dave), (p.IsPublic, p.HasLogo, saved!.Public && saved.LogoUrl == null, Assert.Single(saved.AllowedLogins)));
        Assert.True(await Listed(nguyen));

        await dave.PostAsJsonAsync("/api/copy/subscriptions", new { master = TheApp.Login, sizing = "fixed", value = 0.01 });
        // My 0.01-lot trade is copied to Dave, so my reach list shows his copy with a ticket.
        var mine = await Open(me, lots: 0.01);
        try
        {
            await TheApp.Ui(() => p.RefreshAsync());
            Assert.Contains(p.Reach, r => r.FollowerStr == $"#{Dave}" && r.LotsStr == "0.01" && r.HasTicket);
            Assert.False(p.ReachEmpty || p.ReachMissing);

            // The queued true answers the resign confirmation.
            PhonePlatform.Answers.Enqueue(true);
            await TheApp.Ui(() => p.ResignCommand.ExecuteAsync(null));
            Assert.Equal((Loc.T("copy.prof.resigned"), false, true), (p.Status, p.IsMaster, p.ShowBecome));
        }
        finally { await Close(me, mine); await dave.DeleteAsync($"/api/copy/subscriptions/{TheApp.Login}?closePositions=true"); }
    }

    [Fact]
    public async Task On_my_own_master_page_I_see_my_followers_and_fee_income()
    {
        await app.SignedIn();
        await BecomeMaster(10);
        using var me = await As(TheApp.Login);
        using var dave = await As(Dave);
        // Dave copies me at a fixed 0.1 lots.
        await dave.PostAsJsonAsync("/api/copy/subscriptions", new { master = TheApp.Login, sizing = "fixed", value = 0.1 });
        var bid = await Bid(me);
        try
        {
            var t = await Open(me);
            app.Backend.SetPrice("EURUSD", bid + 0.004);
            await Close(me, t); // Dave's copy closes in profit: 10 % accrues to me

            await TheApp.Go($"copymaster?login={TheApp.Login}");
            var vm = (CopyMasterViewModel)TheApp.Top<CopyMasterPage>().BindingContext;
            // The followers list fills after the page has loaded, so the wait covers both.
            await TheApp.Until(() => vm.Loaded && vm.MyFollowers.Count > 0);
            Assert.True(vm.IsSelf && vm.ShowMyFollowers && !vm.MyFollowersEmpty);
            var f = Assert.Single(vm.MyFollowers);
            Assert.Equal((1, $"#{Dave}", true), (vm.MyFollowerCount, f.LoginStr, f.HasFee));
            Assert.Contains("0.10", f.AllocationStr);
            // The accrued fee is parsed with invariant culture and must be above zero once Dave's
            // profitable copy has closed. The settled figure must not be the dash placeholder.
            Assert.True(double.Parse(vm.FeeAccruedStr, System.Globalization.CultureInfo.InvariantCulture) > 0);
            Assert.NotEqual("—", vm.FeeSettledStr);
        }
        finally
        {
            // Restores the price, has Dave leave with his copies closed, and resigns me.
            app.Backend.SetPrice("EURUSD", bid);
            await dave.DeleteAsync($"/api/copy/subscriptions/{TheApp.Login}?closePositions=true");
            await Api.ResignCopyMasterAsync();
        }
    }

    // ── the rules ──

    static CopyMaster Master(double? dd = null, params (int daysAgo, double eq)[] eq) => new()
    {
        Login = 1, MaxDrawdownPct = dd, Open = true,
        Equity = eq.Select(e => new CopyEquityPoint { Time = DateTime.UtcNow.AddDays(-e.daysAgo), Equity = e.eq }).ToArray(),
    };

    [Fact]
    public void A_windows_return_is_measured_from_the_last_point_before_its_start_and_falls_back_to_the_lifetime_or_the_server_map()
    {
        // m1 starts a month back, and the last point before that is day 40 at 1000. The latest
        // point is 1210, so the return is 21 %. w1 measures from day 20's 1100 to 1210, giving 10
        // %. y1 has no point that old, so it uses the lifetime 1000 → 1210.
        var m = Master(null, (40, 1000), (20, 1100), (1, 1210));
        Assert.Equal(21, CopyPeriodMath.ReturnFor(m, "m1")!.Value, 6);
        Assert.Equal(10, CopyPeriodMath.ReturnFor(m, "w1")!.Value, 6);
        Assert.Equal(21, CopyPeriodMath.ReturnFor(m, "y1")!.Value, 6); // nothing that old: lifetime

        // With no equity curve, the server's ReturnPct map is used, and a period with no entry
        // gives null.
        var noCurve = new CopyMaster { ReturnPct = new() { ["1m"] = 4.5, ["3m"] = -2 } };
        Assert.Equal((4.5, -2.0, (double?)null), (CopyPeriodMath.ReturnFor(noCurve, "m1"), CopyPeriodMath.ReturnFor(noCurve, "m3"), CopyPeriodMath.ReturnFor(noCurve, "w1")));
        // A curve starting at zero equity gives no return.
        Assert.Null(CopyPeriodMath.ReturnFor(Master(null, (40, 0), (1, 50)), "m1"));
    }

    [Fact]
    public void Risk_bands_follow_the_drawdown_the_same_on_the_board_and_on_the_masters_page_and_conservative_means_bands_one_and_two()
    {
        var board = app.Get<CopyViewModel>();
        // Band edges from these cases: below 5 is 1, 5 to below 10 is 2, 10 is 3, 20 is 4, and 35
        // and 80 are 5. No drawdown gives no band.
        foreach (var (dd, band) in new (double?, int?)[] { (null, null), (4.99, 1), (5, 2), (9.99, 2), (10, 3), (20, 4), (35, 5), (80, 5) })
        {
            var row = new CopyMasterRow(Master(dd), false, board);
            Assert.Equal(band, row.RiskBand);
            Assert.Equal(band is 1 or 2, row.IsConservative);
        }
        // A master is gold when 4 of its 6 recent trades are on "xauusd", but not when 3 are. The
        // lower-case symbol still matches.
        var gold = (int n) => new CopyMasterRow(new CopyMaster
        {
            RecentTrades = Enumerable.Range(0, 6).Select(i => new CopyRecentTrade { Symbol = i < n ? "xauusd" : "EURUSD" }).ToArray(),
        }, false, board).IsGold;
        Assert.Equal((false, true), (gold(3), gold(4)));
    }
}
