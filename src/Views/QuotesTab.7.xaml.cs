namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Pattern match skips the call when BindingContext is null or another type, so pages
        // without this view model do nothing.
        if (BindingContext is ZT5.Mobile.ViewModels.QuotesTabViewModel vm)
            _ = vm.StartAsync();
    }

    /// <summary>
    /// Stopping here ties the quote stream to visibility; without it updates keep running after the
    /// page is left.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (BindingContext is ZT5.Mobile.ViewModels.QuotesTabViewModel vm)
            vm.Stop();
    }
}
