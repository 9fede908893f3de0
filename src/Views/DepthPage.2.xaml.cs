using Microsoft.Maui.Controls;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>The depth ladder (DepthPage.2.xaml): the same book, each price tappable to start an order there.</summary>
[QueryProperty("Symbol", "symbol")]
public partial class DepthLadderPage : ContentPage
{
    public DepthLadderPage(DepthViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    public string Symbol { set { if (BindingContext is DepthViewModel vm) vm.Symbol = value; } }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is DepthViewModel vm) vm.Start();
    }
}
