using Microsoft.Maui.Controls;

namespace DorlaZo.Mobile.Views;

[QueryProperty("Symbol", "symbol")]
public partial class DepthPage : ContentPage
{
}
