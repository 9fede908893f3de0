/*
 * Starts or stops the dashboard view model's quote stream, doing nothing when the binding context
 * is another type or null.
 */
namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    private void StartQuoteStream()
    {
        if (BindingContext is ViewModels.DashboardViewModel vm)
            _ = vm.StartAsync();
    }

    private void StopQuoteStream()
    {
        if (BindingContext is ViewModels.DashboardViewModel vm)
            vm.Stop();
    }
}
