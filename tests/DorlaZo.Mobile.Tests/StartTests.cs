/*
 * Tests the app's start-up path: a cold start without a session shows the login page, and signing
 * in lands on the markets tab under the licence notice. Restarting with a stored session skips the
 * login, and a session the server has revoked is discarded on the next start. PhonePlatform.Stop
 * and app.StartAsync simulate each restart.
 */
using System.Net.Http.Json;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using DorlaZo.StandIn.Platform;

namespace DorlaZo.Mobile.Tests;

/// <summary>
/// Shares the "app" collection with the social tests, so they run one after another against the
/// same app.
/// </summary>
[Collection("app")]
public class StartTests(TheApp app)
{
    [Fact]
    public async Task Starts_on_login_then_signs_in_to_markets_under_the_licence_notice_and_a_restart_skips_the_login_unless_the_server_dropped_the_session()
    {
        // Logs out before restarting so the start begins with no stored session.
        await app.Get<ApiService>().LogoutAsync();
        await PhonePlatform.Stop();
        await app.StartAsync();
        TheApp.Page<LoginPage>();

        await app.SignedIn();

        Assert.StartsWith("//dashboard/markets", Shell.Current.CurrentState.Location.OriginalString);
        TheApp.Page<QuotesTab>();
        await TheApp.Until(() => PhonePlatform.CurrentPage is HubLicenseNoticePage);
        // Signing in does not grant the copy-trading licence.
        Assert.False(app.Get<HubLicenseService>().Has("copy-trading"));

        await PhonePlatform.Stop();
        await app.StartAsync();
        await TheApp.Until(() => Shell.Current.CurrentState.Location.OriginalString.StartsWith("//dashboard/markets"));
        Assert.Equal(TheApp.Login, app.Get<DashboardViewModel>().Account?.Login);

        // A kept session the server revoked is dropped: the login form shows, uncovered.
        using (var http = new HttpClient())
            await http.PostAsJsonAsync(app.Backend.BaseUrl + "/api/auth/logout", new { refreshToken = app.Get<ApiService>().RefreshToken });
        // The revoked refresh token is still stored, so this start has to learn from the server
        // that the session is gone.
        await PhonePlatform.Stop();
        await app.StartAsync();
        // The stored refresh token is cleared during start-up; .Result is acceptable inside the
        // poll since the call only reads storage.
        await TheApp.Until(() => SecureStorage.Default.GetAsync("refresh_token").Result == null);
        await TheApp.Idle();
        Assert.False(app.Get<ApiService>().HasToken);
        Assert.IsType<LoginPage>(PhonePlatform.CurrentPage);
    }
}
