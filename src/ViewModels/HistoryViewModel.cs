/*
 * Loads the closed history for the From–To range and fills two newest-first lists: realised
 * trades, picked out by ReportMath.SplitHistory, and Balance or Credit operations. IsLoading is
 * set around each load, and IsEmpty is only re-raised when IsLoading changes, so it reads the
 * lists after both are filled.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The closed history of a period, split by ReportMath into realised trades (Deals) and
/// deposits/withdrawals (BalanceOps), newest first.
/// </summary>
public partial class HistoryViewModel : ObservableObject
{
    private readonly ApiService _api;

    public HistoryViewModel(ApiService api) => _api = api;

    public ObservableCollection<Order> Deals { get; } = new();
    public ObservableCollection<BalanceOpRow> BalanceOps { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsEmpty))] private bool _isLoading;
    [ObservableProperty] private DateTime _from = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _to = DateTime.Today;

    public bool IsEmpty => !IsLoading && Deals.Count == 0 && BalanceOps.Count == 0;

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // The whole last day is included; the server gets UTC.
            var orders = await _api.GetHistoryAsync(From.ToUniversalTime(), To.AddDays(1).ToUniversalTime());
            var split = ReportMath.SplitHistory(orders);
            // Deals are matched back by ticket, so the list holds the API's own Order objects
            // sorted by close time, not the order SplitHistory returns them in.
            var dealTickets = split.Deals.Select(d => d.Ticket).ToHashSet();
            Deals.Clear();
            foreach (var o in orders.Where(o => dealTickets.Contains(o.Ticket)).OrderByDescending(o => o.CloseTime)) Deals.Add(o);
            BalanceOps.Clear();
            // An operation with neither a close time nor an open time is left out because there is
            // no time to sort it by.
            foreach (var o in orders.Where(o => o.Type is "Balance" or "Credit" && (o.CloseTime ?? o.OpenTime) != null)
                                    .OrderByDescending(o => o.CloseTime ?? o.OpenTime))
                BalanceOps.Add(new BalanceOpRow(o));
        }
        finally { IsLoading = false; }
    }
}
