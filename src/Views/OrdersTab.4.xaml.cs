using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class OrdersTab : ContentPage
{
	public OrdersTab()
	{
		// Context is set before markup loads, so bindings resolve against this view model.
		BindingContext = new OrdersViewModel();
		InitializeComponent();
	}
}
