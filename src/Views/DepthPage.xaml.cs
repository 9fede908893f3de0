/*
 * Hosts a DepthViewModel: the constructor binds it, the "symbol" navigation query value is
 * forwarded to it, and the model is started whenever the page appears.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(Symbol), "symbol")]
public partial class DepthPage : ContentPage
{
    public DepthPage(DepthViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    /// <summary>
    /// The setter is write-only and does nothing if the binding context is not a DepthViewModel.
    /// </summary>
    public string Symbol { set { if (BindingContext is DepthViewModel vm) vm.Symbol = value; } }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is DepthViewModel vm) vm.Start();
    }
}
