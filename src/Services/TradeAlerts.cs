using DorlaZo.Mobile.Services;
namespace DorlaZo.Mobile.Services;

/// <summary>
/// Central sink for trade rejections pushed by the trading hub. The last
/// error is kept, raised as an event, and shown as a local notification
/// (when enabled) and an in-app alert.
/// </summary>
public class TradeAlerts
{
    private readonly SignalRService _signalR;
    private readonly NotificationService _notifications;

    public event Action<string>? Raised;
    public string LastError { get; private set; } = "";

    public TradeAlerts(SignalRService signalR, NotificationService notifications)
    {
        _signalR = signalR;
        _notifications = notifications;
    }

    public void Start()
    {
        // Removing before adding means calling Start twice still leaves a single handler.
        _signalR.TradeError -= OnTradeError;
        _signalR.TradeError += OnTradeError;
    }

    /// <summary>
    /// Fire-and-forget: ReportAsync catches its own notification and alert failures.
    /// </summary>
    private void OnTradeError(string message) => _ = ReportAsync("Trade rejected", message);

    public async Task ReportAsync(string title, string message)
    {
        // Whitespace-only messages are replaced as well as empty ones.
        if (string.IsNullOrWhiteSpace(message)) message = "The server rejected the request.";
        LastError = message;
        // Raised synchronously on the caller's thread, before the notification and the alert.
        Raised?.Invoke(message);

        try
        {
            if (TradingPrefs.NotifyTrades)
                await _notifications.ShowLocalAsync(title, message, 0);
        }
        catch { }

        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // With no window open, the alert is silently skipped.
                var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
                if (page is not null) await page.DisplayAlert(title, message, "OK");
            });
        }
        catch { }
    }
}
