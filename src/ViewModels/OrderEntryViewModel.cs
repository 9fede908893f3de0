/*
 * Runs the order ticket for one symbol. It keeps the latest bid and ask, taken from the
 * dashboard's cached row, then a REST quote, then live hub ticks. It also keeps the symbol's
 * digits, contract size and lot limits, and recomputes margin, money at risk, reward-to-risk and a
 * free-margin warning whenever a price or an input changes. Attach must be called before hub
 * events reach the ticket, and Detach releases them. Submit leaves IsBusy set, and the hub
 * handlers clear it only while _sending marks a reply as awaited.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The order ticket: market or pending (limit/stop) order for one symbol, sent over the trading
/// hub. The hub answers with an OrderUpdate ("opened") or a TradeError, so the ticket waits for
/// either before it closes or shows the server's reason.
/// </summary>
public partial class OrderEntryViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly SignalRService _signalR;
    private readonly DashboardViewModel _dashboard;
    private readonly TradeAlerts _alerts;

    private static readonly SideColorConverter SideColors = new();

    /// <summary>
    /// Both are zero until a quote is applied. Zero keeps CanSubmit false for market orders and
    /// makes CheckPendingPrice skip its side check.
    /// </summary>
    private double _bid, _ask;
    private int _digits = 5;
    /// <summary>
    /// These defaults hold until RefreshQuoteAsync reads the symbol spec, and each spec value
    /// replaces its default only when it is positive.
    /// </summary>
    private double _contractSize = 100000, _minLot = 0.01, _maxLot = 100, _lotStep = 0.01;
    /// <summary>
    /// _attached makes Attach and Detach idempotent, so a handler is never added twice. _sending is
    /// true only between a Submit and the hub's reply, so hub events at other times are ignored.
    /// </summary>
    private bool _attached, _sending;

    public OrderEntryViewModel(ApiService api, SignalRService signalR, DashboardViewModel dashboard, TradeAlerts alerts)
    {
        _api = api;
        _signalR = signalR;
        _dashboard = dashboard;
        _alerts = alerts;
        // The value is written to the backing field, so OnLotsChanged and its Recompute do not run
        // during construction.
        _lots = Fmt(TradingPrefs.DefaultLots, 2);
    }

    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private bool _isSell;
    [ObservableProperty] private string _lots = "0.10";
    /// <summary>"Market", "Limit" or "Stop".</summary>
    [ObservableProperty] private string _orderType = "Market";
    [ObservableProperty] private string _pendingPrice = "";
    [ObservableProperty] private string _bidStr = "—";
    [ObservableProperty] private string _askStr = "—";
    [ObservableProperty] private string _spreadStr = "";
    [ObservableProperty] private string _stopLoss = "";
    [ObservableProperty] private string _takeProfit = "";
    [ObservableProperty] private string _riskPercent = "1";
    [ObservableProperty] private string _timeInForce = "GTC";
    [ObservableProperty] private bool _bracket;
    [ObservableProperty] private string _trailingStop = "Off";
    [ObservableProperty] private string _marginStr = "—";
    [ObservableProperty] private string _maxRiskStr = "—";
    [ObservableProperty] private string _riskRewardStr = "—";
    [ObservableProperty] private string _comment = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _fundsWarning = "";
    [ObservableProperty] private bool _isBusy;

    public IList<string> TimeInForceOptions { get; } = new[] { "GTC", "Day" };
    public IList<string> TrailingOptions { get; } = new[] { "Off", "10", "20", "50", "100" };

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasFundsWarning => !string.IsNullOrEmpty(FundsWarning);
    public bool IsMarketType => OrderType.Equals("Market", StringComparison.OrdinalIgnoreCase);
    public bool IsLimitType => OrderType.Equals("Limit", StringComparison.OrdinalIgnoreCase);
    public bool IsStopType => OrderType.Equals("Stop", StringComparison.OrdinalIgnoreCase);
    public bool IsPending => !IsMarketType;
    /// <summary>
    /// The quick-lot presets are compared with a tolerance, so text such as "0.1" still lights the
    /// 0.10 preset.
    /// </summary>
    public bool IsLots01 => Math.Abs(LotsValue - 0.01) < 1e-9;
    public bool IsLots10 => Math.Abs(LotsValue - 0.10) < 1e-9;
    public bool IsLots100 => Math.Abs(LotsValue - 1.00) < 1e-9;
    public bool IsSwitchingAccount => _dashboard.IsSwitchingAccount;

    /// <summary>
    /// Empty or unparsable text counts as 0, which CanSubmit treats as no volume.
    /// </summary>
    public double LotsValue => Parse(Lots);
    /// <summary>The price the order opens at: the pending price, else the ask for a buy and the bid for a sell.</summary>
    public double EntryPrice => IsPending ? Parse(PendingPrice) : IsSell ? _bid : _ask;
    /// <summary>
    /// With 5 digits a point is 0.00001, and with 3 digits it is 0.001.
    /// </summary>
    private double PointSize => Math.Pow(10, -_digits);

    public string SubmitLabel =>
        $"{(IsSell ? "SELL" : "BUY")}{(IsPending ? " " + OrderType.ToUpperInvariant() : "")} {Fmt(LotsValue, 2)} {Symbol}";
    /// <summary>
    /// A market order needs both sides of a live quote, while a pending order needs only a positive
    /// pending price.
    /// </summary>
    public bool CanSubmit => !IsBusy && !IsSwitchingAccount && !string.IsNullOrEmpty(Symbol) && LotsValue > 0
                             && (IsPending ? Parse(PendingPrice) > 0 : _bid > 0 && _ask > 0);
    public Color SubmitBg => (Color)SideColors.Convert(IsSell, typeof(Color), "actionbg", CultureInfo.InvariantCulture);
    public Color SubmitFg => (Color)SideColors.Convert(IsSell, typeof(Color), "actionfg", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture makes '.' the decimal point whatever the device locale, and text that does
    /// not parse gives 0.
    /// </summary>
    private static double Parse(string? s) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;

    private static string Fmt(double v, int digits) => v.ToString("F" + digits, CultureInfo.InvariantCulture);

    /// <summary>
    /// Subscribes to the hub's quotes, trade errors and order openings and to the dashboard's
    /// account-switch flag. Detach must undo this before the ticket is dropped.
    /// </summary>
    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        _signalR.QuoteReceived += OnQuote;
        _signalR.TradeError += OnTradeError;
        _signalR.OrderOpened += OnOrderOpened;
        _dashboard.PropertyChanged += OnDashboardChanged;
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _signalR.QuoteReceived -= OnQuote;
        _signalR.TradeError -= OnTradeError;
        _signalR.OrderOpened -= OnOrderOpened;
        _dashboard.PropertyChanged -= OnDashboardChanged;
    }

    /// <summary>The last known quote (dashboard list, then REST) and the symbol's lot and contract spec.</summary>
    public async Task RefreshQuoteAsync()
    {
        if (string.IsNullOrEmpty(Symbol)) return;
        // The dashboard's cached row shows a price at once, before the REST calls return.
        var row = _dashboard.AllQuotes.FirstOrDefault(q => q.Symbol == Symbol);
        if (row != null) ApplyQuote(row.BidRaw, row.AskRaw, row.Digits);
        // A failure in the quote, spec or subscribe call is swallowed, which keeps the cached
        // quote and the current defaults. Recompute still runs afterwards.
        try
        {
            var q = await _api.GetQuoteAsync(Symbol);
            if (q != null) ApplyQuote(q.Bid, q.Ask, q.Digits);
            var spec = await _api.GetSymbolSpecAsync(Symbol);
            if (spec != null)
            {
                if (spec.Digits > 0) _digits = spec.Digits;
                if (spec.ContractSize > 0) _contractSize = spec.ContractSize;
                if (spec.MinLot > 0) _minLot = spec.MinLot;
                if (spec.MaxLot > 0) _maxLot = spec.MaxLot;
                if (spec.LotStep > 0) _lotStep = spec.LotStep;
            }
            // Subscribing makes live ticks for this symbol reach OnQuote.
            await _signalR.SubscribeAsync(Symbol);
        }
        catch { }
        Recompute();
    }

    private void OnQuote(Quote q)
    {
        if (q.Symbol != Symbol) return;
        // Hub events can arrive off the UI thread, so the bound properties are set on the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() => { ApplyQuote(q.Bid, q.Ask, q.Digits); Recompute(); });
    }

    private void ApplyQuote(double bid, double ask, int digits)
    {
        // A tick with neither side priced is ignored and the last quote is kept, but a one-sided
        // price is still applied.
        if (bid <= 0 && ask <= 0) return;
        _bid = bid;
        _ask = ask;
        if (digits > 0) _digits = digits;
        BidStr = Fmt(bid, _digits);
        AskStr = Fmt(ask, _digits);
        // Example: bid 1.08450 and ask 1.08462 with 5 digits give 0.00012 / 0.00001 = 12 pts.
        SpreadStr = Math.Round((ask - bid) / PointSize).ToString(CultureInfo.InvariantCulture) + " pts";
        OnPropertyChanged(nameof(CanSubmit));
    }

    private void OnTradeError(string message)
    {
        // An error that arrives while this ticket has no order in flight is not its answer.
        if (!_sending) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _sending = false;
            IsBusy = false;
            ErrorMessage = message;
        });
    }

    private void OnOrderOpened(Order order)
    {
        // Any opening on the same symbol while a send is pending is taken as this ticket's reply,
        // and openings on other symbols are ignored.
        if (!_sending || order.Symbol != Symbol) return;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            _sending = false;
            IsBusy = false;
            await Shell.Current.GoToAsync("..");
        });
    }

    private void OnDashboardChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Switching accounts blocks submission, so CanSubmit is re-raised together with the flag.
        if (e.PropertyName == nameof(DashboardViewModel.IsSwitchingAccount))
        {
            OnPropertyChanged(nameof(IsSwitchingAccount));
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    [RelayCommand]
    private Task Cancel() => Shell.Current.GoToAsync("..");

    [RelayCommand]
    private void SelectSell() => IsSell = true;

    [RelayCommand]
    private void SelectBuy() => IsSell = false;

    /// <summary>"market", "limit" or "stop", any case.</summary>
    [RelayCommand]
    private void SelectOrderType(string? type)
    {
        // Any other value, null included, falls back to Market.
        if (string.Equals(type, "limit", StringComparison.OrdinalIgnoreCase)) OrderType = "Limit";
        else if (string.Equals(type, "stop", StringComparison.OrdinalIgnoreCase)) OrderType = "Stop";
        else OrderType = "Market";
    }

    [RelayCommand]
    private void SetLots(string? lots) => Lots = Fmt(Parse(lots), 2);

    [RelayCommand]
    private void StepUp() => Lots = Fmt(ClampLots(LotsValue + _lotStep), 2);

    [RelayCommand]
    private void StepDown() => Lots = Fmt(ClampLots(LotsValue - _lotStep), 2);

    /// <summary>Snaps to the lot step and holds the volume inside the symbol's min and max.</summary>
    public double ClampLots(double lots)
    {
        // Rounding to 8 places trims floating-point noise, so 0.07 / 0.01 gives 7 steps and then
        // 0.07. A result below the minimum is lifted to the minimum, and one above the maximum
        // drops to the maximum.
        var stepped = Math.Round(Math.Round(lots / _lotStep) * _lotStep, 8);
        return Math.Min(_maxLot, Math.Max(_minLot, stepped));
    }

    /// <summary>
    /// "sl20", "sl50", "tp20", "tp50": a stop or target that many points from the entry price, on
    /// the side that fits the order's direction; "clear" empties both; no parameter sets both from
    /// the user's default distances (TradingPrefs.AutoSlPoints / AutoTpPoints).
    /// </summary>
    [RelayCommand]
    private void Quick(string? action)
    {
        var entry = EntryPrice;
        // Clear is handled before the entry check, so it works even without a price.
        if (action == "clear") { StopLoss = ""; TakeProfit = ""; return; }
        if (entry <= 0) return;
        // For a buy the stop goes below the entry and the target above it, and a sell flips both.
        var dir = IsSell ? -1 : 1;
        // Example: a buy at 1.08450 with 5 digits and "sl20" gives 1.08450 − 20 × 0.00001 =
        // 1.08430.
        string At(double points) => Fmt(Math.Round(entry + points * PointSize, _digits), _digits);
        if (action == null)
        {
            StopLoss = At(-dir * TradingPrefs.AutoSlPoints);
            TakeProfit = At(dir * TradingPrefs.AutoTpPoints);
            return;
        }
        // An action shorter than three characters, or one without a number after its two-letter
        // prefix, does nothing.
        if (action.Length < 3 || !int.TryParse(action[2..], out var pts)) return;
        if (action.StartsWith("sl")) StopLoss = At(-dir * pts);
        else if (action.StartsWith("tp")) TakeProfit = At(dir * pts);
    }

    /// <summary>
    /// Lots such that hitting the stop loss costs RiskPercent of the equity:
    /// equity × risk% ÷ (|entry − SL| × contract size), snapped to the lot step.
    /// </summary>
    [RelayCommand]
    private void SizeByRisk()
    {
        ErrorMessage = "";
        var distance = Math.Abs(EntryPrice - Parse(StopLoss));
        var equity = _dashboard.Account?.Equity ?? 0;
        var pct = Parse(RiskPercent);
        // Checking these here also avoids dividing by a zero distance.
        if (Parse(StopLoss) <= 0 || EntryPrice <= 0 || distance <= 0) { ErrorMessage = "Set a stop loss first."; return; }
        if (equity <= 0 || pct <= 0) { ErrorMessage = "Risk % and account equity are needed."; return; }
        // Example: equity 10000 at 1% with entry 1.08450, SL 1.08250 and contract size 100000
        // gives 100 / (0.002 × 100000) = 0.5 lots.
        var lots = equity * pct / 100 / (distance * _contractSize);
        // Rounded down to the step so the risk never exceeds the chosen percent.
        lots = Math.Floor(Math.Round(lots / _lotStep, 8)) * _lotStep;
        // ClampLots lifts a result below the minimum lot up to it.
        Lots = Fmt(ClampLots(lots), 2);
    }

    [RelayCommand]
    private void Reset()
    {
        // Every input returns to its starting value, while Symbol, the side and the quote stay as
        // they are.
        OrderType = "Market";
        PendingPrice = "";
        Lots = Fmt(TradingPrefs.DefaultLots, 2);
        StopLoss = "";
        TakeProfit = "";
        RiskPercent = "1";
        TimeInForce = TimeInForceOptions[0];
        TrailingStop = TrailingOptions[0];
        Bracket = false;
        Comment = "";
        ErrorMessage = "";
    }

    /// <summary>
    /// A buy limit must sit below the ask and a buy stop above it; a sell limit above the bid and
    /// a sell stop below it. Returns the reason when the price is on the wrong side, else null.
    /// </summary>
    public string? CheckPendingPrice()
    {
        if (!IsPending) return null;
        var price = Parse(PendingPrice);
        if (price <= 0) return "Enter a price for the pending order.";
        // Without a live quote the side cannot be checked, so the price is accepted.
        if (_bid <= 0 || _ask <= 0) return null;
        var reference = IsSell ? _bid : _ask;
        var above = price > reference;
        // Example: with the ask at 1.0845, a buy limit at 1.0840 is below it and mustBeAbove is
        // false, so it passes. A buy stop at that price fails.
        var mustBeAbove = IsSell ? IsLimitType : IsStopType;
        if (above == mustBeAbove) return null;
        return $"A {(IsSell ? "sell" : "buy")} {OrderType.ToLowerInvariant()} must be {(mustBeAbove ? "above" : "below")} the {(IsSell ? "bid" : "ask")} ({Fmt(reference, _digits)}).";
    }

    [RelayCommand]
    private async Task Submit()
    {
        // The side check runs first so its reason is shown, and CanSubmit then covers busy,
        // account switching, symbol, volume and price.
        ErrorMessage = CheckPendingPrice() ?? "";
        if (HasError || !CanSubmit) return;

        // The result is for example "Buy", "Sell Limit" or "Buy Stop".
        var type = (IsSell ? "Sell" : "Buy") + (IsPending ? " " + OrderType : "");
        // Empty stop, target and pending-price fields go out as 0, and the trailing option "Off"
        // parses to 0.
        var req = new
        {
            symbol = Symbol,
            type,
            lots = LotsValue,
            price = IsPending ? Parse(PendingPrice) : EntryPrice,
            stopLoss = Parse(StopLoss),
            takeProfit = Parse(TakeProfit),
            deviation = TradingPrefs.MaxDeviationPoints,
            timeInForce = TimeInForce,
            trailingStop = (int)Parse(TrailingStop),
            bracket = Bracket,
            comment = Comment,
        };

        IsBusy = true;
        // The flag is set before the send, so a hub reply that arrives during the await is still
        // matched.
        _sending = true;
        try
        {
            // Nothing is cleared after a successful send: IsBusy stays set until OnOrderOpened or
            // OnTradeError answers.
            await _signalR.PlaceOrderAsync(req);
        }
        catch (Exception ex)
        {
            // A failed send means no reply is coming, so the busy state is cleared here.
            _sending = false;
            IsBusy = false;
            ErrorMessage = ex.Message;
            await _alerts.ReportAsync("Order not placed", ex.Message);
        }
    }

    /// <summary>Margin, money at risk to the stop, reward-to-risk and the free-margin warning.</summary>
    private void Recompute()
    {
        var entry = EntryPrice;
        var lots = LotsValue;
        // Leverage below 1 is treated as 1, and a missing account uses 100.
        var leverage = Math.Max(1, _dashboard.Account?.Leverage ?? 100);
        var currency = _dashboard.Account?.Currency ?? "";
        // Example: 0.10 lots × 100000 × 1.0845 ÷ 100 = 108.45 in the account currency.
        var margin = entry > 0 ? lots * _contractSize * entry / leverage : 0;
        MarginStr = entry > 0 ? $"Margin {TradingPrefs.FormatAmount(margin)} {currency}".TrimEnd() : "—";

        var sl = Parse(StopLoss);
        var tp = Parse(TakeProfit);
        // Example: an entry of 1.0845 with an SL of 1.0825 at 0.10 lots risks 0.002 × 0.10 ×
        // 100000 = 20.
        var risk = sl > 0 && entry > 0 ? Math.Abs(entry - sl) * lots * _contractSize : 0;
        MaxRiskStr = risk > 0 ? $"Max risk {TradingPrefs.FormatAmount(risk)} {currency}".TrimEnd() : "—";
        // Example: a target 40 points away with a stop 20 points away shows "1 : 2.0".
        RiskRewardStr = sl > 0 && tp > 0 && Math.Abs(entry - sl) > 0
            ? $"1 : {Math.Abs(tp - entry) / Math.Abs(entry - sl):F1}" : "—";

        var free = _dashboard.Account?.FreeMargin ?? 0;
        // Without an account the free margin is unknown, so no warning is shown.
        FundsWarning = _dashboard.Account != null && margin > free ? "Not enough free margin for this size." : "";
    }

    /// <summary>
    /// Each hook re-raises the computed properties that read its field and reruns Recompute where a
    /// figure depends on it.
    /// </summary>
    partial void OnSymbolChanged(string value) { OnPropertyChanged(nameof(SubmitLabel)); OnPropertyChanged(nameof(CanSubmit)); }
    partial void OnIsSellChanged(bool value)
    {
        OnPropertyChanged(nameof(SubmitLabel));
        OnPropertyChanged(nameof(SubmitBg));
        OnPropertyChanged(nameof(SubmitFg));
        Recompute();
    }
    partial void OnLotsChanged(string value)
    {
        OnPropertyChanged(nameof(IsLots01));
        OnPropertyChanged(nameof(IsLots10));
        OnPropertyChanged(nameof(IsLots100));
        OnPropertyChanged(nameof(SubmitLabel));
        OnPropertyChanged(nameof(CanSubmit));
        Recompute();
    }
    partial void OnOrderTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsMarketType));
        OnPropertyChanged(nameof(IsLimitType));
        OnPropertyChanged(nameof(IsStopType));
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(SubmitLabel));
        OnPropertyChanged(nameof(CanSubmit));
        Recompute();
    }
    partial void OnPendingPriceChanged(string value) { OnPropertyChanged(nameof(CanSubmit)); Recompute(); }
    partial void OnStopLossChanged(string value) => Recompute();
    partial void OnTakeProfitChanged(string value) => Recompute();
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanSubmit));
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnFundsWarningChanged(string value) => OnPropertyChanged(nameof(HasFundsWarning));
}
