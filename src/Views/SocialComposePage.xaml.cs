using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Controls;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(SymbolParam), "symbol")]
[QueryProperty(nameof(TfParam), "tf")]
public partial class SocialComposePage : ContentPage
{
    public SocialComposePage()
    {
        // Builds the XAML-defined controls; named elements stay null until this runs.
        InitializeComponent();
    }

}
