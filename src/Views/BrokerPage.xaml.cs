using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>
/// The broker gate. One job: take the broker code so the app can take on the broker's identity
/// (name, colours and settings), or continue on the default gateway without a code.
/// </summary>
public partial class BrokerPage : ContentPage
{
    /// <summary>
    /// The view model comes in through the constructor, so the page builds none of its own state.
    /// </summary>
    public BrokerPage(BrokerViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent so the compiled bindings resolve against the view model.
        BindingContext = vm;
    }
}
