using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>A support ticket's thread with the reply box; opened as "ticketdetail?id=…".</summary>
[QueryProperty(nameof(TicketId), "id")]
public partial class TicketDetailPage : ContentPage
{
    private readonly TicketDetailViewModel _vm;

    public TicketDetailPage(TicketDetailViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    public string TicketId
    {
        set => _ = _vm.LoadAsync(value);
    }
}
