using System.Collections.ObjectModel;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Resources;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Central bell inbox: collects local events (fills, closes, trade errors, price alerts, copier notices).
/// </summary>
public class NotificationInbox
{
    private readonly SignalRService _signalR;
    private readonly ApiService _api;
    private readonly NotificationService _notif;
    private bool _started;
    // Poll cursor: unix-ms of the newest event we've already shown, so nothing repeats across polls.
    private long _copySinceMs;

    public ObservableCollection<InboxItem> Items { get; } = new();
    public event Action? Changed;

    public int UnreadCount => Items.Count(i => !i.IsRead);

    /// <summary>Mark every entry read and tell the UI to drop the badge immediately.</summary>
    public void MarkAllRead()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            bool changed = false;
            foreach (var i in Items)
                if (!i.IsRead) { i.IsRead = true; changed = true; }
            if (changed) Changed?.Invoke();
        });
    }

    public NotificationInbox(SignalRService signalR, ApiService api, NotificationService notif)
    {
        _signalR = signalR;
        _api = api;
        _notif = notif;
    }

    public void Start()
    {
        // Detaching before attaching keeps Start safe to call repeatedly, because each handler
        // stays subscribed exactly once.
        _signalR.OrderOpened -= OnOrderOpened;
        _signalR.OrderOpened += OnOrderOpened;
        _signalR.OrderClosed -= OnOrderClosed;
        _signalR.OrderClosed += OnOrderClosed;
        _signalR.TradeError -= OnTradeError;
        _signalR.TradeError += OnTradeError;
        _signalR.PriceAlertFired -= OnPriceAlert;
        _signalR.PriceAlertFired += OnPriceAlert;
        // The poll loop must start only once, or each extra loop would add every copier event
        // again.
        if (!_started)
        {
            _started = true;
            // The cursor starts at now, so copier events from before the app started are never
            // shown.
            _copySinceMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _ = PollCopyAlertsLoopAsync();
        }
    }

    private void OnOrderOpened(Order o) =>
        Add("order_fill", Loc.T("alerts.msg.orderOpened", ("ticket", o.Ticket.ToString()), ("type", o.Type), ("lots", o.Lots.ToString()), ("symbol", o.Symbol), ("price", o.OpenPrice.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture))));

    private void OnOrderClosed(Order o)
    {
        // A profit of exactly zero counts as a gain and gets a "+".
        string pnl = o.Profit >= 0 ? $"+{o.Profit:F2}" : o.Profit.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        string why = string.IsNullOrWhiteSpace(o.Comment) ? Loc.T("alerts.msg.manual") : o.Comment!;
        Add("order_close", Loc.T("alerts.msg.orderClosed", ("ticket", o.Ticket.ToString()), ("symbol", o.Symbol), ("pnl", pnl), ("why", why)));
    }

    private void OnTradeError(string message) => Add("trade_error", message);

    // A watched symbol has crossed its level while the app is open. Non-modal by design: the entry goes
    // into the inbox and, if enabled, a local notification is shown.
    private void OnPriceAlert(PriceAlertFired a)
    {
        // Any direction other than "Above" shows the down arrow.
        string arrow = a.Direction == "Above" ? "⬆" : "⬇";
        string note = string.IsNullOrWhiteSpace(a.Note) ? "" : " — " + a.Note;
        string msg = Loc.T("alerts.msg.crossed", ("symbol", a.Symbol), ("price", a.TriggerPrice.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)));
        string line = $"{arrow} {msg}{note}";
        Add("price_alert", line);
        if (TradingPrefs.NotifyAlerts)
            _ = _notif.ShowLocalAsync(Loc.T("alerts.kind.price_alert"), line);
    }

    /// <summary>
    /// Followers only: surface copier events ("trade refused: …") and master-disconnect notices straight
    /// in the Alerts inbox.
    /// </summary>
    private async Task PollCopyAlertsLoopAsync()
    {
        while (true)
        {
            try
            {
                var items = await _api.GetCopyAlertsAsync(_copySinceMs);
                foreach (var a in items)
                {
                    // The cursor only moves forward, so the next poll asks only for newer events
                    // even if the server returns them out of order.
                    _copySinceMs = Math.Max(_copySinceMs, a.TimeMs);
                    // Any kind not listed here is shown as a refusal.
                    string kind = a.Kind == "follower_halted" ? "copy_halted"
                        : a.Kind == "fee_failed" ? "copy_fee_failed"
                        : "copy_refused";
                    string master = a.Master > 0 ? " " + Loc.T("alerts.msg.masterRef", ("n", a.Master.ToString())) : "";
                    Add(kind, a.Reason + master);
                }
            }
            catch { /* transient — next cycle reconciles */ }
            // The delay also runs after a failed poll, so errors retry every 20 seconds instead of
            // spinning; the loop never exits.
            await Task.Delay(TimeSpan.FromSeconds(20));
        }
    }

    private void Add(string kind, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // Items backs the UI, so every change happens on the main thread, in order with
        // MarkAllRead.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Newest entries go first; once the list passes 50, the oldest are removed from the
            // end.
            Items.Insert(0, new InboxItem { Kind = kind, Message = message, Time = DateTime.Now });
            while (Items.Count > 50) Items.RemoveAt(Items.Count - 1);
            Changed?.Invoke();
        });
    }
}
