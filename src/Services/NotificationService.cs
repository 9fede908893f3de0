using Plugin.LocalNotification;
using System.Net.Http.Json;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Shows device-local notifications and registers the device token with the server.
/// </summary>
public class NotificationService
{
    public string? DeviceToken { get; private set; }

    public async Task<bool> RequestPermissionAsync()
    {
        // The screenshot tour shouldn't pop the permission sheet over a steady seeded frame.
        if (ScreenshotTour.Enabled) return false;
        // Skips the system prompt when permission was already granted.
        if (await LocalNotificationCenter.Current.AreNotificationsEnabled()) return true;
        return await LocalNotificationCenter.Current.RequestNotificationPermission();
    }

    public async Task ShowLocalAsync(string title, string body, int id = 0)
    {
        var req = new NotificationRequest
        {
            NotificationId = id == 0 ? Random.Shared.Next(1, int.MaxValue) : id,
            Title = title,
            Description = body,
            BadgeNumber = 1,
        };
        await LocalNotificationCenter.Current.Show(req);
    }

    public void SetDeviceToken(string token) => DeviceToken = token;

    public async Task RegisterWithServerAsync(ApiService api)
    {
        // Sends nothing until a device token is set and the user has an access token.
        if (string.IsNullOrEmpty(DeviceToken) || api.AccessToken is null) return;

        using var http = new HttpClient { BaseAddress = new Uri(api.BaseUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", api.AccessToken);
        try
        {
            // Any exception is swallowed and the response status is not checked, so a failed
            // registration leaves no trace for the caller.
            await http.PostAsJsonAsync("/api/devices/register", new
            {
                deviceToken = DeviceToken,
                platform = DeviceInfo.Platform.ToString().ToLowerInvariant(),
                model = DeviceInfo.Model,
                osVersion = DeviceInfo.VersionString,
            });
        }
        catch { }
    }
}

/// <summary>
/// One Inbox row.
/// </summary>
public sealed class InboxItem
{
    public string Kind { get; init; } = "info";
    public string Message { get; init; } = "";
    public bool IsRead { get; set; }
    public DateTime Time { get; init; } = DateTime.Now;

    /// <summary>Translated label for the notification kind, e.g. "trade_error" →
    /// "Trade error". Unknown kinds degrade gracefully: the kind (underscores swapped for
    /// spaces) is shown instead of a raw "alerts.kind.…" string.</summary>
    public string KindLabel
    {
        get
        {
            var v = Loc.T("alerts.kind." + Kind);
            // A result that still starts with the key prefix means no translation exists, so the
            // kind is shown instead, e.g. "copy_halted" becomes "copy halted".
            return v.StartsWith("alerts.kind.", StringComparison.Ordinal) ? Kind.Replace('_', ' ') : v;
        }
    }

    /// <summary>
    /// Invariant 24-hour format of the stored time, e.g. 14:05.
    /// </summary>
    public string TimeStr => Time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public bool IsUp => Kind is "order_fill" or "deposit";
    /// <summary>
    /// IsUp and IsDown never overlap, and a kind in neither list is neither up nor down.
    /// </summary>
    public bool IsDown => Kind is "order_close" or "trade_error" or "margin_call" or "copy_halted" or "copy_fee_failed";
}
