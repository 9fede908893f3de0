/*
 * Drives the notifications and alerts screen. Notifications is a live view of the inbox's own
 * collection, and the alert list is rebuilt from the server on each Load. Add validates the form,
 * creates the alert and then reloads the list. Delete removes a row only after the server call
 * succeeds. Failures land in ErrorMessage, and HasError follows it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Notifications &amp; Alerts: the bell inbox (<see cref="NotificationInbox"/>) and the price
/// alerts kept on the server (create, list, delete).
/// </summary>
public partial class AlertsViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly NotificationInbox _inbox;

    public ObservableCollection<PriceAlertRow> Items { get; } = new();
    public ObservableCollection<InboxItem> Notifications => _inbox.Items;
    /// <summary>Order matches DirectionIndex: 0 is above, 1 is below.</summary>
    public IList<string> Directions { get; } = new[] { Loc.T("alerts.above"), Loc.T("alerts.below") };

    /// <summary>
    /// Only "notifications" and "alerts" are used. OnTabChanged re-raises both tab flags, because
    /// they are computed from this string.
    /// </summary>
    [ObservableProperty] private string _tab = "notifications"; // notifications | alerts
    [ObservableProperty] private string _newSymbol = "";
    [ObservableProperty] private int _directionIndex;
    [ObservableProperty] private string _newPrice = "";
    [ObservableProperty] private string _newNote = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";

    public bool IsNotifTab => Tab == "notifications";
    public bool IsAlertsTab => Tab == "alerts";
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    partial void OnTabChanged(string value) { OnPropertyChanged(nameof(IsNotifTab)); OnPropertyChanged(nameof(IsAlertsTab)); }
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    public AlertsViewModel(ApiService api, NotificationInbox inbox)
    {
        _api = api;
        _inbox = inbox;
    }

    /// <summary>Showing the inbox reads it, which clears the unread badge.</summary>
    [RelayCommand]
    private void ShowNotifications()
    {
        Tab = "notifications";
        _inbox.MarkAllRead();
    }

    [RelayCommand]
    private void ShowAlerts() => Tab = "alerts";

    [RelayCommand]
    private async Task Load()
    {
        // Opening the screen on the inbox tab counts as reading it, which clears the unread badge.
        if (IsNotifTab) _inbox.MarkAllRead();
        IsLoading = true;
        try
        {
            var alerts = await _api.GetAlertsAsync();
            // The collection is bound to the UI, and the code after the await may not run on the
            // main thread, so it is rebuilt there.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Items.Clear();
                foreach (var a in alerts) Items.Add(new PriceAlertRow(a));
            });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task Add()
    {
        ErrorMessage = "";
        // The symbol is trimmed and upper-cased: " eurusd " becomes "EURUSD". A blank symbol stops
        // here.
        var symbol = NewSymbol.Trim().ToUpperInvariant();
        if (symbol.Length == 0) { ErrorMessage = Loc.T("alerts.needSymbol"); return; }
        // The price is parsed with the invariant culture, so the decimal mark is a dot: "1.0850"
        // gives 1.085. Text that does not parse, and zero or negative values, are rejected.
        if (!double.TryParse(NewPrice, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price <= 0)
        {
            ErrorMessage = Loc.T("alerts.needPrice");
            return;
        }
        try
        {
            await _api.CreateAlertAsync(new PriceAlertCreate
            {
                Symbol = symbol,
                Direction = DirectionIndex == 1 ? "Below" : "Above",
                Price = price,
                Note = string.IsNullOrWhiteSpace(NewNote) ? Loc.T("alerts.defaultNote") : NewNote.Trim(),
            });
            // Only price and note are cleared, so the symbol and direction stay set for a
            // follow-up alert.
            NewPrice = "";
            NewNote = "";
            // Reloads from the server so the new alert appears with its server-assigned Id.
            await Load();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task Delete(PriceAlertRow? row)
    {
        if (row == null) return;
        ErrorMessage = "";
        try
        {
            await _api.DeleteAlertAsync(row.Id);
            // The row is removed only after the server delete returns. If the delete throws, the
            // row stays and the error is shown.
            MainThread.BeginInvokeOnMainThread(() => Items.Remove(row));
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }
}

/// <summary>One price alert as the list shows it.</summary>
public sealed class PriceAlertRow(PriceAlertDto alert)
{
    public int Id => alert.Id;
    public string Symbol => alert.Symbol;
    /// <summary>
    /// "0.#####" drops trailing zeros and keeps at most five decimals. For example, Below at
    /// 1.08500 reads as the localized "below" text followed by "1.085".
    /// </summary>
    public string Line => $"{Loc.T(alert.Direction == "Below" ? "alerts.below" : "alerts.above")} {alert.Price.ToString("0.#####", CultureInfo.InvariantCulture)}";
    public string Note => alert.Note ?? "";
    public string StatusText => Loc.T(alert.Triggered ? "alerts.triggered" : "alerts.active");
    public bool Triggered => alert.Triggered;
}
