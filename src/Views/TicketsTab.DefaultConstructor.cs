/*
 * Builds the page, then takes its view model from the app's service container.
 */
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class TicketsTab : ContentPage
{
    public TicketsTab()
    {
        InitializeComponent();
        // GetRequiredService throws when TicketsViewModel isn't registered.
        BindingContext = Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<TicketsViewModel>();
    }
}
