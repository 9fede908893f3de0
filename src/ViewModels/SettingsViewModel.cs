/*
 * Backs the settings screen: language, theme, trading, chart, number-format and notification
 * properties read and write the shared static Loc, ThemeService and TradingPrefs state directly,
 * and each setter raises PropertyChanged so bound controls redraw. Text-entry setters parse the
 * input and keep the old value when it is invalid or not positive. The constructor takes the
 * server URL from ApiService and the signed-in profile from a DashboardViewModel. The commands
 * call ApiService for password change, password reset and two-factor setup, and show any error as
 * message text instead of letting it escape.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The only service the commands use; it is set once in the constructor.
    /// </summary>
    private readonly ApiService _api;

    /// <summary>
    /// Names are in the same order as Loc.Languages, so a picker index maps straight onto
    /// LanguageIndex.
    /// </summary>
    public string[] Languages { get; } = Loc.Languages.Select(l => l.Name).ToArray();

    [ObservableProperty] private string _serverUrl = "";
    /// <summary>
    /// The badge text is looked up once at construction, and in this class only a successful Verify
    /// replaces it.
    /// </summary>
    [ObservableProperty] private string _totpStatus = Loc.T("settings.totpNone");
    [ObservableProperty] private bool _showEnable = true;
    [ObservableProperty] private bool _showVerify;
    [ObservableProperty] private string _secret = "";
    [ObservableProperty] private string _provisioningUri = "";
    [ObservableProperty] private string _verifyCode = "";
    [ObservableProperty] private string _statusMessage = "";

    // Password change / reset
    [ObservableProperty] private string _pwCurrent = "";
    [ObservableProperty] private string _pwNew = "";
    [ObservableProperty] private string _pwMessage = "";
    [ObservableProperty] private string _resetCurrent = "";
    [ObservableProperty] private string _generatedPassword = "";
    public bool HasGeneratedPassword => !string.IsNullOrEmpty(GeneratedPassword);

    /// <summary>
    /// HasGeneratedPassword is computed, so this hook raises its change each time GeneratedPassword
    /// is set, letting the view show or hide the generated-password block.
    /// </summary>
    partial void OnGeneratedPasswordChanged(string value) => OnPropertyChanged(nameof(HasGeneratedPassword));

    public int LanguageIndex
    {
        // Gives -1 when the current Loc.Code is not in the list.
        get => Array.FindIndex(Loc.Languages, l => l.Code == Loc.Code);
        set
        {
            // An out-of-range index, such as -1 from a cleared picker, returns early without
            // changing the language or raising a notification.
            if (value < 0 || value >= Loc.Languages.Length) return;
            Loc.Set(Loc.Languages[value].Code);
            OnPropertyChanged();
        }
    }

    public bool IsLightTheme
    {
        get => ThemeService.IsLight;
        set { ThemeService.Set(value); OnPropertyChanged(); }
    }

    // ---- Settings ---------------------------------------------------
    public bool OneClickEnabled
    {
        get => TradingPrefs.OneClickEnabled;
        set { TradingPrefs.OneClickEnabled = value; OnPropertyChanged(); }
    }
    public string OneClickHint => Loc.T("settings.oneClickHint");

    public string OneClickVolumeText
    {
        get => TradingPrefs.OneClickVolume.ToString("0.00");
        // For example "0.5" stores 0.5 and reads back as "0.50", while "abc" or "0" keeps the
        // previous volume. The notification still fires, so the field shows the stored value
        // again.
        set { if (double.TryParse(value, out var v) && v > 0) TradingPrefs.OneClickVolume = v; OnPropertyChanged(); }
    }

    public bool SoundOnFill
    {
        get => TradingPrefs.SoundOnFill;
        set { TradingPrefs.SoundOnFill = value; OnPropertyChanged(); }
    }

    public string DefaultLotsText
    {
        get => TradingPrefs.DefaultLots.ToString("0.00");
        set { if (double.TryParse(value, out var v) && v > 0) TradingPrefs.DefaultLots = v; OnPropertyChanged(); }
    }
    public string MaxDeviationText
    {
        get => TradingPrefs.MaxDeviationPoints.ToString();
        // Only whole numbers are accepted, so "2.5" fails int.TryParse and is discarded.
        set { if (int.TryParse(value, out var v) && v > 0) TradingPrefs.MaxDeviationPoints = v; OnPropertyChanged(); }
    }
    public bool ConfirmOrders
    {
        get => TradingPrefs.ConfirmOrders;
        set { TradingPrefs.ConfirmOrders = value; OnPropertyChanged(); }
    }

    public bool AutoAttachSlTp
    {
        get => TradingPrefs.AutoAttachSlTp;
        set { TradingPrefs.AutoAttachSlTp = value; OnPropertyChanged(); }
    }
    public string AutoSlText
    {
        get => TradingPrefs.AutoSlPoints.ToString();
        set { if (int.TryParse(value, out var v) && v > 0) TradingPrefs.AutoSlPoints = v; OnPropertyChanged(); }
    }
    public string AutoTpText
    {
        get => TradingPrefs.AutoTpPoints.ToString();
        set { if (int.TryParse(value, out var v) && v > 0) TradingPrefs.AutoTpPoints = v; OnPropertyChanged(); }
    }

    public string[] ChartTimezones { get; } = { Loc.T("settings.tzExchange"), Loc.T("settings.tzLocal") };
    public int ChartTimezoneIndex
    {
        // Any stored value other than "local" maps to index 0, the exchange entry.
        get => TradingPrefs.ChartTimezone == "local" ? 1 : 0;
        set { TradingPrefs.ChartTimezone = value == 1 ? "local" : "exchange"; OnPropertyChanged(); }
    }

    // Number display: picks the group/decimal look. An unknown stored code shows as the
    // first entry ("en-US").
    public string[] NumberFormats { get; } = { "1,234.56", "1.234,56", "1 234,56" };
    /// <summary>
    /// Parallel to NumberFormats: index i in one array picks entry i in the other.
    /// </summary>
    private static readonly string[] NumberFormatCodes = { "en-US", "de-DE", "fr-FR" };
    public int NumberFormatIndex
    {
        // IndexOf returns -1 for a code not in the list, and Math.Max turns that into 0.
        get => Math.Max(0, Array.IndexOf(NumberFormatCodes, TradingPrefs.NumberFormat));
        set
        {
            if (value >= 0 && value < NumberFormatCodes.Length)
                TradingPrefs.NumberFormat = NumberFormatCodes[value];
            OnPropertyChanged();
        }
    }

    public bool NotifyTrades
    {
        get => TradingPrefs.NotifyTrades;
        set { TradingPrefs.NotifyTrades = value; OnPropertyChanged(); }
    }
    public bool NotifyPending
    {
        get => TradingPrefs.NotifyPending;
        set { TradingPrefs.NotifyPending = value; OnPropertyChanged(); }
    }
    public bool NotifyAlerts
    {
        get => TradingPrefs.NotifyAlerts;
        set { TradingPrefs.NotifyAlerts = value; OnPropertyChanged(); }
    }
    public bool NotifyNews
    {
        get => TradingPrefs.NotifyNews;
        set { TradingPrefs.NotifyNews = value; OnPropertyChanged(); }
    }

    // Who's signed in — name, e-mail, account. Loaded when the view model is created.
    [ObservableProperty] private string _profileName = "";
    [ObservableProperty] private string _profileEmail = "";
    [ObservableProperty] private string _profileGroup = "";
    [ObservableProperty] private string _profileCurrency = "";
    [ObservableProperty] private string _profileAccountNo = "";
    [ObservableProperty] private string _profileInitials = "";

    private void LoadProfile(DashboardViewModel dashboard)
    {
        // Uses the first linked account when no account is selected. If neither exists, account is
        // null and the group, currency and account number are left empty.
        var account = dashboard.Account ?? dashboard.LinkedAccounts.FirstOrDefault();
        // The "Trader" placeholder also feeds the initials below, so the monogram is never built
        // from an empty name.
        var name = string.IsNullOrWhiteSpace(account?.Name) ? "Trader" : account!.Name;
        ProfileName = name;
        ProfileEmail = dashboard.Email;
        ProfileGroup = account?.Group ?? "";
        ProfileCurrency = account?.Currency ?? "";
        ProfileAccountNo = account == null ? "" : Loc.T("settings.accountNo", ("login", account.Login.ToString()));
        ProfileInitials = Monogram.Initials(name);
    }

    public SettingsViewModel(ApiService api, DashboardViewModel dashboard)
    {
        _api = api;
        ServerUrl = _api.BaseUrl;
        LoadProfile(dashboard);
    }

    [RelayCommand]
    private async Task ChangePassword()
    {
        PwMessage = "";
        // The new password needs at least 6 characters, while the current one only has to be
        // non-empty.
        if (string.IsNullOrEmpty(PwCurrent) || PwNew.Length < 6)
        {
            PwMessage = Loc.T("settings.pwNeedBoth");
            return;
        }
        try
        {
            await _api.ChangePasswordAsync(PwCurrent, PwNew);
            PwMessage = Loc.T("settings.pwChanged");
            // Both fields are cleared only on success, so after a failure the user can retry
            // without retyping.
            PwCurrent = "";
            PwNew = "";
        }
        catch (Exception ex) { PwMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task ResetPassword()
    {
        PwMessage = "";
        // Clearing this first means a password from an earlier reset does not stay on screen after
        // a failed or rejected attempt.
        GeneratedPassword = "";
        if (string.IsNullOrEmpty(ResetCurrent))
        {
            PwMessage = Loc.T("settings.pwConfirmCurrent");
            return;
        }
        try
        {
            // Setting the result makes HasGeneratedPassword true, and the confirmation field is
            // cleared only after the call succeeds.
            GeneratedPassword = await _api.ResetPasswordAsync(ResetCurrent);
            ResetCurrent = "";
        }
        catch (Exception ex) { PwMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task StartSetup()
    {
        StatusMessage = Loc.T("settings.totpRequesting");
        try
        {
            var result = await _api.Setup2FAAsync();
            // A null result counts as failure, and ShowEnable stays true so the user can start
            // again.
            if (result == null)
            {
                StatusMessage = Loc.T("settings.totpSetupFailed");
                return;
            }
            Secret = result.Secret;
            ProvisioningUri = result.ProvisioningUri;
            // Hides the enable button and shows the verify step, where the user scans or enters
            // the secret and types a code.
            ShowEnable = false;
            ShowVerify = true;
            StatusMessage = Loc.T("settings.totpScan");
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("settings.errorFmt", ("msg", ex.Message));
        }
    }

    [RelayCommand]
    private async Task Verify()
    {
        StatusMessage = "";
        try
        {
            // VerifyCode is sent exactly as typed, with no format check on this side.
            var ok = await _api.Verify2FAAsync(VerifyCode);
            if (ok)
            {
                TotpStatus = Loc.T("settings.totpEnabledBadge");
                // ShowEnable is already false from StartSetup, so once enabled both the enable and
                // verify sections stay hidden.
                ShowVerify = false;
                StatusMessage = Loc.T("settings.totpEnabledMsg");
            }
            else
            {
                StatusMessage = Loc.T("settings.totpInvalid");
            }
        }
        catch (Exception ex)
        {
            // An exception and a false result are reported differently: the exception text is
            // wrapped in the error format.
            StatusMessage = Loc.T("settings.errorFmt", ("msg", ex.Message));
        }
    }

}
