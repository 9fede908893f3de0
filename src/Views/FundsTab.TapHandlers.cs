/*
 * Tap handlers for the funds page: two copy the view model's IBAN or payment reference to the
 * clipboard when it is non-empty, and a backdrop tap runs the close command.
 */
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class FundsTab : ContentPage
{
    private async void OnCopyIbanTapped(object? sender, EventArgs e)
    {
        if (BindingContext is FundsViewModel vm
            && !string.IsNullOrEmpty(vm.Iban))
        {
            await Clipboard.SetTextAsync(vm.Iban);
        }
    }

    private async void OnCopyRefTapped(object? sender, EventArgs e)
    {
        if (BindingContext is FundsViewModel vm
            && !string.IsNullOrEmpty(vm.DepPaymentReference))
        {
            await Clipboard.SetTextAsync(vm.DepPaymentReference);
        }
    }

    private void OnBackdropTapped(object? sender, EventArgs e)
    {
        // Checking CanExecute first keeps a tap from running the close command while it is
        // disabled.
        if (BindingContext is FundsViewModel vm
            && vm.DepCloseCommand.CanExecute(null))
        {
            vm.DepCloseCommand.Execute(null);
        }
    }
}
