/*
 * Runs after login: initializes the dashboard view model with the returned account, then opens
 * that account's last saved dashboard tab.
 */
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class LoginPage : ContentPage
{
    private async Task NavigateToDashboardAsync(LoginResponse result)
    {
        // This is null when the page has no handler yet, and then initialization is skipped.
        var dashboardVm = this.Handler?.MauiContext?.Services.GetService<DashboardViewModel>();

        // Khởi tạo dashboard trước khi navigate.
        try
        {
            if (dashboardVm != null && result.Account != null)
            {
                await dashboardVm.InitializeAsync(result.Account);
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[LoginPage] Dashboard init warning: {ex.Message}"); }

        // Mở tab dùng lần cuối của tài khoản, mặc định là markets.
        try
        {
            // A login of 0 skips the preference lookup and goes to "markets".
            var login = dashboardVm?.Account?.Login ?? 0;
            var lastTab = login != 0
                ? Preferences.Default.Get<string>(AppShell.ActiveTabKey(login), "markets")
                : "markets";
            lastTab = AppShell.SanitizeTabRoute(lastTab);
            await Shell.Current.GoToAsync($"//dashboard/{lastTab}");
        }
        catch (Exception ex)
        {
            // Only navigation errors reach the user; initialization errors go only to debug
            // output.
            _vm.ErrorMessage = $"Could not open the terminal: {ex.Message}";
        }
    }
}
