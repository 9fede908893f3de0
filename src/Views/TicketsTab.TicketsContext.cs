using DorlaZo.Mobile.Services;
using Microsoft.Maui.Controls;

namespace DorlaZo.Mobile.Views
{
    public partial class TicketsTab : ContentPage
    {
            private sealed partial class TicketsContext
            {
            }
    }
}
