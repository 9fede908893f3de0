namespace DorlaZo.Mobile.Views;

/// <summary>A post's image full screen (<c>socialimage?url=</c>); a tap goes back.</summary>
[QueryProperty(nameof(Url), "url")]
public partial class SocialImagePage : ContentPage
{
    public SocialImagePage() => InitializeComponent();

    public string Url
    {
        get => _url;
        set { _url = value; Photo.Source = ImageSource.FromUri(new Uri(value)); }
    }
    private string _url = "";

    private void OnCloseTapped(object? sender, EventArgs e) => Shell.Current.GoToAsync("..");
}
