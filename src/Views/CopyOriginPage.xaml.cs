/*
 * Binds the page to its view model and, on appearance, loads it once from the "ticket" query value
 * when that value parses as a long.
 */
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(TicketParam), "ticket")]
public partial class CopyOriginPage : ContentPage
{
    private readonly CopyOriginViewModel _vm;

    public string? TicketParam { get; set; }

    public CopyOriginPage(CopyOriginViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Resolves the view model from the app's services, and throws if none is registered.
    /// </summary>
    public CopyOriginPage()
        : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<CopyOriginViewModel>()) { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loaded stops a reload each time the page reappears, and a missing or non-numeric value
        // skips loading.
        if (!_vm.Loaded && long.TryParse(TicketParam, out var ticket))
            await _vm.LoadAsync(ticket);
    }
}
