/*
 * Lets OrdersTab be built without arguments by resolving OrdersViewModel from the running app's
 * services.
 */
using DorlaZo.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.Mobile.Views;

public partial class OrdersTab : ContentPage
{
	/// <summary>
	/// Works only once the app has a handler; an unregistered OrdersViewModel makes
	/// GetRequiredService throw.
	/// </summary>
	public OrdersTab() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<OrdersViewModel>())
	{
	}
}
