using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// A trader's statistics: the master's recent trades (win rate, average win / loss, best /
/// worst, by symbol) and equity curve; on my own login also my closed trades (90 days).
/// </summary>
public partial class SocialStatsViewModel : ObservableObject
{
    private readonly ApiService _api;
    /// <summary>
    /// The last loaded equity points are kept so a series or range switch can redraw the curve
    /// without fetching again.
    /// </summary>
    private CopyEquityPoint[] _equity = [];

    public SocialStatsViewModel(ApiService api) => _api = api;

    public long Login { get; private set; }

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private bool _isMaster;
    [ObservableProperty] private bool _isSelf;
    [ObservableProperty] private bool _hasTrades;
    [ObservableProperty] private string _tradesCountStr = "—";
    [ObservableProperty] private string _winRateStr = "—";
    [ObservableProperty] private string _avgWinStr = "—";
    [ObservableProperty] private string _avgLossStr = "—";
    [ObservableProperty] private string _bestStr = "—";
    [ObservableProperty] private string _worstStr = "—";
    public ObservableCollection<StatsSymbolRow> BySymbol { get; } = [];

    // Equity curve: series equity | profit | roi | drawdown; range h1 | d1 | w1 | m1 | all.
    [ObservableProperty] private string _series = "equity";
    [ObservableProperty] private string _range = "all";
    [ObservableProperty] private PointCollection _curvePoints = [];
    [ObservableProperty] private bool _seriesUnavailable;

    // My own closed trades (self only).
    [ObservableProperty] private bool _hasOwnStats;
    [ObservableProperty] private bool _ownStatsNone;
    [ObservableProperty] private string _ownTradesStr = "—";
    [ObservableProperty] private string _ownWinRateStr = "—";
    [ObservableProperty] private string _ownNetStr = "—";

    public bool MasterOnly => Loaded && !IsMaster;
    public bool TradesNone => IsMaster && !HasTrades;
    public bool IsEquity => Series == "equity";
    public bool IsProfit => Series == "profit";
    public bool IsRoi => Series == "roi";
    public bool IsDrawdown => Series == "drawdown";
    public bool IsH1 => Range == "h1";
    public bool IsD1 => Range == "d1";
    public bool IsW1 => Range == "w1";
    public bool IsM1 => Range == "m1";
    public bool IsAll => Range == "all";

    partial void OnLoadedChanged(bool value) => OnPropertyChanged(nameof(MasterOnly));
    partial void OnIsMasterChanged(bool value) { OnPropertyChanged(nameof(MasterOnly)); OnPropertyChanged(nameof(TradesNone)); }
    partial void OnHasTradesChanged(bool value) => OnPropertyChanged(nameof(TradesNone));
    partial void OnSeriesChanged(string value)
    {
        // The Is* flags drive which series button looks selected, so all four are raised on every
        // change.
        foreach (var n in new[] { nameof(IsEquity), nameof(IsProfit), nameof(IsRoi), nameof(IsDrawdown) }) OnPropertyChanged(n);
        BuildCurve();
    }
    partial void OnRangeChanged(string value)
    {
        foreach (var n in new[] { nameof(IsH1), nameof(IsD1), nameof(IsW1), nameof(IsM1), nameof(IsAll) }) OnPropertyChanged(n);
        BuildCurve();
    }

    [RelayCommand] private void SetSeries(string series) => Series = series;
    [RelayCommand] private void SetRange(string range) => Range = range;

    public async Task LoadAsync(long login)
    {
        Login = login;
        IsLoading = true;
        try
        {
            var master = await _api.GetCopyMasterAsync(login);
            // Own closed trades are read only when viewing my own login, covering the last 90
            // days.
            var self = login == _api.CurrentLogin;
            Order[]? own = null;
            if (self) { var now = DateTime.UtcNow; own = await _api.GetHistoryAsync(now.AddDays(-90), now); }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsSelf = self;
                IsMaster = master != null;
                // The recent-trade feed fills only symbol, side, lots, close time and profit, and
                // the other Deal fields get zero or default. A null symbol becomes "" so grouping
                // still works.
                var deals = (master?.RecentTrades ?? [])
                    .Select(t => new ReportMath.Deal(0, t.Symbol ?? "", t.Side == "buy", t.Lots, 0, 0,
                        default, DateTimeOffset.FromUnixTimeMilliseconds(t.TimeMs).UtcDateTime, t.Profit, 0, 0))
                    .ToList();
                FillTrades(deals);
                _equity = master?.Equity ?? [];
                BuildCurve();
                // When this is not my login, the own-stats fields keep their earlier values.
                if (own != null)
                {
                    var t = ReportMath.ComputeTotals(ReportMath.SplitHistory(own).Deals);
                    HasOwnStats = t.Trades > 0;
                    OwnStatsNone = t.Trades == 0;
                    OwnTradesStr = t.Trades.ToString();
                    OwnWinRateStr = t.WinRate is { } w ? $"{w:F1}%" : "—";
                    OwnNetStr = Money(t.NetProfit);
                }
                Loaded = true;
            });
        }
        finally { IsLoading = false; }
    }

    private void FillTrades(List<ReportMath.Deal> deals)
    {
        var t = ReportMath.ComputeTotals(deals);
        HasTrades = deals.Count > 0;
        TradesCountStr = deals.Count.ToString();
        WinRateStr = t.WinRate is { } w ? $"{w:F1}%" : "—";
        AvgWinStr = t.AvgWin is { } aw ? Money(aw) : "—";
        // The average loss is shown negated: an AvgLoss of 12.5 prints as -12.50.
        AvgLossStr = t.AvgLoss is { } al ? Money(-al) : "—";
        BestStr = deals.Count > 0 ? Money(deals.Max(d => d.Profit)) : "—";
        WorstStr = deals.Count > 0 ? Money(deals.Min(d => d.Profit)) : "—";
        BySymbol.Clear();
        // Buys and sells of one symbol are separate rows, and the rows with the most trades come
        // first.
        foreach (var g in deals.GroupBy(d => (d.Symbol, d.IsLong)).OrderByDescending(g => g.Count()))
            BySymbol.Add(new StatsSymbolRow(g.Key.Symbol, g.Key.IsLong, g.Sum(d => d.Lots), g.Count()));
    }

    /// <summary>The chosen series over the chosen range, as points for a stretched polyline.</summary>
    private void BuildCurve()
    {
        // "all" and any unknown range use MinValue, so every point passes the cut.
        var cut = Range switch
        {
            "h1" => DateTime.UtcNow.AddHours(-1),
            "d1" => DateTime.UtcNow.AddDays(-1),
            "w1" => DateTime.UtcNow.AddDays(-7),
            "m1" => DateTime.UtcNow.AddMonths(-1),
            _ => DateTime.MinValue,
        };
        var pts = _equity.Where(p => p.Time >= cut).OrderBy(p => p.Time).ToArray();
        var values = new List<double>();
        // A line needs at least two points, and fewer leaves the series unavailable.
        if (pts.Length >= 2)
        {
            // peak starts at MinValue so the first point sets it. Drawdown is 0 at a new high and
            // negative below it: peak 1000 and equity 950 give -5.
            double first = pts[0].Equity, peak = double.MinValue;
            foreach (var p in pts)
            {
                peak = Math.Max(peak, p.Equity);
                double? v = Series switch
                {
                    "profit" => p.Equity - first,
                    "roi" => first > 0 ? (p.Equity / first - 1) * 100 : null,
                    "drawdown" => peak > 0 ? (p.Equity / peak - 1) * 100 : null,
                    _ => p.Equity,
                };
                // One missing value, from a base that is not positive, drops the whole series
                // rather than drawing part of it.
                if (v is not { } x) { values.Clear(); break; }
                values.Add(x);
            }
        }
        SeriesUnavailable = values.Count < 2;
        var pc = new PointCollection();
        if (values.Count >= 2)
        {
            // Points are scaled into a 0..100 box with y inverted, so higher values sit nearer the
            // top. A flat series is drawn at 50. Three values get x 0, 50 and 100.
            double lo = values.Min(), range = values.Max() - lo;
            for (var i = 0; i < values.Count; i++)
                pc.Add(new Point(100.0 * i / (values.Count - 1), range > 0 ? 100 * (1 - (values[i] - lo) / range) : 50));
        }
        CurvePoints = pc;
    }

    /// <summary>
    /// Zero also gets a "+" sign, and the number uses the current culture.
    /// </summary>
    private static string Money(double v) => (v >= 0 ? "+" : "") + v.ToString("F2");
}

/// <summary>One "by symbol" row: symbol, side, summed volume and trade count.</summary>
public class StatsSymbolRow(string symbol, bool isLong, double volume, int count)
{
    public string Symbol => symbol;
    public string SideStr => Loc.T(isLong ? "order.buy" : "order.sell");
    public Microsoft.Maui.Graphics.Color SideColor => isLong ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C");
    public string VolumeStr => volume.ToString("F2");
    public string CountStr => count.ToString();
}
