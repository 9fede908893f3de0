using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Market depth for one symbol: a book snapshot from the server, best bid/ask, mid and spread,
/// and the ladder of levels with cumulative volume. When the server publishes no book the header
/// falls back to the live quote. Tapping a price starts an order ticket at that price.
/// </summary>
public partial class DepthViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly DashboardViewModel _dashboard;
    private int _digits = 5;
    private double _bestBid, _bestAsk;
    private bool _isLoading;

    public DepthViewModel(ApiService api, DashboardViewModel dashboard)
    {
        _api = api;
        _dashboard = dashboard;
        _symbol = dashboard.SelectedSymbol;
    }

    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private string _spreadText = "—";
    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private string _midPriceText = "";
    [ObservableProperty] private string _baselineLabel = "";

    public ObservableCollection<DepthLevelRow> DisplayRows { get; } = new();

    public DepthHeader DualHeader { get; } = new()
    {
        BidPriceCaption = Loc.T("depth.bids"),
        AskPriceCaption = Loc.T("depth.asks"),
        BidVolCaption = Loc.T("depth.volume"),
        AskVolCaption = Loc.T("depth.volume"),
    };

    /// <summary>Loads a fresh snapshot (the page calls this each time it appears).</summary>
    public void Start() => _ = LoadAsync();

    private string Price(double p) => p.ToString("F" + _digits, CultureInfo.InvariantCulture);
    private static string Vol(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    public async Task LoadAsync()
    {
        if (string.IsNullOrEmpty(Symbol) || _isLoading) return;
        _isLoading = true;
        try
        {
            var quote = _dashboard.AllQuotes.FirstOrDefault(q => q.Symbol == Symbol);
            if (quote != null && quote.Digits > 0) _digits = quote.Digits;
            var book = await _api.GetBookAsync(Symbol);
            MainThread.BeginInvokeOnMainThread(() => Apply(book, quote));
        }
        finally { _isLoading = false; }
    }

    /// <summary>
    /// Fills the read-outs from a snapshot. Cumulative volumes add up from the best price
    /// outward; bars are scaled to the deepest cumulative volume of either side.
    /// </summary>
    public void Apply(BookSnapshotDto book, QuoteItem? quote)
    {
        var bids = book.Bids;
        var asks = book.Asks;
        _bestBid = bids.Count > 0 ? bids[0].Price : quote?.BidRaw ?? 0;
        _bestAsk = asks.Count > 0 ? asks[0].Price : quote?.AskRaw ?? 0;

        SpreadText = _bestBid > 0 && _bestAsk > 0
            ? Math.Round((_bestAsk - _bestBid) * Math.Pow(10, _digits)).ToString(CultureInfo.InvariantCulture)
            : "—";
        PriceText = _bestBid > 0 && _bestAsk > 0 ? $"{Price(_bestBid)} / {Price(_bestAsk)}" : "";
        MidPriceText = _bestBid > 0 && _bestAsk > 0 ? Price((_bestBid + _bestAsk) / 2) : "";
        BaselineLabel = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        var n = Math.Max(bids.Count, asks.Count);
        var cumBid = new double[n];
        var cumAsk = new double[n];
        for (int i = 0; i < n; i++)
        {
            cumBid[i] = (i > 0 ? cumBid[i - 1] : 0) + (i < bids.Count ? bids[i].Volume : 0);
            cumAsk[i] = (i > 0 ? cumAsk[i - 1] : 0) + (i < asks.Count ? asks[i].Volume : 0);
        }
        var deepest = n > 0 ? Math.Max(cumBid[n - 1], cumAsk[n - 1]) : 0;

        DisplayRows.Clear();
        for (int i = 0; i < n; i++)
        {
            DisplayRows.Add(new DepthLevelRow
            {
                BidPriceStr = i < bids.Count ? Price(bids[i].Price) : "",
                AskPriceStr = i < asks.Count ? Price(asks[i].Price) : "",
                BidVolStr = i < bids.Count ? Vol(cumBid[i]) : "",
                AskVolStr = i < asks.Count ? Vol(cumAsk[i]) : "",
                BidVolPct = deepest > 0 ? cumBid[i] / deepest * 100 : 0,
                AskVolPct = deepest > 0 ? cumAsk[i] / deepest * 100 : 0,
                BidPick = i < bids.Count ? new DepthPick("buy", bids[i].Price) : null,
                AskPick = i < asks.Count ? new DepthPick("sell", asks[i].Price) : null,
            });
        }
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
