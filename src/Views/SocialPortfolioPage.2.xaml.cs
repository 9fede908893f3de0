using DorlaZo.Maui.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class SocialPortfolioPage : ContentPage
{
    public SocialPortfolioPage(SocialPortfolioViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // FindByName returns null when the XAML has no element of that name, so the safe-area
        // setup is simply skipped then.
        if (this.FindByName("CopyScrollView") is ScrollView s)
        {
#pragma warning disable CS0618
            // Applies SoftInput on all four edges of the scroll view.
            SafeAreaEdges.SetEdges(s, new SafeAreaEdges(SafeAreaRegions.SoftInput, SafeAreaRegions.SoftInput, SafeAreaRegions.SoftInput, SafeAreaRegions.SoftInput));
#pragma warning restore CS0618
        }
    }
}
