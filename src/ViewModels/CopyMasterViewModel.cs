/*
 * Shows one Master's profile and lets the user follow them or change an existing copy
 * subscription. LoadAsync gets the Master's details and the user's subscriptions. On the main
 * thread it then stores the Master, builds the equity series and the monthly return bars, and
 * fills the form if a subscription already exists. The header properties read from that stored
 * Master each time they are asked for. When the user views their own profile, their followers and
 * fee income load after that. Submit turns the form strings into a request and sends either a
 * subscribe or an update. After a success it records the new state, so the next submit is an
 * update.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Profile of a single Master: who they are, their track record (equity),
/// and the editable copy settings that create or update YOUR
/// copy-subscription. Numeric fields stay strings so a half-typed value
/// can't fail the whole submit.
/// </summary>
public partial class CopyMasterViewModel : ObservableObject
{
    private readonly ApiService _api;
    /// <summary>
    /// Stays null until LoadAsync finishes; every header property has a fallback for null, such as
    /// "—", 0 or false.
    /// </summary>
    private CopyMaster? _master;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loaded;

    public CopyMasterViewModel(ApiService api)
    {
        _api = api;
    }

    public long Login { get; private set; }

    // ---- Header display ---------------------------------------------------

    public string Name => _master?.Name is { Length: > 0 } n ? n : $"#{Login}";
    public string LoginStr => $"#{Login}";
    public bool HasLogo => !string.IsNullOrEmpty(_master?.LogoUrl);
    public string? LogoUrl => CopyAvatar.Absolute(_master?.LogoUrl);
    public string AvatarText => CopyAvatar.Initial(Name);
    public Color AvatarColor => CopyAvatar.ColorFor(Login);
    public bool Verified => _master?.Verified == true;
    public bool AveragesDown => _master?.StyleFlags?.Contains("averages_down") == true;
    public bool HighFrequency => _master?.StyleFlags?.Contains("high_frequency") == true;
    /// <summary>
    /// True only when a Master is loaded and Open is false; a null Master gives false, not closed.
    /// </summary>
    public bool Closed => _master is { Open: false };
    public string BioText => !string.IsNullOrWhiteSpace(_master?.Bio) ? _master.Bio : Loc.T("copy.origin.bioMissing");
    /// <summary>
    /// Adds a plus sign only for zero or positive values, so 12.34 shows as "+12.3%" and -4 as
    /// "-4.0%".
    /// </summary>
    public string ReturnStr => _master?.LifetimeReturn is { } r ? (r >= 0 ? "+" : "") + r.ToString("F1") + "%" : "—";
    public Color ReturnColor => _master?.LifetimeReturn is { } r2
        ? (r2 >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C"))
        : Tok.Get("Muted2", "#606E86");
    public string DrawdownStr => _master?.MaxDrawdownPct is { } d ? d.ToString("F1") + "%" : "—";
    public string FollowersStr => (_master?.Followers ?? 0).ToString();
    public string ExperienceStr => Loc.T("copy.masters.days", ("n", (_master?.HistoryDays ?? 0).ToString()));

    /// <summary>1..5 risk ladder from the maximum drawdown.</summary>
    public int? RiskBand => _master?.MaxDrawdownPct is { } dd
        ? dd < 5 ? 1 : dd < 10 ? 2 : dd < 20 ? 3 : dd < 35 ? 4 : 5
        : null;

    public string RiskLabel => $"{Loc.T("copy.board.risk")} {RiskBand?.ToString() ?? "—"}";

    /// <summary>
    /// Follows RiskBand: a drawdown of 12.5 gives band 3, which is gold; with no drawdown the band
    /// is null and the muted colour is used.
    /// </summary>
    public Color RiskColor => RiskBand switch
    {
        1 or 2 => Tok.Get("Up", "#26D0A5"),
        3 => Tok.Get("Gold", "#E8B866"),
        4 or 5 => Tok.Get("Down", "#FF5D6C"),
        _ => Tok.Get("Muted2", "#606E86"),
    };

    public bool HasFee => _master?.FeePercent is { } f && f > 0;

    /// <summary>
    /// Any period other than "weekly" uses the monthly tag. A fee of 0 still produces a line here,
    /// even though HasFee is false for it.
    /// </summary>
    public string FeeLine => _master?.FeePercent is { } f
        ? Loc.T(_master.FeePeriod == "weekly" ? "copy.fee.tagWeekly" : "copy.fee.tagMonthly",
            ("pct", f.ToString("G")))
        : "";

    public string FeeHwmNote => Loc.T("copy.fee.termsHighWater");

    // ---- Master management (your own Master only) -------------------------

    public ObservableCollection<CopyFollowerRowVm> MyFollowers { get; } = new();

    [ObservableProperty] private bool _myFollowersIsMaster;
    [ObservableProperty] private bool _myFollowersMissing;
    [ObservableProperty] private int _myFollowerCount;
    [ObservableProperty] private string _feeAccruedStr = "—";
    [ObservableProperty] private bool _feeSettledMissing;
    [ObservableProperty] private string _feeSettledStr = "—";

    /// <summary>
    /// A Login of 0 means nothing has loaded yet, so it never counts as the user's own profile.
    /// </summary>
    public bool IsSelf => Login != 0 && Login == _api.CurrentLogin;

    public bool ShowMyFollowers => IsSelf && (MyFollowersIsMaster || MyFollowersMissing);

    /// <summary>
    /// "Empty" means the user is a Master with a good response but no followers, which is different
    /// from a failed response.
    /// </summary>
    public bool MyFollowersEmpty => MyFollowersIsMaster && !MyFollowersMissing && MyFollowers.Count == 0;

    /// <summary>
    /// A null response sets the missing flag and resets the count, list and fee strings to their
    /// defaults. The two computed properties are raised by hand because nothing generated raises
    /// them.
    /// </summary>
    private async Task LoadMyFollowersAsync()
    {
        var mine = await _api.GetCopyMyFollowersAsync();
        MainThread.BeginInvokeOnMainThread(() =>
        {
            MyFollowersMissing = mine == null;
            MyFollowersIsMaster = mine?.IsMaster == true;
            MyFollowerCount = mine?.FollowerCount ?? 0;
            MyFollowers.Clear();
            foreach (var f in mine?.Followers ?? Array.Empty<CopyFollowerRow>())
                MyFollowers.Add(new CopyFollowerRowVm(f));
            FeeAccruedStr = mine != null ? mine.FeeIncome.AccruedTotal.ToString("F2") : "—";
            FeeSettledMissing = mine?.FeeIncome.SettledLifetimeMissing == true;
            // The lifetime settled amount appears only when the response is present and does not
            // mark it as missing.
            FeeSettledStr = mine != null && !FeeSettledMissing
                ? mine.FeeIncome.SettledLifetime.ToString("F2") : "—";
            OnPropertyChanged(nameof(ShowMyFollowers));
            OnPropertyChanged(nameof(MyFollowersEmpty));
        });
    }

    // ---- Equity chart -----------------------------------------------------

    public double[] EquityValues { get; private set; } = Array.Empty<double>();

    /// <summary>
    /// A line needs at least two points, so a single sample counts as no equity.
    /// </summary>
    public bool HasEquity => EquityValues.Length >= 2;

    /// <summary>
    /// Monthly returns derived from equity: last point of each month vs the
    /// last point of the previous month. Months with no equity sample are skipped.
    /// </summary>
    public ObservableCollection<BarChartItem> MonthlyReturnBars { get; } = new();

    public bool HasMonthlyReturns => MonthlyReturnBars.Count > 0;

    /// <summary>
    /// Keeps the last sample of each month, in array order, under a "YYYY-MM" key. Zero-padding the
    /// month makes ordinal key order match time order. Example: last samples of 1100, 1210 and 1150
    /// in three months give bars of +10.0% and -5.0%. The first month has nothing before it, so it
    /// gets no bar.
    /// </summary>
    private void BuildMonthlyReturnBars()
    {
        MonthlyReturnBars.Clear();
        var pts = _master?.Equity;
        if (pts == null || pts.Length < 2) return;

        var map = new SortedDictionary<string, (int year, int month, double eq)>(StringComparer.Ordinal);
        foreach (var p in pts)
        {
            var key = $"{p.Time.Year}-{p.Time.Month:D2}";
            map[key] = (p.Time.Year, p.Time.Month, p.Equity);
        }
        // All samples in one month give no earlier month to compare against, so no bars are made.
        if (map.Count < 2) return;

        var culture = CultureInfo.InvariantCulture;
        // If Loc.Code is not a valid culture name, month names fall back to the invariant ones.
        try { culture = new CultureInfo(Loc.Code); } catch { }

        var items = map.Values.ToList();
        // When the samples span more than one year, each label adds the last two digits of the
        // year to tell the months apart.
        var multiYear = items.Select(m => m.year).Distinct().Count() > 1;
        for (var i = 1; i < items.Count; i++)
        {
            var prev = items[i - 1];
            var cur = items[i];
            // A previous value of zero or less can't give a percentage, so that bar is skipped;
            // the next month still compares against this one.
            if (prev.eq <= 0) continue;
            var pct = (cur.eq - prev.eq) / prev.eq * 100.0;
            var monthLabel = multiYear
                ? $"{culture.DateTimeFormat.AbbreviatedMonthNames[cur.month - 1]} {cur.year % 100:D2}"
                : culture.DateTimeFormat.AbbreviatedMonthNames[cur.month - 1];
            MonthlyReturnBars.Add(new BarChartItem
            {
                Label = monthLabel,
                Value = pct,
                ValueText = (pct >= 0 ? "+" : "") + pct.ToString("F1") + "%",
            });
        }
    }

    public async Task LoadAsync(long login)
    {
        Login = login;
        IsLoading = true;
        try
        {
            // One detail request plus our own subscription, to seed the form
            // when you already follow this Master.
            var m = await _api.GetCopyMasterAsync(login);
            // The two requests run one after the other. The subscription list is needed only to
            // find an existing subscription to this Master.
            var subs = await _api.GetCopySubscriptionsAsync();
            var mine = subs?.FirstOrDefault(s => s.Master == login);
            // All state changes happen on the main thread, because bound collections and
            // properties change here.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _master = m;
                EquityValues = m?.Equity?.Select(p => p.Equity).ToArray() ?? Array.Empty<double>();
                BuildMonthlyReturnBars();
                OnPropertyChanged(nameof(HasMonthlyReturns));
                if (mine != null) SeedForm(mine);
                // Set after SeedForm, so a later submit sends an update instead of a second
                // subscribe.
                _following = mine != null;
                Loaded = m != null;
                // An empty property name tells bindings that every property may have changed,
                // which covers all the computed header values.
                OnPropertyChanged(string.Empty); // every computed above
            });
            // This is awaited inside the try block, so IsLoading stays true until the follower
            // data has also been fetched.
            if (login == _api.CurrentLogin)
                await LoadMyFollowersAsync();
        }
        finally
        {
            // Cleared even when a request throws; the exception still goes on to the caller.
            IsLoading = false;
        }
    }

    // ---- Sizing controls ----------------------------------------------------

    private static readonly string[] SizingWire = { "proportional", "fixed", "multiplier" };
    /// <summary>
    /// The order matches SizingWire, because one SizingIndex picks both the label shown and the
    /// value sent.
    /// </summary>
    public string[] SizingModes { get; } = { Loc.T("copy.sub.proportional"), Loc.T("copy.sub.fixed"), Loc.T("copy.sub.multiplier") };
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowValue), nameof(ValueLabel), nameof(SizingHint))] private int _sizingIndex;
    [ObservableProperty] private string _valueText = "";
    [ObservableProperty] private string _maxLotText = "";
    [ObservableProperty] private string _maxPositionsText = "";
    [ObservableProperty] private string _maxDrawdownText = "";
    [ObservableProperty] private bool _copySlTp = true;
    [ObservableProperty] private string _equityFloorText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _error = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))] private string _status = "";

    public bool ShowValue => SizingIndex is 1 or 2;
    public string ValueLabel => SizingIndex == 2 ? Loc.T("copy.sub.multValue") : Loc.T("copy.sub.fixedValue");
    public string SizingHint => SizingIndex switch
    {
        1 => Loc.T("copy.sub.fixedHint"),
        2 => Loc.T("copy.sub.multiplierHint"),
        _ => Loc.T("copy.sub.proportionalHint"),
    };

    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasStatus => !string.IsNullOrEmpty(Status);
    public bool Following => _following;
    public string SubmitLabel => _following ? Loc.T("copy.sub.update") : Loc.T("copy.masters.follow");

    private bool _following;

    [ObservableProperty] private bool _isSubmitting;

    /// <summary>
    /// The last subscription state known from the server. Submit compares against it to tell a
    /// deliberate change from an untouched field.
    /// </summary>
    private CopySubscription? _mine;

    /// <summary>
    /// A sizing value that is not recognised falls back to proportional. Limits of zero or less
    /// show as empty boxes, not as "0".
    /// </summary>
    private void SeedForm(CopySubscription mine)
    {
        _mine = mine;
        var i = Array.IndexOf(SizingWire, mine.Sizing);
        SizingIndex = i >= 0 ? i : 0;
        ValueText = mine.Sizing == "proportional" ? "" : mine.Value.ToString("G");
        MaxLotText = mine.MaxLotPerTrade > 0 ? mine.MaxLotPerTrade.ToString("G") : "";
        MaxPositionsText = mine.MaxOpenPositions > 0 ? mine.MaxOpenPositions.ToString() : "";
        MaxDrawdownText = mine.MaxDrawdownPercent > 0 ? mine.MaxDrawdownPercent.ToString("G") : "";
        // A null CopySlTp counts as on.
        CopySlTp = mine.CopySlTp != false;
        EquityFloorText = mine.EquityFloor is > 0 ? mine.EquityFloor.Value.ToString("G") : "";
    }

    /// <summary>
    /// A comma is read as a decimal point, so "1,5" gives 1.5. Empty or unreadable text gives 0.
    /// </summary>
    private static double Num(string? text)
        => double.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    [RelayCommand]
    private async Task Submit()
    {
        if (IsSubmitting) return; // a fast double-tap must not fire two subscribes
        IsSubmitting = true;
        Error = "";
        Status = "";
        try
        {
            // An out-of-range index falls back to proportional instead of going outside
            // SizingWire.
            var idx = SizingIndex is >= 0 and < 3 ? SizingIndex : 0;
            var sizing = SizingWire[idx];
            var set = new Dictionary<string, object?>
            {
                ["sizing"] = sizing,
                ["maxLotPerTrade"] = Num(MaxLotText),
                ["maxOpenPositions"] = (int)Num(MaxPositionsText),
                ["maxDrawdownPercent"] = Num(MaxDrawdownText),
            };
            if (sizing != "proportional") set["value"] = Num(ValueText);
            // Only send what changed from the stored value: on a first subscribe
            // never (server defaults to true), on update only a deliberate change —
            // an update that doesn't touch it must not silently disable protection.
            if (!CopySlTp)
            {
                set["copySlTp"] = false;
            }
            else if (_mine is { CopySlTp: false })
            {
                set["copySlTp"] = true;
            }
            // A negative floor becomes 0. Zero means "no floor", and it is sent as an explicit
            // clear only if one was stored before.
            var floor = Math.Max(0, Num(EquityFloorText));
            if (floor > 0) set["equityFloor"] = floor;
            else if (_mine?.EquityFloor is > 0) set["equityFloor"] = 0.0; // explicit clear
            string? err;
            if (_following)
            {
                err = await _api.UpdateCopySubscriptionAsync(Login, set);
            }
            else
            {
                // Only a new subscription names the Master in the body; an update passes the login
                // separately.
                set["master"] = Login;
                err = await _api.SubscribeCopyAsync(set);
            }
            // A null result means success. Any other value is an error message to show, and the
            // form keeps its state.
            if (err != null) { Error = err; return; }
            Status = _following ? Loc.T("copy.sub.updated") : Loc.T("copy.sub.subscribed", ("name", Name));
            // After a first subscribe, this local record stands in for the server's copy so later
            // submits can compare against it.
            _mine ??= new CopySubscription { Master = Login };
            _mine.CopySlTp = CopySlTp;
            _mine.EquityFloor = floor > 0 ? floor : null;
            _following = true;
            OnPropertyChanged(nameof(Following));
            OnPropertyChanged(nameof(SubmitLabel));
        }
        finally
        {
            IsSubmitting = false;
        }
    }
}
