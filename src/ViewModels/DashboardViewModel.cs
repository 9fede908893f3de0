/*
 * Holds the signed-in session's live state for the whole app. That covers the account and linked
 * accounts, open orders, quote rows and top movers, plus a quote sheet with its specification
 * panel. InitializeAsync loads a snapshot over HTTP, fills the collections on the main thread,
 * then connects the hub and subscribes to every listed symbol. From then on, hub events marshalled
 * to the main thread keep the account, orders and quotes current. Any change to AllQuotes, the
 * rail chip or the search text rebuilds VisibleQuotes, the filtered list the quotes tab binds to.
 * Switching accounts disconnects the hub and runs InitializeAsync again for the new account.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The app's live state once signed in: the account and the linked accounts, the open orders,
/// the quote list and the hub connection. One instance (singleton) serves every tab.
/// </summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly SignalRService _signalR;
    /// <summary>
    /// Guards WireHubs, because InitializeAsync runs again on each account switch.
    /// </summary>
    private bool _hubsWired;

    public DashboardViewModel(ApiService api, SignalRService signalR)
    {
        _api = api;
        _signalR = signalR;
        // Every add, remove or clear on AllQuotes rebuilds the visible list, so a full reload
        // rebuilds it once per row added.
        AllQuotes.CollectionChanged += (_, _) => RebuildVisibleQuotes();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountLabel), nameof(Email), nameof(TotalPnlStr), nameof(TotalPnlColor))]
    private Account? _account;

    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _isSwitchingAccount;
    [ObservableProperty] private string _selectedSymbol = "";

    public ObservableCollection<Account> LinkedAccounts { get; } = new();
    public bool HasLinkedAccounts => LinkedAccounts.Count > 1;
    public ObservableCollection<Order> OpenOrders { get; } = new();
    public ObservableCollection<QuoteItem> AllQuotes { get; } = new();

    public string Email => Account?.Email ?? "";
    public string AccountLabel => Account == null ? "" : $"#{Account.Login} · {Account.Currency}";
    public string StatusText => IsSwitchingAccount ? Loc.T("account.switching") : IsConnected ? "Connected" : "Connecting…";
    /// <summary>
    /// Floating profit: for example, equity 10,250 on a balance of 10,000 gives +250.
    /// </summary>
    public double TotalPnl => Account == null ? 0 : Account.Equity - Account.Balance;
    public string TotalPnlStr => (TotalPnl >= 0 ? "+" : "") + TradingPrefs.FormatAmount(TotalPnl);
    public Color TotalPnlColor => TotalPnl >= 0 ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");

    /// <summary>
    /// StatusText depends on both flags, so a change to either one raises it.
    /// </summary>
    partial void OnIsConnectedChanged(bool value) => OnPropertyChanged(nameof(StatusText));
    partial void OnIsSwitchingAccountChanged(bool value) => OnPropertyChanged(nameof(StatusText));

    /// <summary>
    /// After sign-in: the account, the linked accounts, the open orders and the quotes, then the
    /// hubs, which keep all of them current.
    /// </summary>
    public async Task InitializeAsync(Account account)
    {
        // Set first so that hub account updates, which are dropped for any other login, already
        // match the new account.
        Account = account;
        WireHubs();

        // The four requests run one after another.
        var accounts = await _api.GetAccountsAsync();
        var orders = await _api.GetOpenOrdersAsync();
        var quotes = await _api.GetQuotesAsync();
        var watchlist = await _api.GetGroupWatchlistAsync();
        var favs = Favourites;
        // With a group watchlist, only its symbols and the user's favourites are kept; an empty
        // watchlist keeps every quote.
        if (watchlist.Length > 0)
            quotes = quotes.Where(q => watchlist.Contains(q.Symbol, StringComparer.OrdinalIgnoreCase)
                                       || favs.Contains(q.Symbol, StringComparer.OrdinalIgnoreCase)).ToArray();

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            LinkedAccounts.Clear();
            // With no linked-account answer, the list holds just the signed-in account.
            foreach (var a in accounts?.Accounts ?? new List<Account> { account }) LinkedAccounts.Add(a);
            OnPropertyChanged(nameof(HasLinkedAccounts));
            // Uses the list's instance for this login, so later hub updates replace the same entry
            // that Account points to.
            Account = LinkedAccounts.FirstOrDefault(a => a.Login == account.Login) ?? account;
            Replace(OpenOrders, orders);
            AllQuotes.Clear();
            foreach (var q in quotes) AllQuotes.Add(new QuoteItem(q));
            // Keeps the current symbol across re-initialisation; only an empty one takes the first
            // quote.
            if (string.IsNullOrEmpty(SelectedSymbol)) SelectedSymbol = AllQuotes.FirstOrDefault()?.Symbol ?? "";
        });

        await _signalR.ConnectAsync();
        // Subscribes after the list is filled, so the subscription covers exactly the rows kept
        // above.
        await _signalR.SubscribeAsync(AllQuotes.Select(q => q.Symbol).ToArray());
        IsConnected = _signalR.IsConnected;
        // Movers load without being awaited, so a slow answer doesn't hold up sign-in.
        _ = LoadMoversAsync();
    }

    private void WireHubs()
    {
        // Without this guard, each switch would attach another set of handlers and every event
        // would be handled more than once.
        if (_hubsWired) return;
        _hubsWired = true;
        // Hub events arrive off the UI thread. Each handler posts its work to the main thread
        // because it changes bound properties or collections.
        _signalR.QuoteReceived += q => MainThread.BeginInvokeOnMainThread(() => OnQuote(q));
        _signalR.AccountSnapshot += a => MainThread.BeginInvokeOnMainThread(() => OnAccount(a));
        _signalR.AccountUpdated += a => MainThread.BeginInvokeOnMainThread(() => OnAccount(a));
        _signalR.OrdersSnapshot += list => MainThread.BeginInvokeOnMainThread(() => Replace(OpenOrders, list));
        _signalR.OrderUpdated += o => MainThread.BeginInvokeOnMainThread(() => Upsert(o));
        _signalR.OrderClosed += o => MainThread.BeginInvokeOnMainThread(() => Remove(o.Ticket));
        _signalR.OrderDeleted += o => MainThread.BeginInvokeOnMainThread(() => Remove(o.Ticket));
        _signalR.ConnectionChanged += up => MainThread.BeginInvokeOnMainThread(() => IsConnected = up);
    }

    private void OnQuote(Quote q)
    {
        // Any tick is taken as proof that the connection is up.
        IsConnected = true;
        // While the quotes tab is hidden, ticks are dropped entirely, so rows freeze until
        // StartAsync runs.
        if (!_streaming) return;
        var row = AllQuotes.FirstOrDefault(r => r.Symbol == q.Symbol);
        // A tick for a symbol not in the list adds a row, which also rebuilds the visible list.
        if (row == null) AllQuotes.Add(new QuoteItem(q));
        else row.Update(q);
        // Until the sheet's bars arrive, its line follows the ticks.
        if (row != null && row == SheetItem && _sheetBars == null) SheetSparkline = row.Sparkline.ToArray();
    }

    private void OnAccount(Account a)
    {
        // Updates for another login are ignored; with no account yet, any update is accepted.
        if (Account != null && a.Login != Account.Login) return;
        // Keeps the known email when the update carries none.
        a.Email ??= Account?.Email;
        Account = a;
        var i = LinkedAccounts.ToList().FindIndex(x => x.Login == a.Login);
        // Replacing by index raises a replace change, so bound account lists redraw that entry.
        if (i >= 0) LinkedAccounts[i] = a;
    }

    private void Upsert(Order o)
    {
        // Looks up by ticket: an existing order is replaced in place and a new one is appended.
        var i = OpenOrders.ToList().FindIndex(x => x.Ticket == o.Ticket);
        if (i >= 0) OpenOrders[i] = o;
        else OpenOrders.Add(o);
    }

    private void Remove(int ticket)
    {
        var row = OpenOrders.FirstOrDefault(x => x.Ticket == ticket);
        if (row != null) OpenOrders.Remove(row);
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var i in items) target.Add(i);
    }

    /// <summary>"positions", "pending" or "history": the orders tab's section.</summary>
    [ObservableProperty] private string _ordersTab = "positions";

    [RelayCommand]
    private void SetOrdersTab(string tab) => OrdersTab = tab;

    /// <summary>The account sheet: the linked accounts to switch between.</summary>
    [RelayCommand]
    private Task OpenAccountSheet() => PickAccount();

    /// <summary>Choose one of the linked accounts (the account chip and the More tab).</summary>
    [RelayCommand]
    private async Task PickAccount()
    {
        var page = Shell.Current?.CurrentPage;
        // Needs at least two accounts to choose between; otherwise nothing opens.
        if (page == null || LinkedAccounts.Count < 2) return;
        var choice = await page.DisplayActionSheet(Loc.T("account.switch"), Loc.T("common.cancel"), null,
            LinkedAccounts.Select(a => $"#{a.Login}").ToArray());
        // The sheet returns the chosen label, so it is matched back through the same "#login"
        // text; cancel matches nothing.
        var picked = LinkedAccounts.FirstOrDefault(a => $"#{a.Login}" == choice);
        if (picked != null) await SwitchAccount(picked);
    }

    [RelayCommand]
    private async Task SwitchAccount(Account? target)
    {
        // Ignores null, the current account, and taps made while a switch is already running.
        if (target == null || target.Login == Account?.Login || IsSwitchingAccount) return;
        IsSwitchingAccount = true;
        try
        {
            var res = await _api.SwitchAccountAsync(target.Login);
            // The old hub connection is dropped before InitializeAsync reconnects for the new
            // account.
            await _signalR.DisconnectAsync();
            // Falls back to the tapped account if the switch answer has none.
            await InitializeAsync(res.Account ?? target);
        }
        finally { IsSwitchingAccount = false; }
    }

    [RelayCommand]
    private async Task Logout()
    {
        // Signs out on the server, drops the hub, then resets navigation to the login route.
        await _api.LogoutAsync();
        await _signalR.DisconnectAsync();
        await Shell.Current.GoToAsync("//login");
    }

    // ── Quote list: stream, rail, search ─────────────────────────────────────

    private bool _streaming = true;

    /// <summary>The quotes tab is on screen: quote ticks update the rows again.</summary>
    public Task StartAsync()
    {
        // Each return to the tab turns streaming back on and resubscribes every listed symbol.
        _streaming = true;
        return _signalR.SubscribeAsync(AllQuotes.Select(q => q.Symbol).ToArray());
    }

    /// <summary>The quotes tab left the screen: ticks no longer update the rows.</summary>
    public void Stop() => _streaming = false;

    /// <summary>The plain list (no rail chip chosen).</summary>
    public const string Price = "price";

    /// <summary>Price, or the chosen rail chip (fav, raisers, fallers or a category).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RailMode), nameof(IsCategoryMode))]
    private string _selectedMode = Price;

    /// <summary>
    /// Mirrors SelectedMode and is raised along with it.
    /// </summary>
    public string RailMode => SelectedMode;
    public bool IsCategoryMode => SelectedMode != Price;

    [ObservableProperty] private bool _isSearchOpen;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isAddSymbolOpen;

    /// <summary>The rows shown: section headers and quotes after the rail chip and the search.</summary>
    public ObservableCollection<object> VisibleQuotes { get; } = new();
    public bool IsQuotesEmpty => VisibleQuotes.Count == 0;

    /// <summary>
    /// Changing the mode or the search text rebuilds the visible list.
    /// </summary>
    partial void OnSelectedModeChanged(string value) => RebuildVisibleQuotes();
    partial void OnSearchTextChanged(string value) => RebuildVisibleQuotes();

    /// <summary>A rail chip: choosing the active chip again goes back to the plain list.</summary>
    [RelayCommand]
    private void SelectRail(string key) => SelectedMode = key == SelectedMode ? Price : key;

    [RelayCommand]
    private void ToggleSearch()
    {
        IsSearchOpen = !IsSearchOpen;
        // Closing the search clears the text, which rebuilds the unfiltered list.
        if (!IsSearchOpen) SearchText = "";
    }

    /// <summary>Rail chip key → label key; a quote's category maps to the chip whose stem it starts with.</summary>
    public static readonly (string Key, string Stem, string LabelKey)[] Rail =
    [
        ("fav", "", "markets.groupFavourites"),
        ("raisers", "", "rail.topRaisers"),
        ("fallers", "", "rail.topFallers"),
        ("forex", "forex", "markets.groupForex"),
        ("metals", "metal", "markets.groupMetals"),
        ("indices", "ind", "markets.groupIndices"),
        ("crypto", "crypto", "markets.groupCrypto"),
        ("energies", "energ", "markets.groupEnergies"),
        ("commodities", "commodit", "markets.groupCommodities"),
    ];

    /// <summary>
    /// A key not in Rail gives the default tuple, whose null LabelKey falls back to the key itself.
    /// </summary>
    public static string RailLabel(string key) => Loc.T(Rail.FirstOrDefault(r => r.Key == key).LabelKey ?? key);

    /// <summary>
    /// Category "Metals" starts with "metal" and maps to "metals", and "Indices" maps to "indices".
    /// "Stocks" matches no stem and gives "". Chips with empty stems never match a category.
    /// </summary>
    private static string RailKeyOf(QuoteItem q) =>
        Rail.FirstOrDefault(r => r.Stem != "" && q.Category.StartsWith(r.Stem, StringComparison.OrdinalIgnoreCase)).Key ?? "";

    private void RebuildVisibleQuotes()
    {
        IEnumerable<QuoteItem> rows = AllQuotes;
        // The search applies before the mode and matches symbol or description, ignoring case.
        var s = SearchText?.Trim() ?? "";
        if (s.Length > 0)
            rows = rows.Where(q => q.Symbol.Contains(s, StringComparison.OrdinalIgnoreCase)
                                   || q.Description.Contains(s, StringComparison.OrdinalIgnoreCase));
        VisibleQuotes.Clear();
        switch (SelectedMode)
        {
            case Price:
                // The plain list is grouped by category, each group under its header.
                foreach (var g in rows.GroupBy(RailKeyOf))
                {
                    // Groups keep the order of their first quote in AllQuotes. The group with no
                    // chip is headed by its first quote's category in capitals.
                    VisibleQuotes.Add(new SectionHeaderRow(g.Key == "" ? g.First().Category.ToUpperInvariant() : RailLabel(g.Key)));
                    foreach (var q in g) VisibleQuotes.Add(q);
                }
                break;
            case "fav":
                // Favourites are read from preferences once per rebuild.
                var favs = Favourites;
                foreach (var q in rows.Where(q => favs.Contains(q.Symbol, StringComparer.OrdinalIgnoreCase))) VisibleQuotes.Add(q);
                break;
            case "raisers":
                // Only rising symbols appear, largest gain first; unchanged ones appear in neither
                // list.
                foreach (var q in rows.Where(q => q.DayPctRaw > 0).OrderByDescending(q => q.DayPctRaw)) VisibleQuotes.Add(q);
                break;
            case "fallers":
                // Only falling symbols appear, biggest loss first.
                foreach (var q in rows.Where(q => q.DayPctRaw < 0).OrderBy(q => q.DayPctRaw)) VisibleQuotes.Add(q);
                break;
            default:
                // Any other mode is a category chip key, compared with each quote's derived chip.
                foreach (var q in rows.Where(q => RailKeyOf(q) == SelectedMode)) VisibleQuotes.Add(q);
                break;
        }
        // Raised by hand because changes to the collection don't notify it.
        OnPropertyChanged(nameof(IsQuotesEmpty));
    }

    // ── Favourites (symbols the user added to the list) ──────────────────────

    private const string FavouritesKey = "fav_symbols";

    /// <summary>
    /// Stored as one comma-joined string. Empty pieces are dropped, so an unset key gives an empty
    /// array.
    /// </summary>
    public static string[] Favourites =>
        Preferences.Default.Get(FavouritesKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Adds a symbol to the favourites and to the quote list, and subscribes to its ticks.</summary>
    public async Task<bool> AddSymbolAsync(string symbol)
    {
        // An unknown symbol returns false and changes nothing.
        var quote = await _api.GetQuoteAsync(symbol);
        if (quote == null) return false;
        var favs = Favourites.ToList();
        // Compares ignoring case and stores the server's spelling of the symbol.
        if (!favs.Contains(quote.Symbol, StringComparer.OrdinalIgnoreCase))
        {
            favs.Add(quote.Symbol);
            Preferences.Default.Set(FavouritesKey, string.Join(",", favs));
        }
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // A new row rebuilds the list through CollectionChanged. An existing row needs an
            // explicit rebuild so the favourites chip picks up the symbol.
            if (AllQuotes.All(q => q.Symbol != quote.Symbol)) AllQuotes.Add(new QuoteItem(quote));
            else RebuildVisibleQuotes();
        });
        // Subscribes to ticks for the added symbol.
        await _signalR.SubscribeAsync(quote.Symbol);
        return true;
    }

    [RelayCommand]
    private Task OpenAddSymbol() => Shell.Current.GoToAsync("addsymbol");

    // ── Top movers ───────────────────────────────────────────────────────────

    public ObservableCollection<MoverRow> VisibleMovers { get; } = new();
    public int MoversVisibleCount => VisibleMovers.Count;

    private async Task LoadMoversAsync()
    {
        // Asks for five movers and replaces the whole list on the main thread.
        var movers = await _api.GetMoversAsync(5);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            VisibleMovers.Clear();
            foreach (var m in movers)
                VisibleMovers.Add(new MoverRow
                {
                    Symbol = m.Symbol,
                    Description = m.Description,
                    DailyStr = (m.Daily >= 0 ? "+" : "") + m.Daily.ToString("0.00", CultureInfo.InvariantCulture) + "%",
                    DailyColor = m.Daily >= 0 ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C"),
                });
            OnPropertyChanged(nameof(MoversVisibleCount));
        });
    }

    [RelayCommand]
    private Task OpenChart(string symbol)
    {
        SelectedSymbol = symbol;
        // The symbol is escaped so that characters such as '/' or '#' survive the query string.
        return Shell.Current.GoToAsync($"//dashboard/chart?symbol={Uri.EscapeDataString(symbol)}");
    }

    // ── Symbol sheet ─────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isSheetOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SellCapsLabel), nameof(BuyCapsLabel))]
    private QuoteItem? _sheetItem;
    [ObservableProperty] private double[]? _sheetSparkline;
    private double[]? _sheetBars;

    public string SellCapsLabel => Loc.T("depth.sellAt", ("price", SheetItem?.BidStr ?? "")).ToUpperInvariant();
    public string BuyCapsLabel => Loc.T("depth.buyAt", ("price", SheetItem?.AskStr ?? "")).ToUpperInvariant();

    /// <summary>A quote row was tapped: its sheet with prices, low/high, spread, swaps and the day's line.</summary>
    [RelayCommand]
    private async Task OpenSheet(QuoteItem item)
    {
        SheetItem = item;
        SelectedSymbol = item.Symbol;
        // Clearing the bars lets ticks drive the line again until this symbol's bars arrive.
        _sheetBars = null;
        // Shows a copy of the tick sparkline at once, so later ticks don't change the array under
        // the view.
        SheetSparkline = item.Sparkline.ToArray();
        IsSheetOpen = true;
        try
        {
            // Requests 48 hourly bars and reads each bar's "close"; bars without one are dropped.
            // Any failure here keeps the tick line.
            using var doc = JsonDocument.Parse(await _api.GetBarsRawAsync(item.Symbol, "H1", 48));
            var closes = doc.RootElement.EnumerateArray()
                .Select(b => b.TryGetProperty("close", out var c) ? c.GetDouble() : double.NaN)
                .Where(c => !double.IsNaN(c)).ToArray();
            // Needs at least two points and the same item still on the sheet. Setting _sheetBars
            // also stops OnQuote from overwriting the line.
            if (closes.Length >= 2 && SheetItem == item) SheetSparkline = _sheetBars = closes;
        }
        catch { }
    }

    [RelayCommand]
    private void CloseSheet()
    {
        IsSheetOpen = false;
        // Closing the sheet also closes its specification panel.
        IsSpecOpen = false;
    }

    [RelayCommand]
    private Task OpenChartFromSheet()
    {
        if (SheetItem == null) return Task.CompletedTask;
        IsSheetOpen = false;
        return OpenChart(SheetItem.Symbol);
    }

    /// <summary>"sell" from the sell tile; no parameter from the buy tile.</summary>
    [RelayCommand]
    private Task TradeFromSheet(string? side)
    {
        if (SheetItem == null) return Task.CompletedTask;
        IsSheetOpen = false;
        // Any side other than "sell", including none, opens a buy ticket.
        return Shell.Current.GoToAsync($"orderentry?symbol={Uri.EscapeDataString(SheetItem.Symbol)}&side={(side == "sell" ? "sell" : "buy")}");
    }

    [RelayCommand]
    private Task OpenDepthFromSheet()
    {
        if (SheetItem == null) return Task.CompletedTask;
        IsSheetOpen = false;
        return Shell.Current.GoToAsync($"depth?symbol={Uri.EscapeDataString(SheetItem.Symbol)}");
    }

    // ── Symbol specification ─────────────────────────────────────────────────

    [ObservableProperty] private bool _isSpecOpen;
    [ObservableProperty] private bool _isSpecLoading;
    public ObservableCollection<SpecDisplayRow> SpecRows { get; } = new();

    [RelayCommand]
    private async Task OpenSpec()
    {
        if (SheetItem == null) return;
        // Old rows are cleared and the loading flag shown before the request.
        SpecRows.Clear();
        IsSpecOpen = true;
        IsSpecLoading = true;
        try
        {
            var spec = await _api.GetSymbolSpecAsync(SheetItem.Symbol);
            // A missing specification shows a single header row saying there is no quote.
            if (spec == null) { SpecRows.Add(SpecDisplayRow.Header(Loc.T("symbolInfo.noQuote"))); return; }
            foreach (var row in SpecDisplayRow.From(spec)) SpecRows.Add(row);
        }
        finally { IsSpecLoading = false; }
    }

    [RelayCommand]
    private void CloseSpec() => IsSpecOpen = false;
}
