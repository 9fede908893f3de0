/*
 * A MAUI page bound to an AlertsViewModel that copies a "symbol" navigation query value into the
 * view model's new-alert symbol and reloads alerts whenever the page appears.
 */
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(Symbol), "symbol")]
public partial class AlertsTab : ContentPage
{
    private readonly AlertsViewModel _vm;
    private string _symbol;

    public AlertsTab(AlertsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Resolves the view model from the app's service container; GetRequiredService throws if
    /// AlertsViewModel is not registered.
    /// </summary>
    public AlertsTab() : this((AlertsViewModel)Application.Current.Handler.MauiContext.Services
        .GetRequiredService(typeof(AlertsViewModel)))
    { }

    public string Symbol
    {
        get => _symbol;
        set
        {
            _symbol = value;
            // Null or empty query values keep any symbol already typed.
            if (!string.IsNullOrEmpty(value))
            {
                _vm.NewSymbol = value; // auto-fill new alert symbol field
            }
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not only the first.
        await _vm.LoadCommand.ExecuteAsync(null);
    }
}
