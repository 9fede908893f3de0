using System.Collections.ObjectModel;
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
    private bool _hubsWired;

    public DashboardViewModel(ApiService api, SignalRService signalR)
    {
        _api = api;
        _signalR = signalR;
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
    public double TotalPnl => Account == null ? 0 : Account.Equity - Account.Balance;
    public string TotalPnlStr => (TotalPnl >= 0 ? "+" : "") + TradingPrefs.FormatAmount(TotalPnl);
    public Color TotalPnlColor => TotalPnl >= 0 ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");

    partial void OnIsConnectedChanged(bool value) => OnPropertyChanged(nameof(StatusText));
    partial void OnIsSwitchingAccountChanged(bool value) => OnPropertyChanged(nameof(StatusText));

    /// <summary>
    /// After sign-in: the account, the linked accounts, the open orders and the quotes, then the
    /// hubs, which keep all of them current.
    /// </summary>
    public async Task InitializeAsync(Account account)
    {
        Account = account;
        WireHubs();

        var accounts = await _api.GetAccountsAsync();
        var orders = await _api.GetOpenOrdersAsync();
        var quotes = await _api.GetQuotesAsync();
        var watchlist = await _api.GetGroupWatchlistAsync();
        if (watchlist.Length > 0)
            quotes = quotes.Where(q => watchlist.Contains(q.Symbol, StringComparer.OrdinalIgnoreCase)).ToArray();

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            LinkedAccounts.Clear();
            foreach (var a in accounts?.Accounts ?? new List<Account> { account }) LinkedAccounts.Add(a);
            OnPropertyChanged(nameof(HasLinkedAccounts));
            Account = LinkedAccounts.FirstOrDefault(a => a.Login == account.Login) ?? account;
            Replace(OpenOrders, orders);
            AllQuotes.Clear();
            foreach (var q in quotes) AllQuotes.Add(new QuoteItem(q));
            if (string.IsNullOrEmpty(SelectedSymbol)) SelectedSymbol = AllQuotes.FirstOrDefault()?.Symbol ?? "";
        });

        await _signalR.ConnectAsync();
        await _signalR.SubscribeAsync(AllQuotes.Select(q => q.Symbol).ToArray());
        IsConnected = _signalR.IsConnected;
    }

    private void WireHubs()
    {
        if (_hubsWired) return;
        _hubsWired = true;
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
        var row = AllQuotes.FirstOrDefault(r => r.Symbol == q.Symbol);
        if (row == null) AllQuotes.Add(new QuoteItem(q));
        else row.Update(q);
        IsConnected = true;
    }

    private void OnAccount(Account a)
    {
        if (Account != null && a.Login != Account.Login) return;
        a.Email ??= Account?.Email;
        Account = a;
        var i = LinkedAccounts.ToList().FindIndex(x => x.Login == a.Login);
        if (i >= 0) LinkedAccounts[i] = a;
    }

    private void Upsert(Order o)
    {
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
        if (page == null || LinkedAccounts.Count < 2) return;
        var choice = await page.DisplayActionSheet(Loc.T("account.switch"), Loc.T("common.cancel"), null,
            LinkedAccounts.Select(a => $"#{a.Login}").ToArray());
        var picked = LinkedAccounts.FirstOrDefault(a => $"#{a.Login}" == choice);
        if (picked != null) await SwitchAccount(picked);
    }

    [RelayCommand]
    private async Task SwitchAccount(Account? target)
    {
        if (target == null || target.Login == Account?.Login || IsSwitchingAccount) return;
        IsSwitchingAccount = true;
        try
        {
            var res = await _api.SwitchAccountAsync(target.Login);
            await _signalR.DisconnectAsync();
            await InitializeAsync(res.Account ?? target);
        }
        finally { IsSwitchingAccount = false; }
    }
}
