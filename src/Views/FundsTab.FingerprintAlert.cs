using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

public partial class FundsTab : ContentPage
{
    private void OnShowFingerprintAlert(object? sender, BiometricService.BiometricResult e)
    {
        // The handler may be raised off the UI thread, so the alert is marshalled to the main
        // thread before display.
        MainThread.BeginInvokeOnMainThread(async () =>
            await DisplayAlert(
                "Authentication Failed", e.ErrorMessage, "OK"));
    }
}
