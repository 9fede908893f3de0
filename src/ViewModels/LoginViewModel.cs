using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Sign-in: MT login + password (+ the TOTP code on a 2FA account), or e-mail + password, or the
/// biometric prompt over the stored session. The page opens the dashboard through
/// <see cref="LoginSucceeded"/>.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly BiometricService _biometric;
    private readonly NotificationInbox _inbox;
    private readonly TradeAlerts _tradeAlerts;
    private readonly NotificationService _notifications;

    /// <summary>Set by LoginPage: prepares the dashboard and opens the saved tab.</summary>
    public Func<LoginResponse, Task>? LoginSucceeded { get; set; }

    [ObservableProperty] private bool _useEmail;
    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _server = "";
    [ObservableProperty] private string _totpCode = "";
    [ObservableProperty] private bool _isPasswordHidden = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isBiometricAvailable;
    [ObservableProperty] private bool _enableBiometric;
    [ObservableProperty] private string _errorMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public string PasswordToggleText => Loc.T(IsPasswordHidden ? "auth.showPassword" : "auth.hidePassword");

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnIsPasswordHiddenChanged(bool value) => OnPropertyChanged(nameof(PasswordToggleText));

    public LoginViewModel(ApiService api, BiometricService biometric, NotificationInbox inbox, TradeAlerts tradeAlerts, NotificationService notifications)
    {
        _notifications = notifications;
        _api = api;
        _biometric = biometric;
        _inbox = inbox;
        _tradeAlerts = tradeAlerts;
    }

    /// <summary>Shows the biometric button only when a sensor exists and the user opted in.</summary>
    [RelayCommand]
    private async Task CheckBiometric()
        => IsBiometricAvailable = await _biometric.IsAvailableAsync() && await _biometric.IsEnabledAsync();

    [RelayCommand]
    private void TogglePassword() => IsPasswordHidden = !IsPasswordHidden;

    [RelayCommand]
    private void ToggleEmail() => UseEmail = !UseEmail;

    [RelayCommand]
    private async Task SignIn()
    {
        if (IsBusy) return;
        ErrorMessage = "";
        long login = 0;
        if (string.IsNullOrWhiteSpace(Password)
            || (UseEmail ? string.IsNullOrWhiteSpace(Email) : !long.TryParse(Login.Trim(), out login)))
        {
            ErrorMessage = Loc.T(UseEmail ? "login.needEmail" : "login.needLogin");
            return;
        }
        IsBusy = true;
        try
        {
            var result = UseEmail
                ? await _api.LoginWithEmailAsync(Email.Trim(), Password)
                : await _api.LoginAsync(login, Password, Server.Trim(),
                    string.IsNullOrWhiteSpace(TotpCode) ? null : TotpCode.Trim());
            Password = "";
            TotpCode = "";
            if (EnableBiometric) await _biometric.EnableAsync();
            await SucceedAsync(result);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>The prompt unlocks the session kept from the last password sign-in.</summary>
    [RelayCommand]
    private async Task BiometricSignIn()
    {
        ErrorMessage = "";
        if (!await _biometric.IsEnabledAsync() || !await _biometric.AuthenticateAsync()) return;
        if (!await RestoreSessionAsync()) ErrorMessage = Loc.T("login.biometricFailed");
    }

    /// <summary>The session kept from the last sign-in: at start, and behind the biometric prompt.</summary>
    public async Task<bool> RestoreSessionAsync()
    {
        await _api.RestoreTokensAsync();
        var accounts = _api.HasToken ? await _api.GetAccountsAsync() : null;
        var account = accounts?.Accounts.FirstOrDefault(a => a.Login == accounts.Current) ?? accounts?.Accounts.FirstOrDefault();
        // A kept session the server no longer honours is dropped, as signing out does.
        if (account == null)
        {
            if (_api.HasToken) { await _api.LogoutAsync(); await Shell.Current.GoToAsync("//login"); }
            return false;
        }
        await SucceedAsync(new LoginResponse { AccessToken = _api.AccessToken ?? "", RefreshToken = _api.RefreshToken, Account = account });
        return true;
    }

    [RelayCommand]
    private Task OpenRegister() => Shell.Current.GoToAsync("register");

    private async Task SucceedAsync(LoginResponse result)
    {
        // The inbox and the trade-error sink listen for the whole session.
        _inbox.Start();
        _tradeAlerts.Start();
        if (await _notifications.RequestPermissionAsync()) await _notifications.RegisterWithServerAsync(_api);
        if (LoginSucceeded != null) await LoginSucceeded(result);
        ScreenshotTour.StartAfterLogin();
    }
}
