namespace DorlaZo.Mobile.Views;

public partial class AnalysisPage : ContentPage
{
    /// <summary>
    /// Each page instance creates its own view model, so navigation state isn't shared.
    /// </summary>
    public AnalysisPage()
    {
        InitializeComponent();
        // Set after InitializeComponent so XAML bindings resolve against this view model.
        BindingContext = new ViewModels.AnalysisViewModel();
    }
}
