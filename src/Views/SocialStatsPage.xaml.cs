/*
 * Shell passes the login from the query, and an appearance with a positive login starts a load
 * that is not awaited, but only while the view model's Loaded is false, so returning to the page
 * does not reload.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>A trader's statistics (<c>socialstats?login=</c>).</summary>
[QueryProperty(nameof(LoginParam), "login")]
public partial class SocialStatsPage : ContentPage
{
    private readonly SocialStatsViewModel _vm;
    private long _login;

    public SocialStatsPage(SocialStatsViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    public string LoginParam { set => long.TryParse(value, out _login); }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_login > 0 && !_vm.Loaded) _ = _vm.LoadAsync(_login);
    }
}
