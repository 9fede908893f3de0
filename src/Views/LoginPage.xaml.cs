/*
 * Login screen code-behind that binds the injected view model, gives it a callback for successful
 * logins, and on each appearance runs the biometric check and starts session restore without
 * waiting for it. A login-result handler loads the dashboard view model with the returned account,
 * then routes the shell to the tab saved for that account, defaulting to markets.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class LoginPage : ContentPage
{
    private readonly LoginViewModel _vm;

    public LoginPage(LoginViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        vm.LoginSucceeded = NavigateToDashboardAsync;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.CheckBiometricCommand.Execute(null);
        // The task is discarded, so the page shows before restore finishes.
        _ = _vm.RestoreSessionAsync();
    }

    private async Task OnLoginSuccess(Models.LoginResponse result)
    {
        // Pre-warm the dashboard so its data is already on the ViewModel
        // by the time Dashboard slides in underneath the page transition.
        var dashVm = Handler?.MauiContext?.Services.GetService<DashboardViewModel>();
        try
        {
            if (dashVm != null && result.Account != null)
                await dashVm.InitializeAsync(result.Account);
        }
        catch { }

        // Honor the tab the user was on.
        try
        {
            // A missing view model or account gives 0, which skips the preference lookup and uses
            // markets.
            var accountLogin = dashVm?.Account?.Login ?? 0;
            var activeTab = accountLogin > 0
                ? Preferences.Default.Get(
                    AppShell.ActiveTabKey(accountLogin), "markets")
                : "markets";
            activeTab = AppShell.SanitizeTabRoute(activeTab);
            await Shell.Current.GoToAsync($"//dashboard/{activeTab}");
        }
        catch (Exception ex)
        {
            // Navigation failures are shown through the view model's error message and are not
            // rethrown.
            _vm.ErrorMessage = $"Could not open the terminal: {ex.Message}";
        }
    }
}
