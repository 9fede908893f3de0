using System;
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>Social tab — feed (all / mine), trader strip, open all traders, messages.</summary>
public partial class SocialTab : ContentPage
{
    private bool _loadedOnce;
    private bool _offlineAlerting;

    public SocialTab()
    {
        InitializeComponent();
        BindableLayout.SetItemTemplate(StripList, new DataTemplate(() => new StripTraderTemplate().LoadDataTemplate()));
        Title = Loc.T("nav.social");
        Shell.SetNavBarIsVisible(this, false);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        BindingContext ??= Di.GetRequiredService<SocialViewModel>();
        var vm = (SocialViewModel)BindingContext;
        vm.SocialTabActive = true;
        // The handler is added on every appear and removed on disappear, so it is attached only
        // once while the tab is visible.
        Backend.PropertyChanged += SocialBackendChanged;
        // The feed is reset-loaded only on the first appearance. Later visits keep the items that
        // are already loaded.
        if (!_loadedOnce)
        {
            _loadedOnce = true;
            _ = vm.LoadSocialAsync(reset: true);
        }
        _ = vm.ReportSocialUnavailableAsync(Loc.T("social.unavailable.appear"));
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Backend.PropertyChanged -= SocialBackendChanged;
        if (BindingContext is SocialViewModel vm)
            vm.SocialTabActive = false; // tear down countdown watchers + challenge timers
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        if (BindingContext is SocialViewModel vm)
            vm.SocialCardWidth = vm.SocialColumnCount >= 2
                ? (width - Microsoft.Maui.Font.Default.Size * 0 - 52 - 10) / 2   // 10dp column spacing
                : width - 32;
    }

    private static IServiceProvider Di => Application.Current!.Handler!.MauiContext!.Services;
    /// <summary>The connection state the tab watches (the dashboard's live link).</summary>
    private static DashboardViewModel Backend => Di.GetRequiredService<DashboardViewModel>();

    private void OnComposeTapped(object sender, EventArgs e) => Shell.Current.GoToAsync("socialcompose");

    private async void SocialBackendChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DashboardViewModel.IsConnected)) return;
        // Only the transition to offline matters.
        if (Backend.IsConnected || _offlineAlerting) return;
        if (BindingContext is not SocialViewModel vm) return;

        // This flag blocks re-entry while the report runs. It stays set if the report returns
        // true, so later offline transitions stay silent.
        _offlineAlerting = true;
        // The 400 ms wait lets the offline redirect toast appear before this report, so the two
        // don't overlap.
        await Task.Delay(400); // let the offline redirect toast land first
        if (await vm.ReportSocialUnavailableAsync(Loc.T("social.unavailable")))
            return; // still the same content — nothing was shown or reloaded
        _offlineAlerting = false;
    }
}
