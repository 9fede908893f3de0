using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace DorlaZo.Mobile.ViewModels;

// Aurora's "More" tab — the account-management hub. Account hero sits at top,
// then the legacy menu re-styled as Aurora rows: Profile · Wallet Section ·
// Settings & Tools.

public partial class MoreViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly DashboardViewModel _dash;
    private readonly NotificationInbox _inbox;

    [ObservableProperty] private bool _hasAccount;
    [ObservableProperty] private string _accountName = "";
    [ObservableProperty] private string _accountSubtitle = "";
    [ObservableProperty] private string _monogram = "";
    [ObservableProperty] private Microsoft.Maui.Graphics.Color _monogramColor = Tok.Get("Surface3", "#1D2740");
    [ObservableProperty] private string _balanceStr = "—";
    [ObservableProperty] private string _equityStr = "—";
    [ObservableProperty] private string _pnlStr = "—";
    [ObservableProperty] private Microsoft.Maui.Graphics.Color _pnlColor = Tok.Get("Muted2", "#606E86");

    // Aurora settings-list value text (an inline value under each row's title).
    [ObservableProperty] private string _profileValueStr = "";
    // Wallet row value — the account balance, the thing you open Funds to act on.
    [ObservableProperty] private string _fundsValueStr = "";

    // Tickets / Alerts pills are server-ticketing and inbox features, mostly not
    // built out yet — until they return a count they stay empty (no badge, no
    // value), so the menu rows read as quiet navigation rather than fake data.
    [ObservableProperty] private bool _hasTicketsValue;
    [ObservableProperty] private string _ticketsValueStr = "";
    [ObservableProperty] private bool _hasAlertsValue;
    [ObservableProperty] private string _alertsValueStr = "";

    [ObservableProperty] private bool _hasSettingsPreview;
    [ObservableProperty] private string _settingsPreviewStr = "";

    public MoreViewModel(ApiService api, DashboardViewModel dash, NotificationInbox inbox)
    {
        _api = api;
        _dash = dash;
        _inbox = inbox;
        // Inbox, prefs and language events may fire off the UI thread, and they touch bound
        // properties, so they are marshalled to the main thread.
        _inbox.Changed += () => MainThread.BeginInvokeOnMainThread(RefreshAlertsBadge);
        // The header follows the account a switch (started here or on the dashboard) lands on.
        _dash.PropertyChanged += (_, e) =>
        {
            // Reload only when the switch finishes, that is when the flag drops back to false, so
            // the header shows the account the switch landed on.
            if (e.PropertyName == nameof(DashboardViewModel.IsSwitchingAccount) && !_dash.IsSwitchingAccount) _ = LoadAccountAsync();
        };
        RefreshSettingsPreview();
        TradingPrefs.Changed += () => MainThread.BeginInvokeOnMainThread(RefreshSettingsPreview);
        Loc.Instance.PropertyChanged += (_, __) => MainThread.BeginInvokeOnMainThread(() =>
        {
            // LanguageValueStr is computed and raises no change of its own, so it is raised here.
            OnPropertyChanged(nameof(LanguageValueStr));
            RefreshSettingsPreview();
        });
    }

    public string[] Languages { get; } = Loc.Languages.Select(l => l.Name).ToArray();
    public int LanguageIndex
    {
        // This is -1 when the current code is not in the list, and LanguageValueStr then shows "".
        get => System.Array.FindIndex(Loc.Languages, l => l.Code == Loc.Code);
        set
        {
            // Out-of-range indexes, such as a picker's -1, are ignored.
            if (value < 0 || value >= Loc.Languages.Length) return;
            Loc.Set(Loc.Languages[value].Code);
            OnPropertyChanged();
        }
    }
    public string LanguageValueStr => LanguageIndex is >= 0 && LanguageIndex < Languages.Length
        ? Languages[LanguageIndex]
        : "";

    public bool IsLightTheme
    {
        get => ThemeService.IsLight;
        set { ThemeService.Set(value); OnPropertyChanged(); }
    }

    [RelayCommand]
    private Task OpenAlerts() => Shell.Current.GoToAsync("alerts");

    [RelayCommand]
    private Task OpenFunds() => Shell.Current.GoToAsync("funds");

    [RelayCommand]
    private Task OpenSettings() => Shell.Current.GoToAsync("settings");

    [RelayCommand]
    private Task OpenProfile() => Shell.Current.GoToAsync("profile");

    [RelayCommand]
    private Task OpenTicketing() => Shell.Current.GoToAsync("tickets");
    public IRelayCommand SwitchAccountCommand => _dash.PickAccountCommand;

    // Coin / brand palette for account token-disc avatars — legacy Kotlin wallet rows.
    private static readonly string[] MonogramPalette =
        ["#3B7DFF", "#E0466A", "#E8B866", "#26D0A5", "#9945FF", "#F7931A", "#7A8AA8", "#D16A3A", "#7B8CF0"];

    private static Microsoft.Maui.Graphics.Color ColorForLogin(long login) =>
        Microsoft.Maui.Graphics.Color.FromArgb(MonogramPalette[System.Math.Abs(login) % MonogramPalette.Length]);

    public Task LoadAllAsync()
    {
        RefreshSettingsPreview();
        // Account and support loads run concurrently, and each applies its own results on the main
        // thread.
        return Task.WhenAll(LoadAccountAsync(), LoadSupportAsync());
    }

    private void RefreshSettingsPreview()
    {
        var parts = new List<string>();
        if (TradingPrefs.OneClickEnabled) parts.Add(Loc.T("more.oneClickShort"));
        if (TradingPrefs.SoundOnFill) parts.Add(Loc.T("more.soundShort"));
        // With no prefs enabled the preview is empty and hidden.
        SettingsPreviewStr = string.Join(" · ", parts);
        HasSettingsPreview = parts.Count > 0;
    }

    private async Task LoadAccountAsync()
    {
        try
        {
            var res = await _api.GetAccountsAsync();
            // If the current login is not in the list, the first account is used. A null response
            // falls through to "no account".
            var account = res?.Accounts.FirstOrDefault(a => a.Login == res.Current)
                          ?? res?.Accounts.FirstOrDefault();
            // Only the flag is cleared here; the previous header strings stay as they were.
            if (account is null) { MainThread.BeginInvokeOnMainThread(() => HasAccount = false); return; }

            var name = !string.IsNullOrWhiteSpace(account.Name) ? account.Name : $"#{account.Login}";
            double pnl = account.Equity - account.Balance;

            try
            {
                var positions = await _api.GetOpenOrdersAsync();
                // A null positions list counts as having open positions, so the P&L is zeroed only
                // when the server returns a list with no position in it. If this call throws,
                // equity minus balance is kept.
                bool hasOpen = positions?.Any(o => o.IsPosition) != false;
                if (!hasOpen)
                {
                    pnl = 0;
                }
            }
            catch { /* open-orders / positions optional */ }

            // This equals account equity unless P&L was zeroed above, in which case equity is
            // shown as the balance.
            double displayEquity = account.Balance + pnl;

            var monogram = Services.Monogram.Initials(name);
            var monogramColor = ColorForLogin(account.Login);

            var subtitle = $"{account.Login} · {account.Group} · 1:{account.Leverage}";

            var balanceStr = TradingPrefs.FormatAmount(account.Balance) + " " + account.Currency;
            var equityStr = TradingPrefs.FormatAmount(displayEquity) + " " + account.Currency;
            var pnlStr = (pnl >= 0 ? "+" : "") + TradingPrefs.FormatAmount(pnl) + " " + account.Currency;
            if (account.Balance > 0)
            {
                // The percentage is skipped when the balance is zero or negative, which avoids
                // dividing by it. For example, a balance of 1000 and a P&L of -12.34 gives "
                // (-1.23%)". The sign is written separately from Abs, so a value that rounds to
                // zero reads "+0.00%".
                var pct = System.Math.Round(pnl / account.Balance * 100, 2);
                pnlStr += $" ({(pct < 0 ? "-" : "+")}{System.Math.Abs(pct):F2}%)";
            }
            var pnlColor = pnl > 0 ? Tok.Get("Up", "#26D0A5")
                         : pnl < 0 ? Tok.Get("Down", "#FF5D6C")
                         : Tok.Get("Muted2", "#606E86");

            var profileValue = account.Login.ToString();
            var fundsValue = TradingPrefs.FormatAmount(account.Balance);

            // Values are built before this call and assigned together, so HasAccount turns true
            // only after every field is filled.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                AccountName = name;
                AccountSubtitle = subtitle;
                Monogram = monogram;
                MonogramColor = monogramColor;
                BalanceStr = balanceStr;
                EquityStr = equityStr;
                PnlStr = pnlStr;
                PnlColor = pnlColor;
                ProfileValueStr = profileValue;
                FundsValueStr = fundsValue;
                HasAccount = true;
            });
        }
        catch { MainThread.BeginInvokeOnMainThread(() => HasAccount = false); }
    }

    private async Task LoadSupportAsync()
    {
        // Tickets/Alerts are server-ticketing / inbox features that mostly aren't
        // built yet — show no badge and no placeholder counts until they report real
        // data, so the menu rows read as quiet navigation instead of stale 1/3 pills.
        MainThread.BeginInvokeOnMainThread(RefreshAlertsBadge);
        try
        {
            var tickets = await _api.GetTicketsAsync(0, 100);
            // Only the first 100 tickets are counted, and the status is matched without regard to
            // case.
            int open = tickets.Items.Count(t => string.Equals(t.Status, "open", System.StringComparison.OrdinalIgnoreCase));
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A count of zero hides the badge.
                HasTicketsValue = open > 0;
                TicketsValueStr = open.ToString();
            });
        }
        catch
        {
            MainThread.BeginInvokeOnMainThread(() => HasTicketsValue = false);
        }
    }

    // Count of unread rows in the notification inbox (Aurora's messages panel).
    private void RefreshAlertsBadge()
    {
        int unread = _inbox.UnreadCount;
        HasAlertsValue = unread > 0;
        AlertsValueStr = unread.ToString();
    }
}
