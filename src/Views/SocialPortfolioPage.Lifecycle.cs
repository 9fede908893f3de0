/*
 * Builds the page around an injected view model, sets soft-input safe-area handling on a named
 * scroll view when one exists, and starts a refresh each time the page appears.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class SocialPortfolioPage : ContentPage
{
    private readonly SocialPortfolioViewModel _vm;

    public SocialPortfolioPage(SocialPortfolioViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _vm = viewModel;

        if (this.FindByName("CopyScrollView") is ScrollView s)
        {
#pragma warning disable CS0618
            s.SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.SoftInput, SafeAreaRegions.SoftInput, SafeAreaRegions.SoftInput, SafeAreaRegions.SoftInput);
#pragma warning restore CS0618
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The task is discarded, so appearing does not wait for the refresh to finish.
        _ = _vm.RefreshAsync();
    }
}
