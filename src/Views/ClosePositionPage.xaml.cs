namespace DorlaZo.Mobile.Views;

using Microsoft.Maui.Controls;
using DorlaZo.Mobile.ViewModels;

[QueryProperty(nameof(Ticket), "ticket")]
public partial class ClosePositionPage : ContentPage
{
    private readonly ClosePositionViewModel _vm;
    private string _ticket;

    public ClosePositionPage(ClosePositionViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Set by Shell navigation from the "ticket" query parameter.
    /// </summary>
    public string Ticket
    {
        get => _ticket;
        set
        {
            _ticket = value;
            // A non-numeric ticket may still be URL-encoded digits (Apply decodes them); a blank one
            // loads nothing, so the view model keeps its previous state.
            if (int.TryParse(value, out var t)) _vm.Load(t);
            else Apply(value);
        }
    }
}
