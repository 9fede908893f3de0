/*
 * Closes all or part of one open position picked from the dashboard's open orders. Load copies the
 * position into display strings, takes a starting close price from the dashboard quotes and
 * subscribes to the quote stream once. OnDisappearingAsync must run to unsubscribe again. Each
 * change to Volume recomputes the realised preview, the volume tally and the button label. Submit
 * sends the last price seen, along with the volume, and then leaves the page.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Close an open position in full or in part. The close price follows the live quote (a buy
/// closes at the bid, a sell at the ask); the realised P/L preview is the position's P/L in
/// proportion to the volume closed.
/// </summary>
public partial class ClosePositionViewModel : ObservableObject
{
    /// <summary>
    /// Smallest volume step. It is also the lowest volume Submit accepts and the floor for the
    /// nudge and percent commands.
    /// </summary>
    private const double LotStep = 0.01;

    private readonly SignalRService _signalR;
    private readonly DashboardViewModel _dashboard;
    private readonly TradeAlerts _alerts;

    private Order? _order;
    /// <summary>
    /// Last close price, set by Load or by a tick. Submit sends this value.
    /// </summary>
    private double _price;
    /// <summary>
    /// True while OnQuote is attached to QuoteReceived. Repeated Load calls therefore subscribe
    /// only once, and OnDisappearingAsync detaches only what was attached.
    /// </summary>
    private bool _listening;

    public ClosePositionViewModel(SignalRService signalR, DashboardViewModel dashboard, TradeAlerts alerts)
    {
        _signalR = signalR;
        _dashboard = dashboard;
        _alerts = alerts;
    }

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _orderType = "";
    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private string _lotsStr = "0.00";
    [ObservableProperty] private string _profitStr = "";
    [ObservableProperty] private string _entryPriceStr = "—";
    [ObservableProperty] private string _closePriceStr = "—";
    [ObservableProperty] private string _realisedStr = "";
    [ObservableProperty] private Color _realisedColor = Colors.Gray;
    [ObservableProperty] private string _closingVolumeStr = "";
    [ObservableProperty] private string _submitLabel = "";
    [ObservableProperty] private string _volume = "0.00";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool _isBusy;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsNotBusy => !IsBusy;
    public Color TypeColor => _order?.TypeColor ?? Colors.Gray;
    public Color ProfitColor => _order?.ProfitColor ?? Colors.Gray;

    private double Lots => _order?.Lots ?? 0;

    /// <summary>
    /// Text that doesn't parse reads as 0, which Submit then rejects as below one step.
    /// </summary>
    private static double Parse(string? s) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;

    private static string Lot(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The ticket as query text (Shell hands it over as a string).</summary>
    public void ApplyTicket(string ticket)
    {
        // A non-numeric ticket is ignored and no error is shown.
        if (int.TryParse(ticket, out var t)) Load(t);
    }

    public bool Load(int ticket)
    {
        // Only positions qualify; a pending order with the same ticket is not found.
        _order = _dashboard.OpenOrders.FirstOrDefault(o => o.Ticket == ticket && o.IsPosition);
        if (_order == null)
        {
            ErrorMessage = $"Position #{ticket} is no longer open";
            return false;
        }
        ErrorMessage = "";
        Title = $"{Loc.T("common.close")} #{ticket}";
        OrderType = _order.Type;
        Symbol = _order.Symbol;
        LotsStr = Lot(_order.Lots);
        ProfitStr = _order.ProfitStr;
        EntryPriceStr = _order.OpenPrice.ToString("F" + _order.Digits, CultureInfo.InvariantCulture);
        var quote = _dashboard.AllQuotes.FirstOrDefault(q => q.Symbol == _order.Symbol);
        // With no live quote the order's own close price is used; otherwise a buy closes at the
        // bid and a sell at the ask.
        SetPrice(quote == null ? _order.ClosePrice : _order.IsBuy ? quote.BidRaw : quote.AskRaw);
        OnPropertyChanged(nameof(TypeColor));
        OnPropertyChanged(nameof(ProfitColor));
        // The volume starts at the full position size. Assigning an unchanged string raises no
        // change, so Recompute is called explicitly on the next line.
        Volume = LotsStr;
        Recompute();
        if (!_listening) { _signalR.QuoteReceived += OnQuote; _listening = true; }
        return true;
    }

    private void OnQuote(Quote q)
    {
        if (_order == null || q.Symbol != _order.Symbol) return;
        // Ticks can arrive off the UI thread, so the bound price is set on the main thread.
        MainThread.BeginInvokeOnMainThread(() => SetPrice(_order.IsBuy ? q.Bid : q.Ask));
    }

    private void SetPrice(double price)
    {
        _price = price;
        // Zero or negative prices show a dash. Without an order, 5 decimals are used.
        ClosePriceStr = price > 0 ? price.ToString("F" + (_order?.Digits ?? 5), CultureInfo.InvariantCulture) : "—";
    }

    public Task OnDisappearingAsync()
    {
        if (_listening) { _signalR.QuoteReceived -= OnQuote; _listening = false; }
        return Task.CompletedTask;
    }

    partial void OnVolumeChanged(string value) => Recompute();

    private void Recompute()
    {
        var v = Parse(Volume);
        // The closing volume is capped at the position size. With a profit of 120.00 on 1.00 lots,
        // volume "0.25" gives 30.00 and "2.00" gives 120.00.
        var realised = Lots > 0 ? (_order?.Profit ?? 0) * Math.Min(v, Lots) / Lots : 0;
        RealisedStr = (realised >= 0 ? "+" : "") + realised.ToString("N2", CultureInfo.InvariantCulture);
        RealisedColor = realised >= 0 ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");
        ClosingVolumeStr = $"{Lot(v)} / {LotsStr}";
        SubmitLabel = $"{Loc.T("common.close")} {Loc.T("common.lotsCount", ("n", Lot(v)))}";
    }

    [RelayCommand]
    private void NudgeUp() => Volume = Lot(Math.Min(Lots, Math.Round(Parse(Volume) + LotStep, 2)));

    [RelayCommand]
    private void NudgeDown() => Volume = Lot(Math.Max(LotStep, Math.Round(Parse(Volume) - LotStep, 2)));

    /// <summary>"25", "50", "75" or "100" percent of the position, never below one step.</summary>
    [RelayCommand]
    private void SetPercent(string percent) =>
        Volume = Lot(Math.Max(LotStep, Math.Round(Lots * Parse(percent) / 100, 2)));

    [RelayCommand]
    private Task Cancel() => Shell.Current.GoToAsync("..");

    [RelayCommand]
    private async Task Submit()
    {
        if (_order == null) return;
        var v = Math.Round(Parse(Volume), 2);
        // Rejects 0, anything under one step and anything above the open volume, before any call
        // goes out.
        if (v < LotStep || v > Lots)
        {
            ErrorMessage = $"Volume must be between {Lot(LotStep)} and {LotsStr}";
            return;
        }
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // A partial close sends the volume; a full close sends none.
            await _signalR.CloseOrderAsync(_order.Ticket, _price, TradingPrefs.MaxDeviationPoints, v < Lots ? v : null);
            // Goes back to the previous page only when the close call didn't throw.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            // A failed close keeps the page open with the message shown, and also reports it
            // through the alerts service.
            ErrorMessage = ex.Message;
            await _alerts.ReportAsync("Position not closed", ex.Message);
        }
        finally { IsBusy = false; }
    }
}
