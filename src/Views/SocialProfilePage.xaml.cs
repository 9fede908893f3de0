/*
 * Shell passes the trader's login in the query, and every appearance with a positive login starts
 * a profile load that is not awaited, so coming back to the page reloads it.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>A trader's social profile: header, follow / copy / message / stats, and their posts.</summary>
[QueryProperty(nameof(LoginParam), "login")]
public partial class SocialProfilePage : ContentPage
{
    private readonly SocialProfileViewModel _vm;
    private long _login;

    public SocialProfilePage(SocialProfileViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// A value that does not parse leaves 0, which skips the load.
    /// </summary>
    public string LoginParam { set => long.TryParse(value, out _login); }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_login > 0) _ = _vm.LoadAsync(_login);
    }
}
