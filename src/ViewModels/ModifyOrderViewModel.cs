/*
 * Backs an edit screen for an open position's stop loss and take profit, or a pending order's
 * trigger price. Load finds the ticket among the dashboard's open orders, copies its fields into
 * bindable strings, picks a reference price from the matching quote and seeds the stop and target.
 * Every change to StopLoss or TakeProfit, whether typed, set by Quick or by a nudge command, goes
 * through the generated change hooks into Recompute, which refreshes the distance and risk :
 * reward readouts. Save parses the strings, sends them to the API and navigates back, or shows and
 * reports the error; it does nothing until Load has found an order.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using Microsoft.Maui.Controls;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Change the stop loss / take profit of an open position or the trigger
/// price of a working order. The distance readouts (points to stop, points
/// to target, risk : reward) are the part worth pausing over — they are what
/// you are really deciding when you move a stop.
/// </summary>
public partial class ModifyOrderViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly DashboardViewModel _dashboard;
    private readonly TradeAlerts _alerts;

    private Order? _order;
    /// <summary>
    /// Decimal places of the symbol; drives PointSize and every price format.
    /// </summary>
    private int _digits = 5;
    private double _currentPrice;
    private bool _isBuy = true;
    private double _openPrice;
    /// <summary>
    /// The stop distance in points from the open price, used as one R by Quick; 100 when the order
    /// has no stop.
    /// </summary>
    private double _riskPts = 100;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsNotBusy => !IsBusy;

    public string Title => _order != null ? $"Modify #{Ticket}" : "Modify order";
    public Color TypeColor => _isBuy ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");
    public Color ProfitColor => (_order?.Profit ?? 0) >= 0
        ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");

    /// <summary>
    /// With 5 digits a point is 0.00001; with 3 digits it is 0.001.
    /// </summary>
    private double PointSize => Math.Pow(10, -_digits);

    public ModifyOrderViewModel(ApiService api, DashboardViewModel dashboard,
        TradeAlerts alerts)
    {
        _api = api;
        _dashboard = dashboard;
        _alerts = alerts;
    }

    /// <summary>
    /// Null or unparsable text yields 0, the same value the "clear" quick action writes.
    /// </summary>
    private static double Parse(string? s) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Returns false with ErrorMessage set when the ticket is not among the dashboard's open
    /// orders.
    /// </summary>
    public bool Load(int ticket)
    {
        _order = _dashboard.OpenOrders.FirstOrDefault(o => o.Ticket == ticket);
        if (_order == null)
        {
            ErrorMessage = $"Order #{ticket} is no longer open";
            return false;
        }

        Ticket = _order.Ticket;
        Symbol = _order.Symbol;
        OrderType = _order.Type;
        _digits = _order.Digits > 0 ? _order.Digits : 5;
        // Any type not starting with "Sell" counts as a buy.
        _isBuy = !_order.Type.StartsWith("Sell", StringComparison.OrdinalIgnoreCase);
        IsPending = _order.IsPending;
        TriggerPrice = _order.OpenPrice.ToString("F" + _digits, CultureInfo.InvariantCulture);

        LotsStr = _order.Lots.ToString("F2", CultureInfo.InvariantCulture);
        OpenPriceStr = _order.OpenPrice.ToString("F" + _digits, CultureInfo.InvariantCulture);
        _openPrice = _order.OpenPrice;
        // Example: open 1.10000, stop 1.09900, 5 digits gives 0.00100 / 0.00001 = 100 points.
        _riskPts = _order.StopLoss > 0 ? Math.Round(Math.Abs(_order.OpenPrice - _order.StopLoss) / PointSize) : 100;
        ProfitStr = _order.ProfitStr;

        var quote = _dashboard.AllQuotes.FirstOrDefault(q => q.Symbol == _order.Symbol);
        // A buy reads the bid and a sell the ask; with no quote or a non-positive price the open
        // price is used instead.
        _currentPrice = quote != null
            ? (_isBuy ? quote.BidRaw : quote.AskRaw) : 0;
        if (_currentPrice <= 0) _currentPrice = _order.OpenPrice;
        CurrentPriceStr = _currentPrice.ToString("F" + _digits, CultureInfo.InvariantCulture);

        // Seed SL/TP from the order itself; fall back to 100/150 points away
        // when there are none yet.
        var with = _digits.ToString();
        // Defaults are measured from the current price: a buy at 1.10000 with 5 digits seeds a
        // stop of 1.09900 and a target of 1.10150.
        StopLoss = (_order.StopLoss > 0 ? _order.StopLoss : _currentPrice + (_isBuy ? -100 : 100) * PointSize)
            .ToString("F" + with, CultureInfo.InvariantCulture);
        TakeProfit = (_order.TakeProfit > 0 ? _order.TakeProfit : _currentPrice + (_isBuy ? 150 : -150) * PointSize)
            .ToString("F" + with, CultureInfo.InvariantCulture);

        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(TypeColor));
        OnPropertyChanged(nameof(ProfitColor));
        // Called explicitly because the setters skip change hooks when the new text equals the
        // old, yet _currentPrice may have changed.
        Recompute();
        return true;
    }

    private void Recompute()
    {
        // Distances are from the current price, not the open price. Example: current 1.10000, stop
        // 1.09900, target 1.10150 gives 100 pts, 150 pts and "1 : 1.5"; a zero stop distance shows
        // a dash instead of dividing.
        var stopPts = Math.Round(Math.Abs(_currentPrice - Parse(StopLoss)) / PointSize);
        var targetPts = Math.Round(Math.Abs(Parse(TakeProfit) - _currentPrice) / PointSize);
        StopDistanceStr = $"{stopPts:F0} pts";
        ProfitDistanceStr = $"{targetPts:F0} pts";
        RiskRewardStr = stopPts > 0 ? $"1 : {targetPts / stopPts:F1}" : "—";
    }

    /// <summary>
    /// Set the stop loss or target a multiple of the risk (R) from the open
    /// price, on the correct side for the position direction. Saves the user
    /// working out which way "closer" is each time. R is the order's own stop
    /// distance, or the seeded 100 points when it has none.
    /// </summary>
    [RelayCommand]
    private void Quick(string spec)
    {
        // spec is "sl:<R>" or "tp:<R>", "sl:be" (stop at the open price) or "sl|tp:clear" (no level)
        var parts = (spec ?? "").Split(':');
        // Specs without exactly one colon are ignored; any prefix other than "tp" edits the stop.
        if (parts.Length != 2) return;

        var tp = parts[0].Equals("tp", StringComparison.OrdinalIgnoreCase);
        string text;
        if (parts[1] == "clear") text = "0";
        else if (parts[1] == "be") text = _openPrice.ToString("F" + _digits, CultureInfo.InvariantCulture);
        else if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var r))
        {
            // Example: a buy opened at 1.10000 with R = 100 points; "tp:2" gives 1.10200 and
            // "sl:1" gives 1.09900, and a sell mirrors both.
            var direction = tp ? (_isBuy ? 1 : -1) : (_isBuy ? -1 : 1);
            var price = Math.Round(_openPrice + direction * r * _riskPts * PointSize, _digits);
            text = price.ToString("F" + _digits, CultureInfo.InvariantCulture);
        }
        else return;
        if (tp) TakeProfit = text;
        else StopLoss = text;
    }

    [RelayCommand]
    private void NudgeSlUp() => Nudge(isTp: false, +1);

    [RelayCommand]
    private void NudgeSlDown() => Nudge(isTp: false, -1);

    [RelayCommand]
    private void NudgeTpUp() => Nudge(isTp: true, +1);

    [RelayCommand]
    private void NudgeTpDown() => Nudge(isTp: true, -1);

    private void Nudge(bool isTp, int dir)
    {
        var cur = Parse(isTp ? TakeProfit : StopLoss);
        // Moves one point per step; rounding to _digits keeps floating-point drift out of the
        // text. Blank text parses as 0, so the first step lands one point from zero.
        var next = Math.Round(cur + dir * PointSize, _digits);
        var text = next.ToString("F" + _digits, CultureInfo.InvariantCulture);
        if (isTp) TakeProfit = text;
        else StopLoss = text;
    }

    [RelayCommand]
    private Task Cancel() => Shell.Current.GoToAsync("..");

    [RelayCommand]
    private async Task Save()
    {
        if (_order == null) return;

        // Setting IsBusy also refreshes IsNotBusy through its change hook.
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // The trigger price is only sent for pending orders; open positions send 0.
            await _api.ModifyOrderAsync(Ticket, new ModifyOrderRequest
            {
                StopLoss = Parse(StopLoss),
                TakeProfit = Parse(TakeProfit),
                Price = IsPending ? Parse(TriggerPrice) : 0
            });
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            // On failure the page stays open so the user can correct the levels and retry.
            ErrorMessage = ex.Message;
            await _alerts.ReportAsync("Order not modified", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// These hooks keep the readouts and derived flags in step with every property write.
    /// </summary>
    partial void OnStopLossChanged(string value) => Recompute();
    partial void OnTakeProfitChanged(string value) => Recompute();
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsNotBusy));

    [ObservableProperty] private int _ticket;
    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private string _orderType = "";
    [ObservableProperty] private string _lotsStr = "0.00";
    [ObservableProperty] private string _openPriceStr = "—";
    [ObservableProperty] private string _currentPriceStr = "—";
    [ObservableProperty] private string _profitStr = "0.00";
    [ObservableProperty] private string _stopLoss = "0";
    [ObservableProperty] private string _takeProfit = "0";
    [ObservableProperty] private string _triggerPrice = "0";
    [ObservableProperty] private bool _isPending;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _stopDistanceStr = "—";
    [ObservableProperty] private string _profitDistanceStr = "—";
    [ObservableProperty] private string _riskRewardStr = "—";
}
