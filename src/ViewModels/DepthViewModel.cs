using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Market depth for one symbol: a book snapshot from the server, best bid/ask, spread, the
/// levels with cumulative volume and the bid share of the resting size. When the server
/// publishes no book the header falls back to the live quote. Tapping a price starts an order
/// ticket at that price.
/// </summary>
public partial class DepthViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly DashboardViewModel _dashboard;
    private int _digits = 5;
    private double _bestBid, _bestAsk;

    public DepthViewModel(ApiService api, DashboardViewModel dashboard)
    {
        _api = api;
        _dashboard = dashboard;
        _symbol = dashboard.SelectedSymbol;
    }

    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private string _bestBidStr = "—";
    [ObservableProperty] private string _bestAskStr = "—";
    [ObservableProperty] private string _spreadStr = "—";
    [ObservableProperty] private string _levelsStr = "0";
    [ObservableProperty] private bool _hasBook;
    [ObservableProperty] private string _totalBidStr = "";
    [ObservableProperty] private string _totalAskStr = "";
    [ObservableProperty] private double _bidSharePct = 50;
    [ObservableProperty] private string _footNote = "";
    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private string _midPriceText = "";
    [ObservableProperty] private string _baselineLabel = "";
    [ObservableProperty] private bool _isLoading;

    public ObservableCollection<DepthLevelRow> Rows { get; } = new();
    /// <summary>The ladder page shows the same rows.</summary>
    public ObservableCollection<DepthLevelRow> DisplayRows => Rows;
    public bool IsEmpty => !HasBook;
    public string SpreadText => SpreadStr;

    public DepthHeader DualHeader { get; } = new()
    {
        BidPriceCaption = Loc.T("depth.bids"),
        AskPriceCaption = Loc.T("depth.asks"),
        BidVolCaption = Loc.T("depth.volume"),
        AskVolCaption = Loc.T("depth.volume"),
    };

    partial void OnHasBookChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));
    partial void OnSpreadStrChanged(string value) => OnPropertyChanged(nameof(SpreadText));

    /// <summary>Loads a fresh snapshot (the page calls this each time it appears).</summary>
    public void Start() => _ = LoadAsync();

    private string Price(double p) => p.ToString("F" + _digits, CultureInfo.InvariantCulture);
    private static string Vol(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    public async Task LoadAsync()
    {
        if (string.IsNullOrEmpty(Symbol) || IsLoading) return;
        IsLoading = true;
        try
        {
            var quote = _dashboard.AllQuotes.FirstOrDefault(q => q.Symbol == Symbol);
            if (quote != null && quote.Digits > 0) _digits = quote.Digits;
            var book = await _api.GetBookAsync(Symbol);
            MainThread.BeginInvokeOnMainThread(() => Apply(book, quote));
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Fills the read-outs from a snapshot. Cumulative volumes add up from the best price
    /// outward; bars are scaled to the deepest cumulative volume of either side.
    /// </summary>
    public void Apply(BookSnapshotDto book, QuoteItem? quote)
    {
        var bids = book.Bids;
        var asks = book.Asks;
        HasBook = bids.Count > 0 || asks.Count > 0;
        _bestBid = bids.Count > 0 ? bids[0].Price : quote?.BidRaw ?? 0;
        _bestAsk = asks.Count > 0 ? asks[0].Price : quote?.AskRaw ?? 0;

        BestBidStr = _bestBid > 0 ? Price(_bestBid) : "—";
        BestAskStr = _bestAsk > 0 ? Price(_bestAsk) : "—";
        SpreadStr = _bestBid > 0 && _bestAsk > 0
            ? Math.Round((_bestAsk - _bestBid) * Math.Pow(10, _digits)).ToString(CultureInfo.InvariantCulture)
            : "—";
        PriceText = _bestBid > 0 && _bestAsk > 0 ? $"{BestBidStr} / {BestAskStr}" : "";
        MidPriceText = _bestBid > 0 && _bestAsk > 0 ? Price((_bestBid + _bestAsk) / 2) : "";
        BaselineLabel = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        LevelsStr = Math.Max(bids.Count, asks.Count).ToString(CultureInfo.InvariantCulture);

        var n = Math.Max(bids.Count, asks.Count);
        var cumBid = new double[n];
        var cumAsk = new double[n];
        for (int i = 0; i < n; i++)
        {
            cumBid[i] = (i > 0 ? cumBid[i - 1] : 0) + (i < bids.Count ? bids[i].Volume : 0);
            cumAsk[i] = (i > 0 ? cumAsk[i - 1] : 0) + (i < asks.Count ? asks[i].Volume : 0);
        }
        var deepest = n > 0 ? Math.Max(cumBid[n - 1], cumAsk[n - 1]) : 0;

        Rows.Clear();
        for (int i = 0; i < n; i++)
        {
            var both = cumBid[i] + cumAsk[i];
            Rows.Add(new DepthLevelRow
            {
                BidPriceStr = i < bids.Count ? Price(bids[i].Price) : "",
                AskPriceStr = i < asks.Count ? Price(asks[i].Price) : "",
                BidVolStr = i < bids.Count ? Vol(cumBid[i]) : "",
                AskVolStr = i < asks.Count ? Vol(cumAsk[i]) : "",
                BidVolPct = deepest > 0 ? cumBid[i] / deepest * 100 : 0,
                AskVolPct = deepest > 0 ? cumAsk[i] / deepest * 100 : 0,
                BidSharePct = both > 0 ? cumBid[i] / both * 100 : 50,
                BidPick = i < bids.Count ? new DepthPick("buy", bids[i].Price) : null,
                AskPick = i < asks.Count ? new DepthPick("sell", asks[i].Price) : null,
            });
        }

        var totalBid = n > 0 ? cumBid[n - 1] : 0;
        var totalAsk = n > 0 ? cumAsk[n - 1] : 0;
        TotalBidStr = Vol(totalBid);
        TotalAskStr = Vol(totalAsk);
        BidSharePct = totalBid + totalAsk > 0 ? totalBid / (totalBid + totalAsk) * 100 : 50;
        FootNote = !HasBook ? "" : BidSharePct >= 55 ? Loc.T("depth.buyersHeavier")
                 : BidSharePct <= 45 ? Loc.T("depth.sellersHeavier") : Loc.T("depth.balanced");
    }

    /// <summary>
    /// Order type for a price picked in the book: a buy below the ask (or a sell above the bid)
    /// waits as a limit order, otherwise as a stop order.
    /// </summary>
    public string PendingTypeFor(DepthPick pick) =>
        pick.Side == "buy" ? (pick.Price < _bestAsk ? "limit" : "stop")
                           : (pick.Price > _bestBid ? "limit" : "stop");

    [RelayCommand]
    private Task PickPrice(DepthPick? pick)
    {
        if (pick == null || string.IsNullOrEmpty(Symbol)) return Task.CompletedTask;
        return Shell.Current.GoToAsync(
            $"orderentry?symbol={Uri.EscapeDataString(Symbol)}&side={pick.Side}&type={PendingTypeFor(pick)}&price={Price(pick.Price)}");
    }
}
