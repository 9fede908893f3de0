using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile;

public partial class App : Application
{
    // Re-verify biometric/PIN when resuming after this much background.
    private static readonly TimeSpan LockTimeout = TimeSpan.FromMinutes(5);

    // Languages that read right-to-left; the app flips to RTL automatically.
    private static readonly System.Collections.Generic.HashSet<string> RtlLanguages =
        new() { "ar", "fa", "ur" };

    private readonly ApiService _api;
    private readonly BiometricService _bio;
    private readonly HubLicenseService _hubLic;
    private bool _isLocked;
    private DateTime? _backgroundedAt;

    public App(ApiService api, BiometricService bio, HubLicenseService hubLic)
    {
        InitializeComponent();
        Loc.Init();                 // language / RTL / number digits
        ThemeService.Init();        // Day / Night / System, remembered

        // A call can start before there's internet and fail with
        // nothing awaiting the result — that's fine, it just retries. We
        // observe it so it never surfaces as an unhandled exception.
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();

        _api = api;
        _bio = bio;
        _hubLic = hubLic;
        // Must be set before ApplyFlowDirection, which does nothing while MainPage is null.
        MainPage = new AppShell();

        // Keep the remote-activation entitlement fresh in the background.
        _hubLic.Start();

        // Tabs read more naturally when content flows from the right in
        // RTL languages — flip it on launch and whenever the language changes.
        ApplyFlowDirection();
        Loc.Instance.PropertyChanged += (_, _) => ApplyFlowDirection();
    }

    private void ApplyFlowDirection()
    {
        if (MainPage == null) return;
        MainPage.FlowDirection = RtlLanguages.Contains(Loc.Code)
            ? Microsoft.Maui.FlowDirection.RightToLeft
            : Microsoft.Maui.FlowDirection.LeftToRight;
    }

    protected override void OnSleep()
    {
        base.OnSleep();
        _backgroundedAt = DateTime.UtcNow;
    }

    protected override async void OnResume()
    {
        base.OnResume();

        // Reconnect so cross-device events keep flowing after backgrounding
        if (_api.HasToken)
        {
            // Not awaited; a fault from this call is absorbed by the UnobservedTaskException
            // handler.
            Handler?.MauiContext?.Services?.GetService<SignalRService>()?.ConnectAsync();
        }

        _hubLic.Poke();                 // re-check activation on return

        // A resume with no recorded sleep has no background time to measure, so it never locks.
        if (_backgroundedAt is not { } bg) return;
        // Example: back after 4 minutes, no prompt; after 5 minutes or more, a prompt.
        if (DateTime.UtcNow - bg < LockTimeout) return;
        if (!_api.HasToken) return; // not logged in yet
        // The flag is set before the first await in RequestBiometricVerificationAsync, so a second
        // resume during an open prompt returns here instead of stacking another prompt.
        if (_isLocked) return;       // prompt already in flight

        await RequestBiometricVerificationAsync();
    }

    private async Task RequestBiometricVerificationAsync()
    {
        _isLocked = true;
        try
        {
            // Without biometrics the session stays open, and no logout happens.
            if (!await _bio.IsAvailableAsync())
                return; // no fingerprint/FaceID — skip silently

            var ok = await _bio.AuthenticateAsync("Verify your identity to continue");
            if (!ok)
            {
                // Failed verification: sign out and send to the login screen
                await _api.LogoutAsync();
                await Shell.Current.GoToAsync("//login");
            }
        }
        catch
        {
            // Biometric unavailable — keep the session open
        }
        finally
        {
            // Cleared even after an exception or a failed check, so the next resume past the
            // timeout can prompt again.
            _isLocked = false;
        }
    }
}
