using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class AnalysisPage : ContentPage
{
    /// <summary>
    /// For construction without DI injecting the view model: resolves it from the app's services.
    /// </summary>
    public AnalysisPage() : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<AnalysisViewModel>())
    {
        Title = "Analysis";
    }
}
