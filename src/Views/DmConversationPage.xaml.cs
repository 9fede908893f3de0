using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>A DM conversation (<c>dmconversation?login=&amp;name=&amp;verified=0|1</c>).</summary>
[QueryProperty(nameof(LoginParam), "login")]
[QueryProperty(nameof(NameParam), "name")]
[QueryProperty(nameof(VerifiedParam), "verified")]
public partial class DmConversationPage : ContentPage
{
    private readonly DmConversationViewModel _vm;
    private long _login;
    private string? _name;
    private bool _verified;

    public DmConversationPage(DmConversationViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// A failed parse sets _login to 0, which OnAppearing treats as nothing to load.
    /// </summary>
    public string LoginParam { set => long.TryParse(value, out _login); }
    public string NameParam { set => _name = value; }
    /// <summary>
    /// Only the exact string "1" counts as verified.
    /// </summary>
    public string VerifiedParam { set => _verified = value == "1"; }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Not awaited, and it runs again each time the page reappears.
        if (_login > 0) _ = _vm.LoadAsync(_login, _name, _verified);
    }
}
