namespace DorlaZo.Mobile.Views;

using DorlaZo.Mobile.ViewModels;

public partial class FundsTab : ContentPage
{
    /// <summary>
    /// View model comes from the caller, e.g. dependency injection.
    /// </summary>
    public FundsTab(FundsViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings resolve against it.
        BindingContext = viewModel;
    }
}
