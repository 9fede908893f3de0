using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace DorlaZo.Mobile.Views
{
    [XamlFilePath("Views/CopyTab.xaml")]
    public partial class CopyTab : ContentPage
    {
    }
}
