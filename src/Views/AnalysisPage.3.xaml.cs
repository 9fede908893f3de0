using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class AnalysisPage : ContentPage
{
    /// <summary>
    /// View model arrives through the constructor, so the page must be resolved from dependency
    /// injection.
    /// </summary>
    public AnalysisPage(AnalysisViewModel vm)
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings attach to this view model.
        BindingContext = vm;
    }
}
