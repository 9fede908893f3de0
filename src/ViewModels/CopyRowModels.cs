namespace DorlaZo.Mobile.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

/// <summary>One master on the discovery board. It shows the logo or initial, the name, the trust badges, the windowed
///  return, the max drawdown, the record length, the fee, the risk band and the sparkline.</summary>
public class CopyMasterRow : ObservableObject
{
    readonly CopyMaster _m;
    /// <summary>Source of BoardPeriod, so every row reads the same period.</summary>
    readonly CopyViewModel _vm;

    public CopyMasterRow(CopyMaster m, bool following, CopyViewModel vm)
    {
        // Following is fixed for the row's lifetime, so a follow change needs a new row.
        _m = m; Following = following; _vm = vm;
    }

    /// <summary>The period just changed. Everything that reads BoardPeriod through _vm is re-evaluated.</summary>
    public void NotifyPeriodChanged()
    {
        // Every property that reads _vm.BoardPeriod must be raised here, or it keeps showing the
        // old period.
        OnPropertyChanged(nameof(Return));
        OnPropertyChanged(nameof(ReturnStr));
        OnPropertyChanged(nameof(ReturnColor));
        OnPropertyChanged(nameof(NoTrack));
        OnPropertyChanged(nameof(HasSpark));
        OnPropertyChanged(nameof(SparkPoints));
        OnPropertyChanged(nameof(SparkColor));
    }

    public long Login => _m.Login;
    public string Name => string.IsNullOrEmpty(_m.Name) ? $"#{_m.Login}" : _m.Name!;
    /// <summary>"#login". It is shown even when the master has a display name.</summary>
    public string LoginStr => $"#{_m.Login}";
    public bool Following { get; }

    // ── Trust badges ──
    public bool Verified => _m.Verified == true;
    public bool Open => _m.Open;
    public bool Closed => !_m.Open;

    public bool AveragesDown => _m.StyleFlags?.Contains("averages_down") == true;
    public bool HighFrequency => _m.StyleFlags?.Contains("high_frequency") == true;
    public string AveragesDownTag => Loc.T("copy.trust.averagesDown");
    public string ScalperTag => Loc.T("copy.trust.scalper");
    public string VerifiedTag => Loc.T("copy.trust.verified");

    public bool HasLogo => !string.IsNullOrEmpty(_m.LogoUrl);
    /// <summary>The logo URL made absolute against the server. When there is no logo, the initial avatar below is used.</summary>
    public string? LogoUrl => CopyAvatar.Absolute(_m.LogoUrl);
    public string AvatarText => CopyAvatar.Initial(Name);
    public Color AvatarColor => CopyAvatar.ColorFor(_m.Login);

    public string FollowersStr => _m.Followers.ToString();
    public double? Return => CopyPeriodMath.ReturnFor(_m, _vm.BoardPeriod);
    public string ReturnStr => Return is { } r ? $"{(r >= 0 ? "+" : "")}{r:F1}%" : "—";
    public Color ReturnColor => Return is { } r ? (r >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C")) : Tok.Get("Muted2", "#606E86");
    public string DrawdownStr => _m.MaxDrawdownPct is { } d ? $"{d:F1}%" : "—";
    /// <summary>The record length from the master's history days. Below 60 days it is shown in days. From 60 days on it
    ///  is shown in rounded months.</summary>
    public string RecordStr =>
        _m.HistoryDays >= 60
            ? Loc.T("copy.board.months", ("n", Math.Round(_m.HistoryDays / 30.44).ToString()))
            : Loc.T("copy.masters.days", ("n", _m.HistoryDays.ToString()));

    public bool HasFee => _m.FeePercent is > 0;
    /// <summary>The drawer's one-line fee summary, weekly or monthly. It is empty when the master has no fee.</summary>
    public string FeeLine => _m.FeePercent is { } pct
        ? Loc.T(_m.FeePeriod == "weekly" ? "copy.fee.tagWeekly" : "copy.fee.tagMonthly", ("pct", pct.ToString("G")))
        : "";

    /// <summary>Five risk levels banded from the max drawdown.</summary>
    public int? RiskBand => _m.MaxDrawdownPct switch
    {
        null => null, < 5 => 1, < 10 => 2, < 20 => 3, < 35 => 4, _ => 5,
    };
    public string RiskWordLabel => RiskBand switch { 1 => Loc.T("copy.board.riskVeryLow"), 2 => Loc.T("copy.board.riskLow"), 3 => Loc.T("copy.board.riskMedium"), 4 => Loc.T("copy.board.riskHigh"), 5 => Loc.T("copy.board.riskVeryHigh"), _ => "—" };
    public Color RiskColor => RiskBand switch { 1 or 2 => Tok.Get("Up", "#26D0A5"), 3 => Tok.Get("Gold", "#E8B866"), 4 or 5 => Tok.Get("Down", "#FF5D6C"), _ => Tok.Get("Muted2", "#606E86") };
    public Color Bar1Color => BarColor(1);
    public Color Bar2Color => BarColor(2);
    public Color Bar3Color => BarColor(3);
    public Color Bar4Color => BarColor(4);
    public Color Bar5Color => BarColor(5);

    /// <summary>Bars up to the band's position are filled in the band's colour. The bars beyond it are muted.</summary>
    Color BarColor(int idx) => RiskBand is int n && idx <= n
        ? n switch { 1 or 2 => Tok.Get("Up", "#26D0A5"), 3 => Tok.Get("Gold", "#E8B866"), _ => Tok.Get("Down", "#FF5D6C") }
        : Tok.Get("Field", "#151E34");

    /// <summary>"New" badge for a master with less than 7 days of history.</summary>
    public bool IsNew => _m.HistoryDays < 7;
    public string NewTag => Loc.T("copy.trust.newTag", ("n", _m.HistoryDays.ToString()));
    public int HistoryDaysRaw => _m.HistoryDays;
    public int FollowersRaw => _m.Followers;
    public double? MaxDdRaw => _m.MaxDrawdownPct;

    /// <summary>
    /// A null drawdown fails the first test, so a master without a drawdown is never conservative.
    /// </summary>
    public bool IsConservative => _m.MaxDrawdownPct is < 10 && RiskBand is 1 or 2;
    /// <summary>Gold applies when more than half of the recent trades are on an XAU symbol. A master with no recent
    ///  trades gets no Gold badge.</summary>
    public bool IsGold
    {
        get
        {
            if (_m.RecentTrades is not { Length: > 0 } rt) return false;
            // The count must be strictly more than half. 3 of 6 trades is not enough and 4 of 6
            // is. A null symbol counts as non-gold.
            return rt.Count(t => (t.Symbol ?? "").ToUpperInvariant().Contains("XAU")) * 2 > rt.Length;
        }
    }

    // ── Mini sparkline ──
    //  It follows BoardPeriod and uses the equity points at or after the cutoff. With fewer than two such points it uses
    //  the whole series. The polyline is drawn in a 56x22 box.
    const double SparkW = 56, SparkH = 22;

    CopyEquityPoint[] SparkSource()
    {
        if (_m.Equity is not { Length: >= 2 } all) return [];
        var cut = CopyPeriodMath.Cutoff(_vm.BoardPeriod);
        // Keeps points at or after the cutoff. The windowed return's baseline is the last point at
        // or before it, so the line can start later than that baseline.
        var win = all.Where(p => p.Time >= cut).ToArray();
        return win.Length >= 2 ? win : all;
    }

    /// <summary>
    /// SparkSource is rebuilt on every read, so HasSpark and SparkPoints filter the series
    /// separately.
    /// </summary>
    public bool HasSpark => SparkSource().Length >= 2;

    /// <summary>The equity points scaled into the sparkline box, keeping a 2-unit margin at the top and bottom.</summary>
    public PointCollection SparkPoints
    {
        get
        {
            var pc = new PointCollection();
            var eq = SparkSource();
            if (eq.Length < 2) return pc;
            var lo = eq.Min(p => p.Equity);
            var range = eq.Max(p => p.Equity) - lo;
            for (var i = 0; i < eq.Length; i++)
            {
                // x runs from 0 to 56. eq.Length is at least 2 here, so the divisor is never zero.
                var x = SparkW * i / (eq.Length - 1);
                var t = range > 0 ? (eq[i].Equity - lo) / range : 0.5; // flat → centered line
                // Screen y grows downward, so the highest equity (t = 1) maps to y = 2 and the
                // lowest (t = 0) to y = 20.
                var polyY = 2 + (1 - t) * (SparkH - 4);
                pc.Add(new Point(x, polyY));
            }
            return pc;
        }
    }

    public Color SparkColor => Return is { } r ? (r >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C")) : Tok.Get("Muted2", "#606E86");

    public bool NoTrack => Return is null;

    /// <summary>Sort score. It is the lifetime return × history coverage (0→1, full at 90 days) × drawdown safety. A
    ///  missing drawdown counts as 100%. The score only orders the board and never changes the return shown.</summary>
    public double? Score
    {
        get
        {
            if (_m.LifetimeReturn is not { } r) return null;
            // Negative history counts as 0 days. Example: 45 days gives 0.5. With a 40% return and
            // a 20% drawdown the score is 40 × 0.5 × 0.8 = 16.
            var cov = Math.Min(1, Math.Max(0, _m.HistoryDays) / 90d);
            // A missing drawdown makes the safety factor 0, so the score becomes 0 rather than
            // null.
            var dd = _m.MaxDrawdownPct ?? 100;
            return r * cov * (1 - dd / 100);
        }
    }

    // ── Social trader-strip card ──
    public string RiskStr => RiskWordLabel;
    public bool HasRisk => RiskBand != null;
    public bool Copied => Following;
    public bool NotCopied => !Following;
}

/// <summary>One follower→master link. Enabled is optimistic and is written to the server in the background. When the
///  server rejects the change, the switch reverts and the error is shown.</summary>
public class CopySubRow : ObservableObject
{
    private readonly CopySubscription _s;
    private readonly CopyViewModel _vm;
    /// <summary>
    /// Local switch state. It starts from s.Enabled, and this class never writes back to _s.
    /// </summary>
    private bool _enabled;
    private bool _reverting;

    public CopySubRow(CopySubscription s, CopyViewModel vm) { _s = s; _vm = vm; _enabled = s.Enabled; }

    public long Master => _s.Master;
    public string MasterName => string.IsNullOrEmpty(_s.MasterName) ? $"#{_s.Master}" : _s.MasterName!;
    /// <summary>See CopyMasterRow.LoginStr. The login number stays as a second identity even when a name exists.</summary>
    public string LoginStr => $"#{_s.Master}";
    public Color AvatarColor => CopyAvatar.ColorFor(_s.Master);
    public string AvatarText => CopyAvatar.Initial(MasterName);

    /// <summary>The sizing the follower chose, e.g. "Fixed · 0.01", "Multiplier · ×0.5" or "Proportional".</summary>
    public string SizingLine => _s.Sizing switch
    {
        "fixed" => $"{Loc.T("copy.sub.fixed")} · {_s.Value:F2}",
        "multiplier" => $"{Loc.T("copy.sub.multiplier")} · ×{_s.Value:G}",
        _ => Loc.T("copy.sub.proportional"),
    };

    public string OpenCopiesStr => $"{Loc.T("copy.mine.openCopies")}: {_s.OpenCopies}";
    public string LivePnlStr => _s.LivePnl is { } p ? $"{(p >= 0 ? "+" : "")}{p:F2}" : "—";
    public Color LivePnlColor => _s.LivePnl is null ? Tok.Get("Muted2", "#606E86") : (_s.LivePnl >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C"));
    public bool Halted => _s.Halted;
    public string HaltReason => string.IsNullOrEmpty(_s.HaltReason) ? Loc.T("copy.mine.haltedWhy") : _s.HaltReason!;
    public string HaltedTag => Loc.T("copy.mine.halted");

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // The equality check drops redundant writes. _reverting drops the write-back that a
            // two-way binding may send while the revert below raises PropertyChanged.
            if (_enabled == value || _reverting) return;
            _enabled = value;
            OnPropertyChanged();
            // Fire-and-forget. Each toggle starts its own write, and a failure sets the switch to
            // the opposite of the value that write carried.
            _ = PushEnabledAsync(value);
        }
    }

    async Task PushEnabledAsync(bool value)
    {
        // A null result means the server accepted the change.
        var err = await _vm.SetEnabledAsync(_s.Master, value);
        if (err is null) return;
        // Failed: snap the switch back without re-firing the write, which the _reverting guard in Enabled prevents.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Runs on the main thread because PropertyChanged drives bound UI. The flag must be
            // set before raising the change and cleared after it.
            _reverting = true;
            _enabled = !value;
            OnPropertyChanged(nameof(Enabled));
            _reverting = false;
            _ = Shell.Current.DisplayAlert(MasterName, err, Loc.T("common.ok"));
        });
    }
}

/// <summary>One line of the copier's trade-history surface. It pairs the action with the master's side and size and
///  with the size that was actually filled.</summary>
public class CopyHistRow
{
    private readonly CopyAttempt _a;
    public CopyHistRow(CopyAttempt a, string masterName) { _a = a; MasterStr = masterName; }
    public string MasterStr { get; }
    public long MasterLogin => _a.Master;
    public string SideRaw => _a.Side; // "buy"/"sell" for the ▲▼ glyph coloring
    /// <summary>Stable filter key for the history page ("copied", "refused", "skipped"). It is not the localized StatusStr.</summary>
    public string Verdict => _a.Copied ? "copied" : (_a.Result == "refused" ? "refused" : "skipped");
    /// <summary>Epoch-ms of the master signal. It is null when it was not recorded.</summary>
    public long? TimeMsRaw => _a.TimeMs;
    public string TimeStr
    {
        get
        {
            if (_a.TimeMs is not { } ms) return "—";
            // Shown in the device's local time zone, as day/month without a year.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
            return dt.ToString("dd/MM HH:mm");
        }
    }
    public string Symbol => _a.Symbol;
    public bool HasSide => _a.Side is "buy" or "sell";
    public string SideTag => _a.Side switch { "buy" => Loc.T("order.buy"), "sell" => Loc.T("order.sell"), _ => "" };
    /// <summary>Buy uses the Up token and everything else uses the Down token.</summary>
    public Color SideColor => _a.Side == "buy" ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C");
    /// <summary>
    /// An action without a translation is shown as its raw string.
    /// </summary>
    public string ActionStr => _a.Action switch { "open" => Loc.T("copy.hist.opened"), "close" => Loc.T("copy.hist.closed"), "modify" => Loc.T("copy.hist.modified"), _ => _a.Action };
    /// <summary>"0.10 → 0.10". The master's size comes first, then the real fill. Only the master's size is shown when
    ///  nothing was copied.</summary>
    public string LotsStr => _a.Copied ? $"{_a.MasterLots:F2} → {_a.Lots:F2}" : $"{_a.MasterLots:F2}";
    public bool Copied => _a.Copied;
    /// <summary>
    /// Any attempt not copied and not "refused" counts as skipped, matching Verdict.
    /// </summary>
    public string StatusStr => _a.Copied ? "✓ " + Loc.T("copy.hist.copied") : (_a.Result == "refused" ? Loc.T("copy.hist.refused") : Loc.T("copy.hist.skipped"));
    public Color StatusColor => _a.Copied ? Tok.Get("Up", "#26D0A5") : (_a.Result == "refused" ? Tok.Get("Down", "#FF5D6C") : Tok.Get("Gold", "#E8B866"));
    public string Reason => _a.Reason;
    public bool HasReason => !_a.Copied && !string.IsNullOrEmpty(_a.Reason);
}

/// <summary>One settled or failed fee event, seen as the copier or as the master, whichever login is signed in. A failed
///  event never moved money and is shown as such.</summary>
public class CopyFeeStRow
{
    private readonly CopyFeeStatement _r;
    private readonly long _myLogin;
    public CopyFeeStRow(CopyFeeStatement r, long myLogin, Func<long, string> nameOf)
    { _r = r; _myLogin = myLogin; CounterpartyName = nameOf(Earned ? r.Follower : r.Master); }
    public bool Earned => _r.Master == _myLogin;
    public string CounterpartyName { get; }
    public string TimeStr
    {
        get
        {
            // A time without an offset is taken as UTC and the result is UTC, so ToLocalTime
            // converts it correctly. A null provider uses the current culture.
            if (!DateTime.TryParse(_r.Time,
                    null,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
                return "—";
            return dt.ToLocalTime().ToString("dd/MM HH:mm");
        }
    }
    public string Period => _r.Period;
    /// <summary>Result starts with "failed" when the settlement failed. A reason may follow after a colon.</summary>
    public bool Failed => _r.Result.TrimStart().StartsWith("failed", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the text after the first colon is kept. Example: "failed: no margin" gives "no margin",
    /// and "failed" alone gives "".
    /// </summary>
    public string FailReason => Failed && _r.Result.IndexOf(':') is var colon && colon >= 0 ? _r.Result[(colon + 1)..].Trim() : "";
    public bool HasFailReason => Failed && FailReason.Length > 0;
    public string EarnedOrPaidTag => Loc.T(Earned ? "copy.fee.earned" : "copy.fee.paid");
    public string StatusStr => Loc.T(Failed ? "copy.fee.failed" : "copy.fee.settled");
    public Color StatusColor => Failed ? Tok.Get("Gold", "#E8B866") : Tok.Get("Up", "#26D0A5");
    public string ProfitFeeStr => $"{_r.Profit:F2} → {_r.Fee:F2}";
    /// <summary>Only shown for settled rows, because a failed row never touched either balance.</summary>
    public bool ShowMoved => !Failed;
    /// <summary>
    /// The master sees what they received as a gain. The follower sees the charge as a loss, e.g. a
    /// 5 charge shows as "-5.00".
    /// </summary>
    double Moved => Earned ? _r.MasterReceived : -_r.FollowerCharged;
    public string MovedStr => $"{(Moved >= 0 ? "+" : "")}{Moved:F2}";
    public Color MovedColor => Moved >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C");
    public string RolledNote => Loc.T("copy.fee.rolled");
}

/// <summary>A deterministic colour and initial "logo" for a provider that has no image URL. The colour is picked from
///  the login.</summary>
public static class CopyAvatar
{
    /// <summary>Colours stay inline rather than going through Tok.Get, so that generated logos keep their colours.</summary>
    static readonly string[] Palette = ["#3B7DFF", "#E0466A", "#E8B866", "#26D0A5", "#9945FF", "#F7931A", "#7A8AA8", "#D16A3A", "#7B8CF0"];

    /// <summary>
    /// The index is always in 0–8. Example: login 12 gives 12 % 9 = 3, the fourth colour.
    /// </summary>
    public static Color ColorFor(long login) => Color.FromArgb(Palette[(int)(Math.Abs(login) % Palette.Length)]);

    /// <summary>
    /// Takes the first character after trimming, upper-cased.
    /// </summary>
    public static string Initial(string? name) => string.IsNullOrWhiteSpace(name) ? "?" : name!.Trim()[..1].ToUpperInvariant();

    /// <summary>Makes a relative logo path absolute against the server. Absolute http(s) URLs are returned as they are.</summary>
    public static string? Absolute(string? logoUrl)
    {
        if (string.IsNullOrEmpty(logoUrl)) return null;
        // Any value starting with "http", https included, is treated as already absolute.
        if (logoUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return logoUrl;
        var baseUrl = ApiService.FixedBaseUrl.TrimEnd('/');
        // A missing leading slash is added, so "img/a.png" and "/img/a.png" produce the same URL.
        return baseUrl + (logoUrl.StartsWith('/') ? logoUrl : "/" + logoUrl);
    }
}
