using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

/// <summary>
/// The full-screen notice HubLicenseService puts over the app while a licensed hub does not
/// serve (suspended, or expired and every other non-serving state). It cannot be dismissed by
/// the user: the service removes it once the hub serves again or the user signs out.
/// </summary>
public sealed class HubLicenseNoticePage : ContentPage
{
    private readonly Label _title = new() { FontSize = 22, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
    private readonly Label _message = new() { FontSize = 15, HorizontalTextAlignment = TextAlignment.Center };

    public HubLicenseNoticePage(HubLicenseService license)
    {
        Content = new VerticalStackLayout
        {
            Padding = 32,
            Spacing = 16,
            VerticalOptions = LayoutOptions.Center,
            Children = { _title, _message },
        };
        Apply(license);
    }

    public void Apply(HubLicenseService license)
    {
        var kind = license.Suspended ? "suspended" : "expired";
        _title.Text = Loc.T($"hubLic.{kind}Title");
        _message.Text = Loc.T($"hubLic.{kind}Msg");
    }

    // The back button does not take the notice away.
    protected override bool OnBackButtonPressed() => true;
}
