/*
 * Binds the page to the view model, then starts loading orders without awaiting.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class OrdersTab : ContentPage
{
	private void Attach(OrdersViewModel vm)
	{
		BindingContext = vm;
		vm.LoadOrdersAsync().SafeFireAndForget();
	}
}
