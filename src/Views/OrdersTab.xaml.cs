/*
 * Sets up the orders page, then gives each of its three lists an item template.
 */
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class OrdersTab : ContentPage
{
    public OrdersTab(OrdersViewModel viewModel)
    {

        // Runs first so the XAML-named lists below exist before their templates are assigned.
        InitializeComponent();
        Attach(viewModel);
        OrdersList.ItemTemplate = new DataTemplate(() => new PositionRowTemplate().LoadDataTemplate());
        DealsList.ItemTemplate = CreateOrderItemTemplate();
        OpsList.ItemTemplate = CreateBalanceOpTemplate();

    }

}
