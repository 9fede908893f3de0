using Microsoft.Maui.Controls.Shapes;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class HubTab : ContentPage
{
    /// <summary>
    /// Binding context is not set here, so bindings resolve only once one is assigned elsewhere.
    /// </summary>
    public HubTab() { InitializeComponent(); }
}
