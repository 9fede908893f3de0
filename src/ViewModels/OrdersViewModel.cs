/*
 * Shows a slice of the dashboard's open orders, either positions or pending, plus the closed
 * history, according to DashboardViewModel.OrdersTab. Orders is a filtered copy that is rebuilt
 * whenever OpenOrders or the tab changes. The actions open the close or modify pages by ticket,
 * delete a pending order over the hub, or close a position against an opposite one through the
 * REST API and then reload OpenOrders.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The orders tab: open positions or pending orders (from DashboardViewModel.OpenOrders, kept live by
/// the trading hub) or the closed history, and the actions on one order.
/// </summary>
public partial class OrdersViewModel : ObservableObject
{
    private readonly DashboardViewModel _dash;
    private readonly ApiService _api;
    private readonly SignalRService _signalR;

    public OrdersViewModel(DashboardViewModel dash, ApiService api, SignalRService signalR, HistoryViewModel history)
    {
        _dash = dash;
        _api = api;
        _signalR = signalR;
        History = history;
        // The copy is rebuilt on every add, remove or clear of OpenOrders, which includes each
        // item of a reload.
        _dash.OpenOrders.CollectionChanged += (_, _) => Refilter();
        _dash.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(DashboardViewModel.OrdersTab)) return;
            Refilter();
            OnPropertyChanged(nameof(IsPositions));
            OnPropertyChanged(nameof(IsPending));
            OnPropertyChanged(nameof(IsHistory));
            // History loads each time the history tab is chosen, and the task is not awaited.
            if (IsHistory) _ = History.LoadAsync();
        };
        Refilter();
    }

    public HistoryViewModel History { get; }
    public ObservableCollection<Order> Orders { get; } = new();

    public bool IsPositions => _dash.OrdersTab == "positions";
    public bool IsPending => _dash.OrdersTab == "pending";
    public bool IsHistory => _dash.OrdersTab == "history";
    public IRelayCommand<string> SetTabCommand => _dash.SetOrdersTabCommand;

    private void Refilter()
    {
        Orders.Clear();
        // Any tab other than pending, history included, fills the list with positions.
        foreach (var o in _dash.OpenOrders.Where(o => IsPending ? o.IsPending : o.IsPosition)) Orders.Add(o);
    }

    public async Task LoadOrdersAsync()
    {
        var orders = await _api.GetOpenOrdersAsync();
        // The shared list is replaced on the main thread, and each Clear and Add also reruns
        // Refilter through the CollectionChanged handler.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _dash.OpenOrders.Clear();
            foreach (var o in orders) _dash.OpenOrders.Add(o);
        });
    }

    [RelayCommand]
    private Task OpenClose(Order order) => Shell.Current.GoToAsync($"closeposition?ticket={order.Ticket}");

    [RelayCommand]
    private Task OpenModify(Order order) => Shell.Current.GoToAsync($"modifyorder?ticket={order.Ticket}");

    /// <summary>A tapped order: modify, close, close by an opposite position, or cancel a pending order.</summary>
    [RelayCommand]
    private async Task OpenOrderSheet(Order order)
    {
        var page = Shell.Current?.CurrentPage;
        if (page == null) return;
        var modify = Loc.T("orders.modify");
        var close = Loc.T("common.close");
        var closeBy = Loc.T("orders.closeBy");
        var cancelPending = Loc.T("orders.cancelPending");
        // These are positions on the same symbol in the opposite direction, and close-by is
        // offered only when at least one exists.
        var opposite = _dash.OpenOrders.Where(o => o.IsPosition && o.Symbol == order.Symbol && o.IsBuy != order.IsBuy).ToList();
        var actions = order.IsPending ? new[] { modify, cancelPending }
                    : opposite.Count > 0 ? new[] { modify, close, closeBy } : new[] { modify, close };
        // The choice is compared with the labels as text, so cancel or a dismissed sheet matches
        // nothing and does nothing.
        var choice = await page.DisplayActionSheet($"{order.Symbol} #{order.Ticket}", Loc.T("common.cancel"), null, actions);
        if (choice == modify) await OpenModify(order);
        else if (choice == close) await OpenClose(order);
        else if (choice == cancelPending) await _signalR.DeletePendingOrderAsync(order.Ticket);
        else if (choice == closeBy)
        {
            var pick = await page.DisplayActionSheet(closeBy, Loc.T("common.cancel"), null,
                opposite.Select(o => $"#{o.Ticket} {o.BadgeText} {o.Lots:0.00}").ToArray());
            // The pick is matched by its "#ticket " prefix, and the trailing space keeps #12 from
            // matching #123.
            var other = opposite.FirstOrDefault(o => pick?.StartsWith($"#{o.Ticket} ") == true);
            if (other == null) return;
            // A non-null result is the error text, and on success the open orders are reloaded
            // from the API.
            var error = await _api.CloseByAsync(order.Ticket, other.Ticket);
            if (error != null) await page.DisplayAlert(closeBy, error, "OK");
            else await LoadOrdersAsync();
        }
    }
}

public static class TaskExtensions
{
    /// <summary>Runs the task without awaiting it; a failure is dropped.</summary>
    public static async void SafeFireAndForget(this Task task)
    {
        try { await task; } catch { }
    }
}
