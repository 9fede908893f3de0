/*
 * Builds the account report for a chosen window. LoadAsync fetches closed history and the
 * accounts, picks a balance and hands both to Compute. Compute runs the ReportMath functions in
 * dependency order: totals, opening balance, balance curve and then drawdown. It turns the results
 * into formatted strings, colours, bar lists and donut slices. Each list property has a change
 * hook that re-raises its matching Has... flag, so sections show or hide as data arrives.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Services;
using static DorlaZo.Mobile.Services.ReportMath;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The account report over a window (1M, 3M, 1Y or all): closed history from the server, run
/// through <see cref="ReportMath"/> into the verdict, the findings, the balance curve and the
/// breakdowns (month, weekday, hour, per trade, side, symbol, asset class).
/// </summary>
public partial class AnalysisViewModel : ObservableObject
{
    private readonly ApiService _api;
    /// <summary>
    /// The current window key, "1M" until a Show command replaces it; LoadAsync reads it.
    /// </summary>
    private string _window = "1M";

    public AnalysisViewModel(ApiService api) { _api = api; }

    private static Color Up => Tok.Get("Up", "#26D0A5");
    private static Color Down => Tok.Get("Down", "#FF5D6C");
    private static Color Muted => Tok.Get("Muted", "#8F9DB2");
    private static Color Txt => Tok.Get("Txt", "#E6ECF5");
    /// <summary>
    /// Positive values get Up, negative values get Down, and zero gets Muted.
    /// </summary>
    private static Color Signed(double v) => v > 0 ? Up : v < 0 ? Down : Muted;
    /// <summary>
    /// Only positive values get "+"; zero and negatives rely on the formatter. The amount uses the
    /// user's number look: 1234.5 under de-DE gives "+1.234,50".
    /// </summary>
    private static string Money(double v) => (v > 0 ? "+" : "") + TradingPrefs.FormatAmount(v);
    /// <summary>
    /// This is always invariant, with one decimal: 12.345 gives "12.3%", and null gives "—".
    /// </summary>
    private static string Pct(double? v) => v is { } p ? p.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—";
    private static string Num(double? v, string fmt = "0.00") => v is { } n ? n.ToString(fmt, CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Slices take colours by rank index modulo 6, so a seventh slice reuses the first colour.
    /// </summary>
    private static readonly Color[] SliceColors =
        { Color.FromArgb("#20F0FF"), Color.FromArgb("#26D0A5"), Color.FromArgb("#F5B94A"),
          Color.FromArgb("#FF5D6C"), Color.FromArgb("#8F7CFF"), Color.FromArgb("#8F9DB2") };

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasTrades;
    [ObservableProperty] private double[] _equityValues = Array.Empty<double>();
    [ObservableProperty] private string _windowLabel = "";
    [ObservableProperty] private string _periodResultStr = "";
    [ObservableProperty] private Color _periodResultColor = Colors.Gray;
    [ObservableProperty] private string _returnStr = "";
    [ObservableProperty] private Color _returnColor = Colors.Gray;
    [ObservableProperty] private string _winRateStr = "";
    [ObservableProperty] private string _tradesStr = "";
    [ObservableProperty] private string _verdictDrawdownStr = "";
    [ObservableProperty] private string _tradesPerWeekStr = "";
    [ObservableProperty] private string _avgHoldStr = "";
    [ObservableProperty] private string _feesStr = "";
    [ObservableProperty] private Color _feesColor = Colors.Gray;
    [ObservableProperty] private IReadOnlyList<FindingRow> _findings = Array.Empty<FindingRow>();
    [ObservableProperty] private string _netProfitStr = "";
    [ObservableProperty] private Color _netProfitColor = Colors.Gray;
    [ObservableProperty] private string _profitFactorStr = "";
    [ObservableProperty] private string _maxDrawdownStr = "";
    [ObservableProperty] private string _avgTradeStr = "";
    [ObservableProperty] private string _grossProfitStr = "";
    [ObservableProperty] private string _grossLossStr = "";
    [ObservableProperty] private string _swapsStr = "";
    [ObservableProperty] private Color _swapsColor = Colors.Gray;
    [ObservableProperty] private string _commissionsStr = "";
    [ObservableProperty] private Color _commissionsColor = Colors.Gray;
    [ObservableProperty] private string _sharpeStr = "";
    [ObservableProperty] private string _sharpeNoteStr = "";
    [ObservableProperty] private string _recoveryFactorStr = "";
    [ObservableProperty] private string _curveNote = "";
    [ObservableProperty] private IReadOnlyList<BarChartItem> _monthlyBars = Array.Empty<BarChartItem>();
    [ObservableProperty] private IReadOnlyList<BarChartItem> _weekdayBars = Array.Empty<BarChartItem>();
    [ObservableProperty] private IReadOnlyList<BarChartItem> _hourBars = Array.Empty<BarChartItem>();
    [ObservableProperty] private IReadOnlyList<BarChartItem> _perTradeBars = Array.Empty<BarChartItem>();
    [ObservableProperty] private string _longNetStr = "";
    [ObservableProperty] private Color _longNetColor = Colors.Gray;
    [ObservableProperty] private string _longCountStr = "";
    [ObservableProperty] private string _longWinRateStr = "";
    [ObservableProperty] private string _shortNetStr = "";
    [ObservableProperty] private Color _shortNetColor = Colors.Gray;
    [ObservableProperty] private string _shortCountStr = "";
    [ObservableProperty] private string _shortWinRateStr = "";
    [ObservableProperty] private IReadOnlyList<SymbolRow> _symbolRows = Array.Empty<SymbolRow>();
    [ObservableProperty] private IReadOnlyList<DonutSlice> _assetClassSlices = Array.Empty<DonutSlice>();
    [ObservableProperty] private string _assetClassCentre = "";
    [ObservableProperty] private string _assetClassCaption = "";
    [ObservableProperty] private Color _assetClassCentreColor = Colors.Gray;
    [ObservableProperty] private IReadOnlyList<DonutSlice> _symbolSlices = Array.Empty<DonutSlice>();
    [ObservableProperty] private string _symbolChartCentre = "";
    [ObservableProperty] private string _symbolChartCaption = "";
    [ObservableProperty] private Color _symbolChartCentreColor = Colors.Gray;

    /// <summary>
    /// Raised from the HasTrades and IsLoading hooks and again in LoadAsync's finally, so the empty
    /// state only shows once loading has ended.
    /// </summary>
    public bool IsEmpty => !HasTrades && !IsLoading;
    public bool HasFindings => Findings.Count > 0;
    public bool NoFindings => HasTrades && Findings.Count == 0;
    /// <summary>
    /// At least two points are needed before a line can be drawn.
    /// </summary>
    public bool HasCurve => EquityValues.Length >= 2;
    public bool HasMonthlyBars => MonthlyBars.Count > 0;
    public bool HasWeekdayBars => WeekdayBars.Count > 0;
    public bool HasHourBars => HourBars.Count > 0;
    public bool HasPerTradeBars => PerTradeBars.Count > 0;
    public bool HasSymbolRankings => SymbolRows.Count > 0;
    public bool HasAssetClassChart => AssetClassSlices.Count > 0;
    public bool HasSymbolChart => SymbolSlices.Count > 0;

    [RelayCommand] private Task Show1M() => Show("1M");
    [RelayCommand] private Task Show3M() => Show("3M");
    [RelayCommand] private Task Show1Y() => Show("1Y");
    [RelayCommand] private Task ShowAll() => Show("All");

    /// <summary>
    /// The window is stored before loading, because LoadAsync reads _window rather than taking it
    /// as an argument.
    /// </summary>
    private Task Show(string window)
    {
        _window = window;
        return LoadAsync();
    }

    /// <summary>The first day of the window ending now: one month, three months, a year, or all history.</summary>
    public static DateTime WindowStart(string window, DateTime nowUtc) => window switch
    {
        "1M" => nowUtc.AddMonths(-1),
        "3M" => nowUtc.AddMonths(-3),
        "1Y" => nowUtc.AddYears(-1),
        _ => new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc),
    };

    /// <summary>
    /// Errors from the API calls are not caught here; the finally block still clears IsLoading and
    /// refreshes IsEmpty.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // "Now" is taken once, so the window start, the fetch range and the label all share
            // the same end point.
            var to = DateTime.UtcNow;
            var from = WindowStart(_window, to);
            var orders = await _api.GetHistoryAsync(from, to);
            var accounts = await _api.GetAccountsAsync();
            // Uses the balance of the account whose Login matches Current, then falls back to the
            // first account. It is null when there are no accounts or no account list.
            var balance = accounts?.Accounts.FirstOrDefault(a => a.Login == accounts.Current)?.Balance
                          ?? accounts?.Accounts.FirstOrDefault()?.Balance;
            // Both ends are shown in local time as "dd MMM yyyy"; the All window shows a fixed
            // label instead.
            WindowLabel = _window == "All" ? "All history"
                : $"{from.ToLocalTime():dd MMM yyyy} – {to.ToLocalTime():dd MMM yyyy}";
            // SplitHistory turns the raw order list into the History value that Compute reads.
            Compute(SplitHistory(orders), balance);
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// The steps are ordered because each one needs the one before: the curve starts from the
    /// opening balance, and drawdown is measured on that curve.
    /// </summary>
    private void Compute(History h, double? balance)
    {
        var deals = h.Deals;
        var t = ComputeTotals(deals);
        var start = OpeningBalance(h, balance);
        var curve = BalanceCurve(h, start);
        var dd = ComputeDrawdown(curve);

        // Setting this also re-raises IsEmpty and NoFindings through OnHasTradesChanged.
        HasTrades = deals.Count > 0;
        PeriodResultStr = Money(t.NetAfterFees);
        PeriodResultColor = Signed(t.NetAfterFees);
        // For example, with an opening balance of 10000 and a net of 250 after fees, the return is
        // 250 / 10000 × 100, shown as "2.5%". A start of zero or below shows "—" instead of
        // dividing.
        ReturnStr = start > 0 ? Pct(t.NetAfterFees / start * 100) : "—";
        ReturnColor = Signed(t.NetAfterFees);
        WinRateStr = "Win rate " + Pct(t.WinRate);
        TradesStr = $"{t.Trades} trades ({t.Wins} won, {t.Losses} lost)";
        VerdictDrawdownStr = "Max drawdown " + Pct(dd.Percent);
        TradesPerWeekStr = Num(TradesPerWeek(deals), "0.0") + " trades / week";
        AvgHoldStr = "Average hold " + Hold(AvgHoldMs(deals));
        // Swaps and commissions are added with their stored signs, so a net cost shows negative
        // and in the Down colour.
        var fees = t.Swaps + t.Commissions;
        FeesStr = "Fees " + Money(fees);
        FeesColor = Signed(fees);

        // Each finding's key is prefixed with "analysis.findings." to select its text. Its
        // parameters are passed as invariant strings into the translation, and its tone picks the
        // colour: good is Up, bad is Down, anything else is Muted.
        Findings = ComputeFindings(h, t, start).Select(f => new FindingRow
        {
            Text = Loc.T("analysis.findings." + f.Key,
                f.Params.Select(p => (p.Key, Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? "")).ToArray()),
            Color = f.Tone == FindingTone.Good ? Up : f.Tone == FindingTone.Bad ? Down : Muted,
        }).ToList();

        NetProfitStr = "Net profit " + Money(t.NetAfterFees);
        NetProfitColor = Signed(t.NetAfterFees);
        ProfitFactorStr = "Profit factor " + Num(ProfitFactor(t));
        MaxDrawdownStr = $"Max drawdown {TradingPrefs.FormatAmount(dd.Money)} ({Pct(dd.Percent)})";
        // Guarded so that zero trades shows "—" rather than dividing by zero.
        AvgTradeStr = "Average trade " + (t.Trades > 0 ? Money(t.NetAfterFees / t.Trades) : "—");
        GrossProfitStr = "Gross profit " + TradingPrefs.FormatAmount(t.GrossProfit);
        // The gross loss is shown with its sign flipped and without the "+" logic of Money.
        GrossLossStr = "Gross loss " + TradingPrefs.FormatAmount(-t.GrossLoss);
        SwapsStr = "Swaps " + Money(t.Swaps);
        SwapsColor = Signed(t.Swaps);
        CommissionsStr = "Commissions " + Money(t.Commissions);
        CommissionsColor = Signed(t.Commissions);
        SharpeStr = "Sharpe " + Num(Sharpe(h, start));
        SharpeNoteStr = "Per trade, against the balance before each trade.";
        RecoveryFactorStr = "Recovery factor " + Num(RecoveryFactor(t.NetAfterFees, dd.Money));

        // Only the balance of each curve point is kept; HasCurve then needs at least two values.
        EquityValues = curve.Points.Select(p => p.Balance).ToArray();
        CurveNote = curve.Funded ? "Balance, deposits and withdrawals included."
                                 : "No deposits in this window: the curve starts where the trades do.";

        // Labels are invariant "MMM yy" month names taken from the first day of each bucket's
        // month.
        MonthlyBars = MonthlyBuckets(deals).Select(m => Bar(
            new DateTime(m.Year, m.Month, 1).ToString("MMM yy", CultureInfo.InvariantCulture), m.Net)).ToList();
        // The slot is shifted by one against DayOfWeek, where Sunday is 0: slot 0 becomes Monday
        // and slot 6 becomes (6+1)%7 = 0, Sunday. The label keeps the first three letters, such as
        // "Mon".
        WeekdayBars = ByWeekdayClosed(deals).Select(b => Bar(
            ((DayOfWeek)((b.Slot + 1) % 7)).ToString()[..3], b.Net)).ToList();
        // Hours are labelled with two digits, so slot 7 reads "07".
        HourBars = ByHourClosed(deals).Select(b => Bar(b.Slot.ToString("00"), b.Net)).ToList();
        // One bar per deal, in list order, labelled with its ticket, such as "#1042".
        PerTradeBars = deals.Select(d => Bar("#" + d.Ticket, d.Net)).ToList();

        var (longSide, shortSide) = BySide(deals);
        LongNetStr = "Long " + Money(longSide.Net);
        LongNetColor = Signed(longSide.Net);
        LongCountStr = $"{longSide.Count} trades";
        LongWinRateStr = "Win rate " + Pct(longSide.WinRate);
        ShortNetStr = "Short " + Money(shortSide.Net);
        ShortNetColor = Signed(shortSide.Net);
        ShortCountStr = $"{shortSide.Count} trades";
        ShortWinRateStr = "Win rate " + Pct(shortSide.WinRate);

        var bySymbol = BySymbol(deals);
        SymbolRows = bySymbol.Select(s => new SymbolRow
        {
            Symbol = s.Symbol, Count = s.Count, NetStr = Money(s.Net), NetColor = Signed(s.Net),
        }).ToList();

        var classes = ByAssetClass(deals);
        // A slice's size is its trade count, its text is its share as a percentage, and its colour
        // comes from its position in the list.
        AssetClassSlices = classes.Select((c, i) => new DonutSlice
        {
            Key = c.Class.ToString(), Label = c.Class.ToString(), Value = c.Count,
            Color = SliceColors[i % SliceColors.Length], Text = Pct(c.Share),
        }).ToList();
        // The centre and caption use the first entry of ByAssetClass; with no classes both are
        // empty.
        AssetClassCentre = classes.Count > 0 ? Pct(classes[0].Share) : "";
        AssetClassCaption = classes.Count > 0 ? $"Mostly {classes[0].Class} ({classes[0].Count} of {deals.Count} trades)" : "";
        AssetClassCentreColor = Txt;

        SymbolSlices = bySymbol.Select((s, i) => new DonutSlice
        {
            Key = s.Symbol, Label = s.Symbol, Value = s.Count, Color = SliceColors[i % SliceColors.Length],
        }).ToList();
        // The centre shows the number of symbols, which is "0" when there are none; the caption is
        // then empty.
        SymbolChartCentre = bySymbol.Count.ToString(CultureInfo.InvariantCulture);
        SymbolChartCaption = bySymbol.Count > 0 ? $"{bySymbol.Count} symbols, most traded {bySymbol[0].Symbol}" : "";
        SymbolChartCentreColor = Txt;
    }

    /// <summary>
    /// The bar keeps the raw value for its length, shows the text in the user's number look, and is
    /// coloured by sign.
    /// </summary>
    private static BarChartItem Bar(string label, double net) =>
        new() { Label = label, Value = net, ValueText = TradingPrefs.FormatAmount(net), Color = Signed(net) };

    /// <summary>
    /// For example, 90,000,000 ms (25 h) gives "1d 1h", 5,400,000 ms gives "1h 30m", and a
    /// 20-second hold still shows "1m" because of the minimum. Null gives "—".
    /// </summary>
    private static string Hold(double? ms)
    {
        if (ms is not { } v) return "—";
        var span = TimeSpan.FromMilliseconds(v);
        return span.TotalDays >= 1 ? $"{(int)span.TotalDays}d {span.Hours}h"
             : span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m"
             : $"{Math.Max(1, (int)span.TotalMinutes)}m";
    }

    /// <summary>
    /// These hooks re-raise the computed flags that depend on each changed property, since those
    /// flags have no notifications of their own.
    /// </summary>
    partial void OnHasTradesChanged(bool value) { OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(NoFindings)); }
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));
    partial void OnFindingsChanged(IReadOnlyList<FindingRow> value) { OnPropertyChanged(nameof(HasFindings)); OnPropertyChanged(nameof(NoFindings)); }
    partial void OnEquityValuesChanged(double[] value) => OnPropertyChanged(nameof(HasCurve));
    partial void OnMonthlyBarsChanged(IReadOnlyList<BarChartItem> value) => OnPropertyChanged(nameof(HasMonthlyBars));
    partial void OnWeekdayBarsChanged(IReadOnlyList<BarChartItem> value) => OnPropertyChanged(nameof(HasWeekdayBars));
    partial void OnHourBarsChanged(IReadOnlyList<BarChartItem> value) => OnPropertyChanged(nameof(HasHourBars));
    partial void OnPerTradeBarsChanged(IReadOnlyList<BarChartItem> value) => OnPropertyChanged(nameof(HasPerTradeBars));
    partial void OnSymbolRowsChanged(IReadOnlyList<SymbolRow> value) => OnPropertyChanged(nameof(HasSymbolRankings));
    partial void OnAssetClassSlicesChanged(IReadOnlyList<DonutSlice> value) => OnPropertyChanged(nameof(HasAssetClassChart));
    partial void OnSymbolSlicesChanged(IReadOnlyList<DonutSlice> value) => OnPropertyChanged(nameof(HasSymbolChart));
}
