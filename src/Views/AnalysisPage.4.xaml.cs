using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[XamlFilePath("Views/AnalysisPage.xaml")]
public partial class AnalysisPage : ContentPage
{
    /// <summary>
    /// Each page instance creates and owns its own AnalysisViewModel as binding context.
    /// </summary>
    public AnalysisPage()
    {
        // Must run before setting properties so XAML-defined elements exist first.
        InitializeComponent();
        Title = "Analysis";
        BindingContext = new AnalysisViewModel();
    }
}
