/*
 * Shows an order-editing page bound to an injected view model, and loads that model from the
 * "ticket" navigation query value.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(Ticket), "ticket")]
public partial class ModifyOrderPage : ContentPage
{
    private readonly ModifyOrderViewModel _vm;
    private string _ticket;
    public ModifyOrderPage(ModifyOrderViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }
    public string Ticket { get => _ticket;
        // A ticket that isn't a whole number is still stored, but nothing is loaded.
        set { _ticket = value; if (int.TryParse(value, out var t)) _vm.Load(t); } }
}
