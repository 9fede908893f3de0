/*
 * Shows an order entry page: navigation query values for symbol, side, lots, order type and price
 * are stored and copied into the view model, which is also the binding context. The constructor
 * adds two built form sections to FormHost. Each appearance attaches the view model and then
 * awaits a quote refresh, and each disappearance detaches it.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(Symbol), "symbol")]
[QueryProperty(nameof(Side), "side")]
[QueryProperty(nameof(Lots), "lots")]
[QueryProperty(nameof(OrderKind), "type")]
[QueryProperty(nameof(Price), "price")]
public partial class OrderEntryPage : ContentPage
{
    private readonly OrderEntryViewModel _vm;

    private string? _symbol, _side, _lots, _orderKind, _price;

    public OrderEntryPage(OrderEntryViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        FormHost.Add(BuildOrderForm());
        FormHost.Add(BuildOrderOptions());
    }

    /// <summary>
    /// Null or empty values are stored in the backing field but leave the view model's current
    /// value unchanged.
    /// </summary>
    public string? Symbol { get => _symbol; set { _symbol = value; if (!string.IsNullOrEmpty(value)) _vm.Symbol = value; } }
    /// <summary>
    /// Any non-empty side other than "sell" sets IsSell to false, so "buy" gives false.
    /// </summary>
    public string? Side { get => _side; set { _side = value; if (!string.IsNullOrEmpty(value)) _vm.IsSell = value.Equals("sell", StringComparison.OrdinalIgnoreCase); } }
    public string? Lots { get => _lots; set { _lots = value; if (!string.IsNullOrEmpty(value)) _vm.Lots = value; } }
    /// <summary>Sihemden gelen: "market" | "limit" | "stop".</summary>
    public string? OrderKind
    {
        get => _orderKind;
        set
        {
            _orderKind = value;
            // "market" and unrecognised values leave the view model's OrderType as it was.
            if (string.Equals(value, "limit", StringComparison.OrdinalIgnoreCase))
                _vm.OrderType = "Limit";
            else if (string.Equals(value, "stop", StringComparison.OrdinalIgnoreCase))
                _vm.OrderType = "Stop";
        }
    }
    public string? Price { get => _price; set { _price = value; if (!string.IsNullOrEmpty(value)) _vm.PendingPrice = value; } }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Attach runs before the quote refresh, and Detach in OnDisappearing undoes it.
        _vm.Attach();
        await _vm.RefreshQuoteAsync();
    }

    protected override void OnDisappearing()
    {
        _vm.Detach();
        base.OnDisappearing();
    }
}
