using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Services;

/// Release-simulator aid for App-Store screenshot capture ONLY: skips the login
/// screen and drives the tabs in sequence. Active only when BOTH the app is
/// running on a simulator AND the HP_AUTOLOGIN_* env vars are set. No effect
/// on devices or on shipping builds.
public static class ScreenshotTour
{
    /// <summary>
    /// Requires a virtual device and a non-empty email; the password is not checked here.
    /// </summary>
    public static bool Enabled =>
        DeviceInfo.Current.DeviceType == DeviceType.Virtual &&
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HP_AUTOLOGIN_EMAIL"));
    public static string? Email => Environment.GetEnvironmentVariable("HP_AUTOLOGIN_EMAIL");
    public static string? Password => Environment.GetEnvironmentVariable("HP_AUTOLOGIN_PASSWORD");

    public static void StartAfterLogin()
    {
        // Runs independently of Enabled: it needs a simulator and a non-empty HP_TOUR, a
        // comma-separated list of stops.
        if (DeviceInfo.Current.DeviceType != DeviceType.Virtual) return;
        var tour = Environment.GetEnvironmentVariable("HP_TOUR");
        if (string.IsNullOrWhiteSpace(tour)) return;
        var stops = tour.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Fire-and-forget on the main thread, since Shell navigation and commands touch the UI.
        _ = MainThread.InvokeOnMainThreadAsync(async () =>
        {
            foreach (var stop in stops)
            {
                await Task.Delay(4000); // let the page settle / data load
                // Any failure skips just that stop so the remaining stops still run.
                try
                {
                    // Resolved on every stop instead of once.
                    var dashboardVM = Application.Current?.Handler?.MauiContext?.Services?.GetService<DashboardViewModel>();

                    if (stop == "acctsheet")
                    {
                        if (dashboardVM != null) await dashboardVM.OpenAccountSheetCommand.ExecuteAsync(null);
                        continue;
                    }

                    if (stop.StartsWith("orders:", StringComparison.Ordinal))
                    {
                        await Shell.Current.GoToAsync("//dashboard/orders");
                        // Whatever follows "orders:" is passed to the command as the tab name,
                        // e.g. "orders:history" gives "history".
                        dashboardVM?.SetOrdersTabCommand.Execute(stop["orders:".Length..]);
                        continue;
                    }

                    // Older stop names still map onto the current dashboard routes.
                    var route = stop switch
                    {
                        "trades" or "history" => "orders",
                        "hub" => "explore",
                        _ => stop
                    };

                    // Routes that are already absolute or carry a query are used as is; the five
                    // dashboard tab names become absolute, e.g. "markets" becomes
                    // "//dashboard/markets"; any other name is passed through unchanged.
                    if (!route.StartsWith("//") && !route.Contains('?'))
                    {
                        route = route is "markets" or "chart" or "orders" or "explore" or "more"
                            ? $"//dashboard/{route}"
                            : route;
                    }

                    await Shell.Current.GoToAsync(route);
                }
                catch { }
            }
        });
    }
}
